/*
 * Maps potion effects to named inn effects and plays them aligned to the surface that was hit.
 * When the spawned effect carries a PotionImpactArea, Play passes it the original point, normal
 * and radius so it can draw the splash area.
 */
using UnityEngine;

namespace DwarfInn
{
    public static class PotionSplashPresentation
    {
        /// <summary>
        /// Every effect not listed, including any added later, falls back to "PotionBurst".
        /// </summary>
        public static string EffectName(PotionEffect effect)
        {
            switch (effect)
            {
                case PotionEffect.DeepSleep: return "SleepPotionSplash";
                case PotionEffect.Generous: return "GenerousPotionSplash";
                case PotionEffect.Explode: return "ExplosivePotionSplash";
                case PotionEffect.Clean: return "CleanBurst";
                default: return "PotionBurst";
            }
        }

        /// <summary>
        /// A normal that has a NaN or infinite component, or whose length is under 0.01, is
        /// replaced by world up. The position is pushed 0.025 out along the resulting normal.
        /// </summary>
        public static Pose ImpactPose(Vector3 point, Vector3 normal)
        {
            if (!float.IsFinite(normal.x) || !float.IsFinite(normal.y) || !float.IsFinite(normal.z) ||
                normal.sqrMagnitude < .0001f) normal = Vector3.up;
            normal.Normalize();

            // Keep the authored upwards axis on the supporting surface, including
            // walls and the opposing direction on ceilings.
            return new Pose(point + normal * .025f,
                Quaternion.FromToRotation(Vector3.up, normal));
        }

        public static void Play(PotionEffect effect, Vector3 point, Vector3 normal,
            float radius = 2.5f)
        {
            // Passing Vector3.zero yields only the cleaned-up unit normal, for use in the surface
            // probe.
            var surfaceNormal = ImpactPose(Vector3.zero, normal).rotation * Vector3.up;
            var surfacePoint = point;
            // Probes up to 0.3 units back along the normal, starting 0.15 outside the hit point.
            // On a miss the raw point is kept.
            if (StainSurface.TryFind(point + surfaceNormal * .15f, -surfaceNormal,
                .3f, null, out var lateral)) surfacePoint = lateral.point;
            var pose = ImpactPose(surfacePoint, surfaceNormal);
            var effectSystem = InnEffects.Play(EffectName(effect), pose.position,
                pose.rotation);
            // The area receives the unadjusted point and normal, because PotionImpactArea.Play
            // runs its own surface search.
            if (effectSystem && effectSystem.TryGetComponent(out PotionImpactArea area))
                area.Play(point, normal, radius);
        }
    }
}
