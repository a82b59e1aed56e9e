/*
 * Orientation and trajectory helpers for thrown items. AimRotation lays an item's leading axis
 * along its flight direction, and AxeSpin maps charge to a spin rate. Integrate and
 * ReleaseRotation step a rotation forward or backward by an angular velocity, so an impact
 * rotation can be rewound by a contact time. PredictContact walks a ballistic arc under
 * Physics.gravity in short steps and reports the first geometry hit.
 */
using UnityEngine;

namespace Physical
{
    public static class ThrowFlightMath
    {
        public static Quaternion AimRotation(Vector3 direction, Vector3 leadingAxis, Vector3 up)
        {
            if (direction.sqrMagnitude < 1e-6f || leadingAxis.sqrMagnitude < 1e-6f)
                return Quaternion.identity;
            direction.Normalize();
            leadingAxis.Normalize();
            if (Vector3.Cross(direction, up).sqrMagnitude < 1e-4f)
                up = Mathf.Abs(direction.z) < 0.9f ? Vector3.forward : Vector3.right;
            // The right-hand rotation first turns leadingAxis onto +Z, and LookRotation then
            // points +Z along the direction, so the leading axis ends up along the flight path.
            return Quaternion.LookRotation(direction, up) * Quaternion.FromToRotation(leadingAxis, Vector3.forward);
        }

        public static float AxeSpin(float charge)
        {
            // A charge of 0 gives 6, 1 gives 14, and 0.5 gives 10; out-of-range charges are
            // clamped.
            return Mathf.Lerp(6f, 14f, Mathf.Clamp01(charge));
        }

        public static Quaternion AxeImpactRotation(Quaternion natural, Vector3 bladeAxis, Vector3 inward, Vector3 spinAxis)
        {
            Vector3 targetPlanar = Vector3.ProjectOnPlane(inward, spinAxis);
            Vector3 bladePlanar = Vector3.ProjectOnPlane(natural * bladeAxis, spinAxis);
            if (targetPlanar.sqrMagnitude < 1e-4f || bladePlanar.sqrMagnitude < 1e-4f)
                return natural;
            // Turns the natural rotation only about the spin axis, by the signed angle between
            // blade and target in that plane, so the blade faces inward without changing the spin
            // plane. A blade 30° behind the target is advanced 30°.
            return Quaternion.AngleAxis(Vector3.SignedAngle(bladePlanar, targetPlanar, spinAxis), spinAxis) * natural;
        }

        public static Quaternion Integrate(Quaternion rotation, Vector3 omega, float seconds)
        {
            if (omega.sqrMagnitude < 1e-6f) return rotation;
            // omega is treated as radians per second about its own axis. Example: a magnitude of
            // 10 for 0.1 s is 1 rad, about 57.3°, applied in world space.
            return Quaternion.AngleAxis(omega.magnitude * Mathf.Max(0f, seconds) * Mathf.Rad2Deg, omega.normalized) * rotation;
        }

        public static Quaternion ReleaseRotation(Quaternion impactRotation, Vector3 omega, float time)
        {
            if (omega.sqrMagnitude < 1e-6f) return impactRotation;
            // This is the same rotation with the angle negated, which undoes Integrate for the
            // same omega and time.
            return Quaternion.AngleAxis(-omega.magnitude * Mathf.Max(0f, time) * Mathf.Rad2Deg, omega.normalized) * impactRotation;
        }

        public static bool PredictContact(Vector3 origin, Vector3 velocity, Transform item, Transform holder,
            out float time, out Vector3 inward, float radius = 0.035f)
        {
            Vector3 previous = origin;
            // Steps of 0.025 s up to about 3 s. Each step sphere-casts the segment between
            // successive arc positions, so only the first segment that touches anything decides
            // the contact.
            for (float elapsed = 0.025f; elapsed <= 3f; elapsed += 0.025f)
            {
                Vector3 next = origin + velocity * elapsed + Physics.gravity * (0.5f * elapsed * elapsed);
                Vector3 delta = next - previous;
                float distance = delta.magnitude;
                RaycastHit contact = default;
                float nearest = float.PositiveInfinity;
                var hits = Physics.SphereCastAll(previous, Mathf.Max(0.01f, radius), delta.normalized, distance,
                    ~0, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < hits.Length; i++)
                {
                    var hit = hits[i];
                    if ((item && hit.transform.IsChildOf(item)) || (holder && hit.transform.IsChildOf(holder)) || hit.distance >= nearest)
                        continue;
                    contact = hit;
                    nearest = hit.distance;
                }
                if (!float.IsPositiveInfinity(nearest))
                {
                    // Interpolates inside the step. Example: a step ending at 0.1 s with a hit
                    // halfway along its segment gives 0.075 + 0.0125 = 0.0875 s.
                    time = elapsed - 0.025f + 0.025f * Mathf.Clamp01(nearest / Mathf.Max(0.0001f, distance));
                    inward = -contact.normal;
                    return true;
                }
                previous = next;
            }
            time = 0f;
            // With no hit inside the time limit, the result is false, the time is zero and inward
            // falls back to the initial velocity's direction.
            inward = velocity.normalized;
            return false;
        }
    }
}
