using Physical;
using UnityEngine;

namespace DwarfInn
{
    /// <summary>
    /// Where a potion landing meets a guest's body.
    ///
    /// Measured against the body's own colliders, so a guest lying down or standing at the edge of the
    /// splash is judged by where their body actually is rather than by its root.
    /// </summary>
    public static class PotionCoverage
    {
        /// <summary>
        /// The nearest point on a living body to a landing. Measured to the body's colliders rather than to
        /// its root, so a body that is lying down out of the radius still counts.
        /// </summary>
        public static bool TryAffectedPoint(GuestActor guest, Vector3 impact, float radius, out Vector3 point)
        {
            point = BodyPosition(guest);
            // Starts from the body position, so a guest with no usable colliders is still judged
            // by that point.
            float best = (point - impact).sqrMagnitude;
            foreach (Collider collider in guest.GetComponentsInChildren<Collider>())
            {
                if (!collider.enabled || collider.isTrigger) continue;
                // A carried item can be parented under the carrier, so its collider must not extend the
                // carrier's coverage.
                PhysicalItem carriedItem = collider.GetComponentInParent<PhysicalItem>();
                // Colliders belonging to the guest's own root item are kept; only items parented
                // under it are skipped.
                if (carriedItem && carriedItem.transform != guest.transform) continue;
                Vector3 closest = collider.ClosestPoint(impact);
                float d = (closest - impact).sqrMagnitude;
                if (d < best) { best = d; point = closest; }
            }
            // Inclusive, so a point exactly at the radius counts.
            return best <= radius * radius;
        }

        /// <summary>A ragdoll's pelvis falls to wherever the body is lying; the root bone does not move.</summary>
        public static Vector3 BodyPosition(GuestActor guest)
        {
            NetworkRagdoll ragdoll = guest.GetComponent<NetworkRagdoll>();
            if (ragdoll && ragdoll.Pelvis) return ragdoll.Pelvis.position;
            // Without a ragdoll pelvis, a point 0.6 m above the root stands in for the body.
            return guest.transform.position + Vector3.up * 0.6f;
        }

        /// <summary>
        /// Radius of a sphere's cross-section at the height of the surface it struck, so a landing on the
        /// floor is judged against the floor extent rather than the whole bubble.
        /// </summary>
        public static float SurfaceRadius(float radius, float distanceToPlane) =>
            Mathf.Sqrt(Mathf.Max(0f, radius * radius - distanceToPlane * distanceToPlane));
    }
}
