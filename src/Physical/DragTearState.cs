using PurrNet.Packing;
using UnityEngine;

namespace Physical
{
    // Slow-pull tear state for one grabbed limb: a filtered directed seam
    // force charges the progress, which drains back when the pull stops.
    public struct DragTearState : IPurrEquatable<DragTearState>
    {
        // Time constant of the low-pass filter on the directed seam force.
        public const float FilterSeconds = 0.1f;
        // A grab younger than this earns no charge.
        public const float GrabProtectionSeconds = 0.25f;
        // Separation below this does not count as a pull.
        public const float MinimumSeparation = 0.35f;
        // Engagement drops once the filtered force falls below this fraction
        // of the threshold.
        public const float ReleaseRatio = 0.75f;
        // Seconds for full progress to drain back to zero while not engaged.
        public const float RecoverySeconds = 2f;

        private bool initialized;

        // Tear progress, 0..1.
        public float Progress { get; private set; }
        // Filtered directed force.
        public float FilteredForce { get; private set; }
        // Whether the filtered force is currently charging the progress.
        public bool Engaged { get; private set; }

        // Tear duration per region: arms tear fastest, the torso slowest.
        public static float Duration(DismembermentRegion region)
        {
            return region switch
            {
                DismembermentRegion.Torso => 1.5f,
                DismembermentRegion.LeftArm => 0.9375f,
                DismembermentRegion.RightArm => 0.9375f,
                _ => 1.2f,
            };
        }

        // A pull counts only once the grab is old enough and the separation
        // is large enough.
        public static bool EligiblePull(float gripAge, float separation)
        {
            return gripAge >= GrabProtectionSeconds && separation >= MinimumSeparation;
        }

        // The component of the force along the outward direction, never
        // negative.
        public static float OutwardForce(Vector3 force, Vector3 outward)
        {
            // A near-zero direction cannot be normalised, so it counts as no pull.
            if (outward.sqrMagnitude < 1e-6f) return 0f;
            var along = Vector3.Dot(force, outward.normalized);
            // Guards against NaN or infinity in the force reaching the progress.
            if (!float.IsFinite(along)) return 0f;
            return Mathf.Max(0f, along);
        }

        // Integrates the filtered directed force into the progress and
        // drains it over the recovery window while not engaged.
        // Returns whether the progress has reached full.
        public bool Step(float force, float dt, float threshold, float duration, bool pulling)
        {
            // A zero or invalid step leaves the state untouched.
            if (!float.IsFinite(dt) || dt <= 0f) return false;
            if (!float.IsFinite(force) || force < 0f) force = 0f;
            // An invalid threshold or duration clears the state.
            if (!float.IsFinite(threshold) || threshold <= 0f ||
                !float.IsFinite(duration) || duration <= 0f) { this = default; return false; }
            // One fast-pull frame must not outweigh many slower frames, so the
            // directed input per frame is capped at one and a half thresholds.
            var input = pulling ? Mathf.Min(force, threshold * 1.5f) : 0f;
            // Seeding only happens while pulling, so the first non-pulling steps just decay an
            // already-zero filter.
            if (!initialized && pulling)
            {
                // First sight of this pull seeds the filter at the current
                // input.
                FilteredForce = input;
                initialized = true;
            }
            else
            {
                // Otherwise ease toward the current input.
                FilteredForce += (input - FilteredForce) * (1f - Mathf.Exp(-dt / FilterSeconds));
            }
            // Hysteresis over the filtered force: engage at the threshold,
            // release below ReleaseRatio of it.
            if (!pulling || FilteredForce < threshold * ReleaseRatio) Engaged = false;
            else if (FilteredForce >= threshold * 0.9999f) Engaged = true;
            // A pull at the threshold tears in the nominal duration; a harder
            // pull up to 1.5x faster.
            if (Engaged) Progress = Mathf.Min(1f, Progress + Mathf.Min(1.5f, FilteredForce / threshold) * dt / duration);
            else Progress = Mathf.MoveTowards(Progress, 0f, dt / RecoverySeconds);
            // Drop the filter once the pull has clearly ended, so a later pull
            // re-seeds at its own input.
            if (!pulling && FilteredForce < threshold * 0.001f) initialized = false;
            // The result stays true on later steps while the progress sits at 1 and stays engaged.
            return Progress >= 1f;
        }

        public bool PurrEquals(DragTearState other)
        {
            // The hidden initialized flag is compared too, so two states with equal visible values
            // can still differ.
            return other.Progress == Progress && other.FilteredForce == FilteredForce &&
                   other.Engaged == Engaged && other.initialized == initialized;
        }
    }
}
