using Physical;
using Player;
using Unity.Collections;
using UnityEngine;

namespace Interaction
{
    /// <summary>
    /// Pure helpers so the math is reachable from edit mode tests: bone ownership through
    /// the follower's link table, and the per-vertex tint weight accumulation.
    /// </summary>
    public static class LimbTintMask
    {
        /// <summary>A ragdoll limb or a limb that has broken away: never a player's own parts.</summary>
        public static bool IsBodyTarget(Rigidbody body) =>
            body && !NetworkHealth.IsPlayerTarget(body.transform) &&
            (body.GetComponentInParent<RagdollHandle>() ||
             body.GetComponentInParent<DetachedBodyPart>());

        /// <summary>
        /// True when the nearest followed ancestor of the bone is bound to the target body.
        /// A bone higher up the rig that belongs to another body stops the walk, so a
        /// strut above the torso can never mark a skirt vertex that merely passes it.
        /// </summary>
        public static bool BelongsToBody(Transform bone, Rigidbody body,
            RigRagdollFollower.Link[] links)
        {
            // With no link table or body, nothing is selected.
            if (!body || links == null) return false;
            // Stops at the first linked ancestor; its body decides, even if a higher bone links to
            // the target.
            for (var t = bone; t; t = t.parent)
                foreach (var link in links)
                    if (link.bone && link.bone == t)
                        return link.body == body;
            return false;
        }

        /// <summary>
        /// Builds a full color table (the GPU replaces the whole array) with opacity equal to
        /// the summed weights, clamped to one.
        /// </summary>
        public static Color[] Build(Mesh mesh, bool[] selected)
        {
            // Every vertex gets an entry, and alpha stays zero where the target has no weight.
            var colors = new Color[mesh.vertexCount];
            using var counts = mesh.GetBonesPerVertex();
            using var weights = mesh.GetAllBoneWeights();
            var cursor = 0;
            for (var v = 0; v < colors.Length; v++)
            {
                var sum = 0f;
                // Vertices past the per-vertex count array read as unweighted, and the weight
                // cursor is not advanced for them.
                var count = v < counts.Length ? counts[v] : 0;
                for (var i = 0; i < count; i++)
                {
                    // Weights are packed per vertex in order, so the cursor must advance past
                    // every weight, selected or not.
                    var weight = weights[cursor++];
                    if (weight.boneIndex >= 0 && weight.boneIndex < selected.Length &&
                        selected[weight.boneIndex])
                        sum += weight.weight;
                }

                // Example: weights 0.7 and 0.5 both on selected bones sum to 1.2 and clamp to 1.
                colors[v] = new Color(1f, 1f, 1f, Mathf.Clamp01(sum));
            }

            return colors;
        }
    }
}
