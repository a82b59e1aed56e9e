using System;
using Actors;
using Physical;
using UnityEngine;

namespace DwarfInn
{
    /// <summary>
    /// Presentation-only bridge between an authored replacement body and the networked actor. It
    /// never writes gameplay state; it tints the clothing, scales bones for swell and severed limbs,
    /// and stops the body clips once the authoritative actor is dead or ragdolled.
    /// </summary>
    public sealed class GoblinBodyVisual : MonoBehaviour
    {
        [Serializable]
        public struct LimbBone
        {
            public DismembermentRegion region;
            public Transform bone;
        }

        [SerializeField] private NetworkHealth health;
        [SerializeField] private NetworkRagdoll ragdoll;
        [SerializeField] private NetworkDismemberment dismemberment;
        [SerializeField] private RigClipAnimator rigAnimation;
        [SerializeField] private ActorPresentation pieceAnimation;
        [SerializeField] private Renderer[] riggedRenderers;
        [SerializeField] private Renderer[] torsoRenderers;
        [SerializeField] private Renderer[] headRenderers;
        [SerializeField] private Renderer[] leftArmRenderers;
        [SerializeField] private Renderer[] rightArmRenderers;
        [SerializeField] private Renderer[] leftLegRenderers;
        [SerializeField] private Renderer[] rightLegRenderers;
        /// <summary>
        /// Each limb's real bone. Scaling the bone — not the whole body, and not the separate
        /// torso piece — is what makes "one limb swells" true about the drawn mesh.
        /// </summary>
        [SerializeField] private LimbBone[] limbBones = Array.Empty<LimbBone>();
        private bool initialized;
        private bool lastLimp;
        private GuestActor guest;
        private Transform rigRoot;
        private Transform rigHead;
        private Transform rigChest;
        private Vector3 rigRestScale = Vector3.one;
        private float swellFactor = 1f;
        private Transform[] swellBones = Array.Empty<Transform>();
        private Vector3[] swellPositions = Array.Empty<Vector3>();
        private readonly System.Collections.Generic.Dictionary<Transform, Vector3> childRestScales =
            new System.Collections.Generic.Dictionary<Transform, Vector3>();
        private Vector3[] limbRestScales = Array.Empty<Vector3>();
        private MaterialPropertyBlock clothingBlock;
        /// <summary>
        /// A NaN red channel never compares equal to any colour, so the first LateUpdate always
        /// applies the tint.
        /// </summary>
        private Color appliedClothingColor = new Color(float.NaN, 0, 0, 0);

        public LimbBone[] LimbBones => limbBones;
        /// <summary>
        /// The rigged form's head and chest bones, falling back to the piece animation's own when
        /// the rig has none.
        /// </summary>
        public Transform Head => rigHead ? rigHead : (pieceAnimation ? pieceAnimation.Head : null);
        public Transform Torso => rigChest ? rigChest : (pieceAnimation ? pieceAnimation.Torso : null);

        private void Awake()
        {
            clothingBlock = new MaterialPropertyBlock();
            if (!health) health = GetComponent<NetworkHealth>();
            if (!ragdoll) ragdoll = GetComponent<NetworkRagdoll>();
            if (!dismemberment) dismemberment = GetComponent<NetworkDismemberment>();
            guest = GetComponent<GuestActor>();
            // Swell grows the rigged form's own skeleton; without this referenced, none of the
            // swelling a guest does ever reaches what the player sees.
            if (rigAnimation)
            {
                rigRoot = rigAnimation.transform;
                // The rig root's authored scale is captured once and restored every frame as the
                // base unit for swell.
                rigRestScale = rigRoot.localScale;
                rigHead = FindHeadBone(rigRoot);
                rigChest = FindChestBone(rigRoot);
            }
            if (rigRoot)
            {
                swellBones = rigRoot.GetComponentsInChildren<Transform>(true);
                swellPositions = new Vector3[swellBones.Length];
                // Rest scales are recorded at Awake for every bone, including inactive ones, so
                // swell never compounds on an already-scaled bone.
                foreach (Transform bone in swellBones) childRestScales[bone] = bone.localScale;
            }
            limbRestScales = new Vector3[limbBones.Length];
            for (int i = 0; i < limbBones.Length; i++)
            {
                // A missing limb bone stores Vector3.one and is skipped when limbs are applied.
                limbRestScales[i] = limbBones[i].bone ? limbBones[i].bone.localScale : Vector3.one;
            }
        }

        private static Transform FindHeadBone(Transform root)
        {
            Transform best = null;
            foreach (Transform bone in root.GetComponentsInChildren<Transform>(true))
            {
                string name = bone.name.ToLowerInvariant();
                // Names containing "end" or "top" are excluded, and the shortest remaining match
                // wins, so a bone named plainly "head" beats longer variants.
                if (!name.Contains("head") || name.Contains("end") || name.Contains("top")) continue;
                if (!best || bone.name.Length < best.name.Length) best = bone;
            }
            return best;
        }

        private static Transform FindChestBone(Transform root)
        {
            // The trunk's drawn volume rides the y axis (the mesh is taller than it is wide), so the
            // chest must be the bone further up the spine, not merely the second link of it.
            Transform fallback = null;
            foreach (Transform bone in root.GetComponentsInChildren<Transform>(true))
            {
                string name = bone.name.ToLowerInvariant();
                // The first spine2 or chest bone found wins at once; spine1 is only a fallback
                // when neither exists.
                if (name.EndsWith("spine2") || name.EndsWith("chest")) return bone;
                if (name.EndsWith("spine1")) fallback = bone;
            }
            return fallback;
        }

        private void LateUpdate()
        {
            ApplyClothingColor();
            // Swell runs before limbs so ApplyLimbs reads this frame's swell factor.
            ApplySwell();
            ApplyLimbs(dismemberment ? dismemberment.SeveredRegions : DismembermentRegion.None);
            bool limp = (health && health.IsDead) || (ragdoll && ragdoll.IsRagdolled);
            // Animator and renderer switches run only on the first frame and when limp state
            // flips, not every frame.
            if (initialized && limp == lastLimp) return;
            initialized = true;
            lastLimp = limp;
            // A collapsed or dead mortal stops reading the living-body clips so nothing twitches
            // between death and despawn.
            if (rigAnimation) rigAnimation.enabled = !limp;
            if (pieceAnimation) pieceAnimation.enabled = !limp;
            // The rigged renderers are always shown and every per-piece renderer is hidden,
            // whether limp or not.
            Set(riggedRenderers, true);
            Set(torsoRenderers, false);
            Set(headRenderers, false);
            Set(leftArmRenderers, false);
            Set(rightArmRenderers, false);
            Set(leftLegRenderers, false);
            Set(rightLegRenderers, false);
        }

        /// <summary>
        /// The guest definition's clothing colour, or white without one. It is routed through
        /// _BaseColor/_Color on the garment material only.
        /// </summary>
        public Color ClothingColor =>
            guest && guest.Definition ? guest.Definition.ClothingColor : Color.white;

        private void ApplyClothingColor()
        {
            Color color = guest && guest.Definition ? guest.Definition.ClothingColor : Color.white;
            // Property blocks are rewritten only when the colour changes.
            if (color == appliedClothingColor) return;
            appliedClothingColor = color;
            ApplyClothingColor(riggedRenderers, color);
            ApplyClothingColor(torsoRenderers, color);
            ApplyClothingColor(headRenderers, color);
            ApplyClothingColor(leftArmRenderers, color);
            ApplyClothingColor(rightArmRenderers, color);
            ApplyClothingColor(leftLegRenderers, color);
            ApplyClothingColor(rightLegRenderers, color);
        }

        private void ApplyClothingColor(Renderer[] renderers, Color color)
        {
            if (renderers == null) return;
            foreach (Renderer renderer in renderers)
            {
                if (!TakesGuestClothingColor(renderer)) continue;
                renderer.GetPropertyBlock(clothingBlock);
                // Both _BaseColor and _Color are set so the tint lands whichever of the two names
                // the shader uses.
                clothingBlock.SetColor("_BaseColor", color);
                clothingBlock.SetColor("_Color", color);
                renderer.SetPropertyBlock(clothingBlock);
            }
        }

        /// <summary>
        /// Only a renderer carrying the garment material is tinted — never the shared rig skin.
        /// </summary>
        public static bool TakesGuestClothingColor(Renderer renderer)
        {
            if (!renderer) return false;
            foreach (Material material in renderer.sharedMaterials)
            {
                // Matching is by exact material name; any renamed or instanced garment material
                // with a different name will not be tinted.
                if (material && material.name == "GoblinCloth") return true;
            }
            return false;
        }

        private void ApplyLimbs(DismembermentRegion severed)
        {
            for (int i = 0; i < limbBones.Length; i++)
            {
                Transform bone = limbBones[i].bone;
                if (!bone) continue;
                // A severed limb's bone shrinks to almost nothing; an intact one follows the swell.
                bool gone = (severed & limbBones[i].region) != 0;
                // Severed limbs scale to 0.0015 of rest rather than zero, so the bone never
                // degenerates; a 1.0 bone becomes 0.0015.
                Vector3 scale = gone ? limbRestScales[i] * 0.0015f
                    : limbRestScales[i] * (bone.parent == rigRoot ? swellFactor : 1f);
                if (bone.localScale != scale) bone.localScale = scale;
            }
        }

        /// <summary>
        /// The authority's swell drives a real scale on the rigged skeleton's bones. Every bone is
        /// written from its original in every LateUpdate, so nothing compounds, and each bone is
        /// then repositioned to where it was: a scaled mesh otherwise re-pivots in world space
        /// because scale is applied about each bone's own pivot.
        /// </summary>
        private void ApplySwell()
        {
            if (!rigRoot) return;
            float swell = guest ? guest.SwellProgress : 0f;
            float maximum = pieceAnimation ? pieceAnimation.MaximumSwell : 2.4f;
            // The curve can overshoot, so the result is clamped to at least 1; with maximum 2.4
            // and a curve value of 0.5 the factor is 1.7.
            float factor = swell > 0f
                ? Mathf.Max(1f, Mathf.LerpUnclamped(1f, maximum, ActorPresentation.SwellCurve(swell)))
                : 1f;
            swellFactor = factor;
            // The root defines the rig's whole unit. It keeps its authored scale; swell is an extra
            // factor on top, and must be 1.0 when there is nothing wrong with the body.
            if (rigRoot.localScale != rigRestScale) rigRoot.localScale = rigRestScale;
            for (int i = 0; i < swellBones.Length; i++)
            {
                // World positions are recorded before any scale changes, so they hold where each
                // bone sat this frame.
                if (swellBones[i]) swellPositions[i] = swellBones[i].position;
            }
            // Only the root's direct children take the swell factor; every other bone returns to
            // its rest scale.
            foreach (Transform bone in swellBones)
            {
                if (!bone || bone == rigRoot) continue;
                // Every bone except the root is written from its rest scale, so nothing builds up
                // frame to frame.
                bone.localScale = childRestScales[bone] * (bone.parent == rigRoot ? factor : 1f);
            }
            // Scale is applied in a bone's *parent* frame, so growing a bone drags every bone
            // placed under it. Putting each bone back where it was keeps the skeleton connected.
            for (int i = 0; i < swellBones.Length; i++)
            {
                // Restoring world positions in the same order they were recorded keeps each child
                // where it was after its parent grows.
                if (swellBones[i] && swellBones[i] != rigRoot) swellBones[i].position = swellPositions[i];
            }
        }

        private static void Set(Renderer[] renderers, bool visible)
        {
            if (renderers == null) return;
            foreach (Renderer renderer in renderers) if (renderer) renderer.enabled = visible;
        }
    }
}
