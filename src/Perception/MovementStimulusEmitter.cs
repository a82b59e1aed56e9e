/*
 * Samples how far the body moved over each fixed interval, turns that into a speed, and emits a
 * sound stimulus whose loudness rises with speed. The speed curve reuses the impact emitter's
 * ImpactStrength, so nothing is emitted below minimumSpeed and strength tops out at loudSpeed. An
 * outside multiplier and a crouch halving then scale the result.
 */
using Player;
using UnityEngine;

namespace Perception
{
    // Sound a body makes by moving.
    //
    // Speed is sampled at a fixed interval: silent below a walking pace,
    // steadily louder above it. Crouching halves the loudness.
    [RequireComponent(typeof(PerceptionStimulus))]
    public sealed class MovementStimulusEmitter : MonoBehaviour
    {
        [Tooltip("Speed below which movement is silent — walking softly should not carry.")]
        [SerializeField, Min(0f)] private float minimumSpeed = 2.5f;
        [SerializeField, Min(0.01f)] private float loudSpeed = 6f;
        [SerializeField, Min(0f)] private float maximumLoudness = 8f;
        [Tooltip("Seconds between samples. Movement is continuous; the stimulus should not be.")]
        [SerializeField, Min(0.05f)] private float sampleInterval = 0.4f;
        [SerializeField] private PerceptionStimulus stimulus;

        private Vector3 previousPosition;
        private float nextSampleAt;
        private float loudnessMultiplier = 1f;

        public float LoudnessMultiplier => loudnessMultiplier;

        public void SetLoudnessMultiplier(float value)
        {
            // Clamped to 0..1, so the multiplier can only quiet movement; a value of zero makes
            // Update return before emitting anything.
            loudnessMultiplier = Mathf.Clamp01(value);
        }

        public static float EffectiveLoudness(float maximum, float strength, float multiplier)
        {
            return Mathf.Max(0f, maximum) * Mathf.Clamp01(strength)
                * Mathf.Clamp01(multiplier);
        }

        private void Awake()
        {
            if (!stimulus) stimulus = GetComponent<PerceptionStimulus>();
            previousPosition = transform.position;
        }

        private void Update()
        {
            // nextSampleAt starts at zero, so the first Update samples at once, measuring from the
            // position stored in Awake.
            if (Time.time < nextSampleAt) return;
            float dt = Mathf.Max(0.0001f, sampleInterval);
            // Speed is distance over the configured interval, not the measured elapsed time.
            // Example: 1.2 units over 0.4 s is 3 per second; strength is (3 - 2.5) / (6 - 2.5) ≈
            // 0.14, and loudness is 8 × 0.14 ≈ 1.14.
            float speed = Vector3.Distance(transform.position, previousPosition) / dt;
            previousPosition = transform.position;
            nextSampleAt = Time.time + sampleInterval;

            float strength = CollisionStimulusEmitter.ImpactStrength(speed, minimumSpeed, loudSpeed);
            if (strength <= 0f || loudnessMultiplier <= 0f) return;
            // Movement always emits zero severity. While crouching, the multiplier is halved
            // first, and EffectiveLoudness clamps the product again.
            stimulus?.Emit(0f, EffectiveLoudness(maximumLoudness, strength, loudnessMultiplier
                * (GetComponent<PlayerMotor>() && GetComponent<PlayerMotor>().IsCrouching ? 0.5f : 1f)));
        }
    }
}
