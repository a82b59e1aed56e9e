/*
 * Draws restraint props on an actor or a detached body part: a plunger over the mouth for
 * Silenced, and rope coils for other restraint flags. Each LateUpdate reads the current restraint
 * flags, then shows, hides or moves one lazily created visual per anchor. The visual follows
 * either the animated bone or the physical one, depending on ragdoll, severing or detachment. When
 * no flags remain, or the source is dead, every visual is destroyed and the array is rebuilt on
 * the next restraint.
 */
using System;
using Actors;
using Physical;
using PurrNet;
using UnityEngine;

namespace DwarfInn
{
    /// <summary>
    /// The high execution order makes this LateUpdate run after default-order scripts, so the
    /// visuals follow bone positions already set this frame.
    /// </summary>
    [DefaultExecutionOrder(10300)]
    public sealed class RestraintPresentation : MonoBehaviour
    {
        /// <summary>
        /// Pairs one restraint flag and body region with the two transforms that can carry its
        /// visual. physicalOffset and physicalRotation apply only when the physical transform is in
        /// use.
        /// </summary>
        [Serializable]
        public struct Anchor
        {
            public DismembermentRegion region;
            public RestraintFlags flag;
            public Transform animated;
            public Transform physical;
            public Vector3 physicalOffset;
            public Quaternion physicalRotation;
        }

        [SerializeField] private Anchor[] anchors = Array.Empty<Anchor>();
        [SerializeField] private GameObject plungerVisual;
        [SerializeField] private Vector3 plungerCupRim = new Vector3(0f, -.5f, 0f);
        [SerializeField] private Vector3 plungerHandleAxis = Vector3.up;
        [SerializeField] private Vector3 mouthOffset = new Vector3(0f, .055f, .2f);
        [SerializeField] private float appliedPlungerScale = .45f;
        [SerializeField] private Material ropeMaterial;
        private GameObject[] visuals;
        private ActorRestraint restraint;
        private DetachedBodyPart detached;
        private NetworkRagdoll ragdoll;
        private NetworkDismemberment dismemberment;

        /// <summary>Places the cup rim's mouth-facing handle axis on the captured mouth.</summary>
        public static Pose PlungerPose(Vector3 cupRim, Vector3 handleAxis, Vector3 mouth, float scale)
        {
            var rotation = Quaternion.FromToRotation(handleAxis.normalized, Vector3.forward);
            return new Pose(mouth - rotation * (cupRim * scale), rotation);
        }

        void Awake()
        {
            restraint = GetComponent<ActorRestraint>();
            detached = GetComponent<DetachedBodyPart>();
            ragdoll = GetComponent<NetworkRagdoll>();
            dismemberment = GetComponent<NetworkDismemberment>();
        }

        void LateUpdate()
        {
            // A detached body part takes its flags from the restraint it came from.
            var restraintSource = restraint ? restraint
                : detached ? detached.RestraintSource : null;
            var flags = restraintSource && !restraintSource.IsDead ? restraintSource.Flags : RestraintFlags.None;
            if (flags == RestraintFlags.None) { ClearVisuals(); return; }
            // The array is sized to anchors when first needed and stays that size until
            // ClearVisuals resets it.
            if (visuals == null) visuals = new GameObject[anchors.Length];

            for (var i = 0; i < anchors.Length; i++)
            {
                var a = anchors[i];
                // A restraint on a severed region is not drawn, even if the flag is still set.
                var carried = (flags & a.flag) != 0 && !(dismemberment && dismemberment.IsSevered(a.region));
                // Once any region is severed, the body is ragdolled, or this is a detached part,
                // every anchor uses its physical transform.
                var preferPhysical = detached || (ragdoll && ragdoll.IsRagdolled) ||
                    (dismemberment && dismemberment.SeveredRegions != 0);
                var source = preferPhysical ? a.physical : a.animated;
                if (!source || !source.gameObject.activeInHierarchy || !carried)
                {
                    if (visuals[i]) visuals[i].SetActive(false);
                    continue;
                }
                // CreateVisual returns null for a plunger with no prefab, in which case creation
                // is retried on every later frame.
                if (!visuals[i]) visuals[i] = CreateVisual(a.flag);
                var v = visuals[i];
                if (!v) continue;
                v.SetActive(true);
                v.transform.SetPositionAndRotation(
                    preferPhysical ? source.TransformPoint(a.physicalOffset) : source.position,
                    preferPhysical ? source.rotation * a.physicalRotation : source.rotation);
            }
        }

        private GameObject CreateVisual(RestraintFlags flag)
        {
            // The plunger is placed inside an empty holder, so LateUpdate can move the holder to
            // the anchor while the prefab keeps its mouth-aligned local pose.
            if (flag == RestraintFlags.Silenced)
            {
                if (!plungerVisual) return null;
                var holder = new GameObject("Applied Plunger");
                holder.transform.SetParent(transform, false);
                var v = UnityProxy.Instantiate(plungerVisual, holder.transform);
                var pose = PlungerPose(plungerCupRim, plungerHandleAxis, mouthOffset, appliedPlungerScale);
                v.transform.localScale = Vector3.one * appliedPlungerScale;
                v.transform.localRotation = pose.rotation;
                v.transform.localPosition = pose.position;
                // Colliders under the holder, including inactive ones, are handed to
                // UnityProxy.Destroy.
                foreach (var c in holder.GetComponentsInChildren<Collider>(true))
                    UnityProxy.Destroy(c);
                return holder;
            }

            var rope = new GameObject("Applied Rope");
            rope.transform.SetParent(transform, false);
            var line = rope.AddComponent<LineRenderer>();
            line.useWorldSpace = false;
            line.sharedMaterial = ropeMaterial;
            line.widthMultiplier = 0.016f;
            line.numCapVertices = 3;
            line.numCornerVertices = 3;
            // 65 points trace two full turns (0 to 4π), rising 0.032 in total, which draws a coil.
            // The hands coil is smaller (0.065) than the other restraints (0.085).
            const int SegmentCount = 64;
            line.positionCount = SegmentCount + 1;
            line.textureMode = LineTextureMode.Tile;
            var radius = flag == RestraintFlags.Hands ? 0.065f : 0.085f;
            for (var v = 0; v <= SegmentCount; v++)
            {
                var t = v / (float)SegmentCount;
                var angle = t * Mathf.PI * 4f;
                line.SetPosition(v, new Vector3(Mathf.Cos(angle) * radius,
                    Mathf.Lerp(-0.016f, 0.016f, t), Mathf.Sin(angle) * radius));
            }
            return rope;
        }
        void OnDestroy() { ClearVisuals(); }

        private void ClearVisuals()
        {
            if (visuals == null) return;
            foreach (var visual in visuals)
            {
                if (!visual) continue;
                // Edit mode has no deferred destroy, so DestroyImmediate is used there.
                if (Application.isPlaying) UnityProxy.Destroy(visual);
                else DestroyImmediate(visual);
            }
            // Resetting to null lets LateUpdate allocate a fresh array, and fresh visuals, when a
            // restraint reappears.
            visuals = null;
        }
    }
}
