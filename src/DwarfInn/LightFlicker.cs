using UnityEngine;

namespace DwarfInn
{
    /// <summary>
    ///     Moves a point light's brightness and a little of its position to a smooth noise
    ///     function, because a candle that holds perfectly still reads as a lamp rather than a
    ///     flame. Runs everywhere; it is cosmetic.
    /// </summary>
    [RequireComponent(typeof(Light))]
    public sealed class LightFlicker : MonoBehaviour
    {
        [Tooltip("How far brightness strays from its base, as a fraction of it.")]
        [SerializeField, Range(0f, 1f)] private float intensityVariation = 0.18f;

        [SerializeField, Min(0f)] private float speed = 7f;

        [Tooltip("Metres the light wanders, which is what makes its shadows shimmer.")]
        [SerializeField, Min(0f)] private float wander = 0.015f;

        [SerializeField] private Light target;

        private float baseIntensity;
        private Vector3 restPosition;
        private float seed;
        private float nightBoost = 1f;

        public float BaseIntensity => baseIntensity;

        /// <summary>Intensity for a noise sample between 0 and 1, never below zero.</summary>
        public static float Intensity(float baseIntensity, float variation, float noise01)
        {
            // The noise is remapped from 0..1 to -1..1. For example, base 2, variation 0.18 and
            // noise 0.25 give 2 * (1 - 0.5 * 0.18) = 1.82. Noise 0.5 always yields the base.
            return Mathf.Max(0f, baseIntensity * (1f + (Mathf.Clamp01(noise01) * 2f - 1f)
                * Mathf.Clamp01(variation)));
        }

        /// <summary>
        ///     Multiplies the base brightness by <paramref name="value" />, never below zero.
        /// </summary>
        public void SetNightBoost(float value)
        {
            nightBoost = Mathf.Max(0f, value);
        }

        private void Awake()
        {
            if (!target)
            {
                target = GetComponent<Light>();
            }

            // The base is read once, so changing the light's intensity later is overwritten by the
            // next Update; use SetNightBoost instead.
            baseIntensity = target ? target.intensity : 0f;
            restPosition = transform.localPosition;
            // A per-light offset keeps neighbouring candles from flickering in step.
            seed = Random.value * 100f;
        }

        private void Update()
        {
            if (!target)
            {
                return;
            }

            // Perlin rather than Random.value, so the motion is continuous instead of a strobe.
            var t = Time.time * speed + seed;
            var noise = Mathf.PerlinNoise(t, seed);
            target.intensity = Intensity(baseIntensity * nightBoost, intensityVariation, noise);
            // Each axis samples a different row of the noise field so the three offsets move
            // independently. Since Perlin output is roughly 0..1, each axis stays within about
            // plus or minus wander.
            transform.localPosition = restPosition + new Vector3(
                Mathf.PerlinNoise(t, 1.3f) - 0.5f,
                Mathf.PerlinNoise(2.7f, t) - 0.5f,
                Mathf.PerlinNoise(t, 4.1f) - 0.5f) * (2f * wander);
        }
    }
}
