/*
 * Finds where a throw should head. Target casts the aim ray up to 100 units, ignores hits on the
 * thrown item or its holder, and takes the nearest remaining point, or the ray's far end if
 * nothing is left. Direction turns release-to-target into a unit vector, falling back when the
 * points coincide.
 */
using UnityEngine;

namespace Physical
{
    public static class ThrowAim
    {
        public const float MaximumDistance = 100f;
        private static readonly RaycastHit[] hits = new RaycastHit[64];

        public static Vector3 Target(Ray aim, Transform item, Transform holder)
        {
            // A near-zero aim direction is replaced with world forward so the ray stays usable.
            Vector3 direction = aim.direction.sqrMagnitude > 0.0001f ? aim.direction.normalized : Vector3.forward;
            aim = new Ray(aim.origin, direction);
            int count = Physics.RaycastNonAlloc(aim, hits, MaximumDistance, ~0, QueryTriggerInteraction.Ignore);
            // A full 64-slot buffer may have dropped hits, so the query is rerun with RaycastAll
            // and that array is scanned instead.
            var allHits = count == hits.Length ? Physics.RaycastAll(aim, MaximumDistance, ~0, QueryTriggerInteraction.Ignore) : hits;
            if (!ReferenceEquals(allHits, hits)) count = allHits.Length;

            float nearest = MaximumDistance;
            Vector3 target = aim.GetPoint(nearest);
            for (int i = 0; i < count; i++)
            {
                var hit = allHits[i];
                // Keeping only hits closer than the current nearest leaves the closest valid hit
                // after one pass, whatever order the hits come in.
                if (!hit.collider || (item && hit.transform.IsChildOf(item)) || (holder && hit.transform.IsChildOf(holder)) || hit.distance >= nearest)
                    continue;
                nearest = hit.distance;
                target = hit.point;
            }
            return target;
        }

        public static Vector3 Direction(Vector3 release, Vector3 target, Vector3 fallback)
        {
            Vector3 direction = target - release;
            if (direction.sqrMagnitude > 0.0001f) return direction.normalized;
            return fallback.sqrMagnitude > 0.0001f ? fallback.normalized : Vector3.forward;
        }
    }
}
