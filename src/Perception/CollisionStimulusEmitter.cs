using Physical;
using UnityEngine;

namespace Perception
{
    // Sound a physical impact makes. Silence when nothing hits hard.
    //
    // A body that comes to rest is still colliding with the floor, and a physics
    // object settling makes a stream of tiny contacts. The impulse gate is what
    // keeps that from being a constant noise in every corridor.
    [RequireComponent(typeof(PerceptionStimulus))]
    public sealed class CollisionStimulusEmitter : MonoBehaviour
    {
        [Tooltip("Impact impulse below which nothing is emitted, so resting contacts stay silent.")]
        [SerializeField, Min(0f)] private float minimumImpulse = 1.5f;
        [Tooltip("Impulse at which the noise is considered full strength.")]
        [SerializeField, Min(0.01f)] private float loudImpulse = 12f;
        [SerializeField, Min(0f)] private float maximumLoudness = 14f;
        [SerializeField, Range(0f, 1f)] private float maximumSeverity = 0.6f;
        [SerializeField] private PerceptionStimulus stimulus;

        private void Awake()
        {
            if (!stimulus) stimulus = GetComponent<PerceptionStimulus>();
        }

        /// <summary>How loud a collision is, as 0..1 against the configured floor and ceiling.</summary>
        public static float ImpactStrength(float impulse, float minimum, float loud)
        {
            // Below the floor is silent. With the defaults 1.5 and 12, an impulse of 6.75 gives
            // 0.5.
            if (impulse < minimum) return 0f;
            // The span is at least 0.01, so a ceiling at or below the floor does not divide by
            // zero.
            float span = Mathf.Max(0.01f, loud - minimum);
            return Mathf.Clamp01((impulse - minimum) / span);
        }

        private void OnCollisionEnter(Collision collision)
        {
            // Pose-driven items are moved by code, not by physics, so their contacts are not
            // impacts.
            if (!AllowsPhysicalImpact(GetComponent<PhysicalItem>())) return;
            float strength = ImpactStrength(collision.impulse.magnitude, minimumImpulse, loudImpulse);
            if (strength <= 0f) return;
            stimulus?.Emit(maximumSeverity * strength, maximumLoudness * strength);
        }

        public static bool AllowsPhysicalImpact(PhysicalItem item)
        {
            return !item || !item.IsPoseDriven;
        }
    }
}
