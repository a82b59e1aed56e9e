using System.Collections.Generic;
using UnityEngine;

namespace Physical
{
    // One severable body part: tracks the forces on its seam and switches
    // its presentation once severed.
    public sealed class DismembermentPart : MonoBehaviour
    {
        // Drag thresholds are this much higher than the hold thresholds.
        public const float DragResistanceMultiplier = 1.125f;

        /// <summary>
        /// Must be nonzero; the inspector enforces at least 1.
        /// </summary>
        [SerializeField, Min(1)] private ushort partId = 1;
        [SerializeField] private DismembermentRegion region;
        [SerializeField] private bool fatal;
        [SerializeField] private bool allowForce = true;
        [SerializeField, Min(0)] private float forceThreshold = 95f;
        [SerializeField, Min(0.01f)] private float forceDuration = 0.6f;
        [SerializeField, Min(1), Tooltip("Single-frame seam force that tears immediately, for sudden yanks and slams. Expressed as a multiple of forceThreshold.")]
        private float overloadMultiplier = 1.6f;
        [SerializeField] private Joint connectionJoint;
        [SerializeField] private List<ItemTag> acceptedToolTags = new();
        [SerializeField] private Rigidbody[] sourceBodies;
        [SerializeField] private Collider[] sourceColliders;
        [SerializeField] private Renderer[] damagedPresentationRenderers;
        [SerializeField] private GameObject[] remainingCaps;
        [SerializeField] private DetachedBodyPart detachedPrefab;

        private float strain;
        private DragTearState dragStrain;
        private bool hadDragJoint;

        public float DragForceThreshold => ForceThreshold * DragResistanceMultiplier;
        public float DragOverloadThreshold => OverloadThreshold * DragResistanceMultiplier;
        /// <summary>
        /// Scales the force back to hold units, so this is true exactly when the force reaches
        /// DragOverloadThreshold, and never while allowForce is off.
        /// </summary>
        public bool IsDragOverloaded(float force) => IsOverloaded(force / DragResistanceMultiplier);

        // Integrates the slow drag pull; returns true once it tears the part.
        public bool AccumulateDragForce(float force, float deltaTime) => dragStrain.Step(allowForce ? force : 0f, deltaTime, DragForceThreshold, DragTearSeconds, allowForce && force > 0f);
        public float DragStrain => dragStrain.Progress;
        public float DragTearSeconds => DragTearState.Duration(Region);
        // Once a connection joint has existed and is gone, there is no seam
        // left to drag on.
        public bool DragSeamAvailable
        {
            get
            {
                // The getter latches hadDragJoint, so reading it is not side-effect free. A joint
                // that is destroyed or unassigned later makes the seam unavailable for good, even
                // if a body is still active.
                if (connectionJoint) hadDragJoint = true;
                if (hadDragJoint && !connectionJoint) return false;
                // Only the first source body decides availability. An empty or null array, or an
                // inactive first body, means no seam.
                return sourceBodies is { Length: > 0 } && sourceBodies[0] && sourceBodies[0].gameObject.activeInHierarchy;
            }
        }

        // Only the force directed away from the anchored body counts. The
        // direction runs from that body's centre of mass to the grab point;
        // without a live anchored joint, the tether offset is the substitute.
        public float OutwardDragForce(Vector3 force, Vector3 grabPoint, Vector3 tetherOffset)
        {
            var tether = tetherOffset;
            if (connectionJoint && connectionJoint.connectedBody)
            {
                tether = grabPoint - connectionJoint.connectedBody.worldCenterOfMass;
                // A grab point sitting on the anchored body's centre of mass gives no direction.
                // The tether offset is used instead, so the force does not collapse to zero.
                if (tether.sqrMagnitude < 1e-6f) tether = tetherOffset;
            }
            return DragTearState.OutwardForce(force, tether);
        }
        public ushort PartId => partId;
        public DismembermentRegion Region => region;
        public bool IsFatal => fatal;
        public IReadOnlyList<Rigidbody> SourceBodies => sourceBodies;
        public DetachedBodyPart DetachedPrefab => detachedPrefab;
        public float ForceThreshold => forceThreshold;
        public float ForceDuration => forceDuration;
        /// <summary>
        /// With the defaults, 95 × 1.6 = 152 tears in one frame. Dragging raises that to 152 ×
        /// 1.125 = 171.
        /// </summary>
        public float OverloadThreshold => forceThreshold * overloadMultiplier;
        public bool IsOverloaded(float force) => allowForce && force >= OverloadThreshold;

        /// <summary>
        /// Reads zero when no joint is assigned or it is destroyed, so no hold or overload can
        /// trigger through it.
        /// </summary>
        public float JointForce => connectionJoint ? connectionJoint.currentForce.magnitude : 0f;

        public bool Contains(Rigidbody body)
        {
            if (!body || sourceBodies == null) return false;
            foreach (var source in sourceBodies)
                if (source == body) return true;
            return false;
        }

        public int IndexOf(Rigidbody body)
        {
            if (!body || sourceBodies == null) return -1;
            for (var i = 0; i < sourceBodies.Length; i++)
                if (sourceBodies[i] == body) return i;
            return -1;
        }

        // Returns true once the sustained force has torn the part free.
        public bool AccumulateForce(float force, float deltaTime)
        {
            // Any frame below the threshold resets the hold timer completely. The force must stay
            // above it for forceDuration in a row, for example 0.6 s at 95 or more.
            if (!allowForce || force < forceThreshold)
            {
                strain = 0f;
                return false;
            }
            // A negative delta is clamped so the timer never runs backwards.
            strain += Mathf.Max(0f, deltaTime);
            return strain >= forceDuration;
        }

        /// <summary>
        /// An empty tag list accepts no tool, even if HasAnyTag would match.
        /// </summary>
        public bool AcceptsTool(PhysicalItem tool) => tool && tool.Definition && tool.Definition.HasAnyTag(acceptedToolTags) && acceptedToolTags.Count > 0;

        public void ResetDragStrain() => dragStrain = default;

        public void ResetStrain()
        {
            strain = 0f;
            dragStrain = default;
        }

        // The point on `body`'s own enabled solid colliders (itself or
        // children attached to it) nearest the limb, or its centre of mass
        // when it has none.
        private static Vector3 SeamOnBody(Rigidbody body, Vector3 limb)
        {
            var point = body.worldCenterOfMass;
            var nearest = float.PositiveInfinity;
            var shapes = body.GetComponentsInChildren<Collider>(true);
            for (var i = 0; i < shapes.Length; i++)
            {
                var shape = shapes[i];
                // Triggers and disabled or inactive shapes are skipped, so only solid contact
                // surfaces define the seam.
                if (!shape || !shape.enabled || !shape.gameObject.activeInHierarchy || shape.isTrigger)
                    continue;
                // Child colliders that belong to another rigidbody, such as the severed limb
                // itself, are excluded.
                if ((shape.attachedRigidbody != body)) continue;
                var p = shape.ClosestPoint(limb);
                var d = (p - limb).sqrMagnitude;
                // Ties keep the first collider found.
                if (d >= nearest) continue;
                nearest = d;
                point = p;
            }
            return point;
        }

        // The attached stump to wear the severed body's cap on, in the parent's
        // space, and the local outward direction across it. Prefers a placed
        // cap; falls back to the seam point on the joint's connected body.
        public bool TryGetStump(out Transform parent, out Vector3 localPoint, out Vector3 localOutward)
        {
            parent = null;
            localPoint = Vector3.zero;
            localOutward = Vector3.up;
            if (remainingCaps != null)
                foreach (var cap in remainingCaps)
                {
                    // Caps without a parent cannot give a stump frame and are skipped. The first
                    // usable cap wins.
                    if (!cap || !cap.transform.parent) continue;
                    parent = cap.transform.parent;
                    localPoint = cap.transform.localPosition;
                    var offset = localPoint;
                    // The cap's local offset from its parent's origin serves as the outward
                    // direction. A cap at the origin falls back to up.
                    localOutward = offset.sqrMagnitude > 0.0001f ? offset.normalized : Vector3.up;
                    return true;
                }
            if (!connectionJoint || !connectionJoint.connectedBody) return false;
            parent = connectionJoint.connectedBody.transform;
            // If the first source body is missing, the joint's own position stands in for the
            // limb.
            var limb = sourceBodies is { Length: > 0 } && sourceBodies[0] ? sourceBodies[0].transform.position : connectionJoint.transform.position;
            var seam = SeamOnBody(connectionJoint.connectedBody, limb);
            localPoint = parent.InverseTransformPoint(seam);
            var outward = seam - connectionJoint.connectedBody.worldCenterOfMass;
            // The direction runs from the anchored body's centre of mass out through the seam.
            localOutward = parent.InverseTransformDirection(outward.sqrMagnitude > 0.0001f ? outward.normalized : Vector3.up);
            return true;
        }

        public void ApplyState(bool anySevered, bool severed)
        {
            // Damage renderers show only on parts left attached while some other part is severed.
            if (damagedPresentationRenderers != null)
                foreach (var renderer in damagedPresentationRenderers)
                    if (renderer) renderer.enabled = anySevered && !severed;
            if (remainingCaps != null)
                foreach (var cap in remainingCaps)
                    if (cap) cap.SetActive(severed);
            // Bodies, colliders and the joint are switched off only when severed. Passing false
            // later re-enables the caps and renderers but does not restore these.
            if (severed && sourceBodies != null)
                foreach (var body in sourceBodies)
                    if (body) body.gameObject.SetActive(false);
            if (severed && sourceColliders != null)
                foreach (var shape in sourceColliders)
                    if (shape) shape.enabled = false;
            if (severed && connectionJoint) connectionJoint.gameObject.SetActive(false);
        }
    }
}
