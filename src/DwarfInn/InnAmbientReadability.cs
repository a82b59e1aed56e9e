using UnityEngine;

namespace DwarfInn
{
    /// <summary>
    /// Keeps the unlit side of the inn from falling into solid black: a single
    /// faint fill term, set as shader globals together with the regions it is
    /// confined to. It adds no light source. The strength blends from the day
    /// value to the night value by the night weight.
    /// </summary>
    [ExecuteAlways]
    public sealed class InnAmbientReadability : MonoBehaviour
    {
        [SerializeField, Range(0f, 2f)] private float strength = 0.3f;
        [SerializeField, Range(0f, 2f)] private float nightStrength = 0.16f;
        [Tooltip("Linear RGB of the fill. A cool value here reads against the torches and candles, which are the only lights with a visible source; a fill light would pool on the floor instead.")]
        [SerializeField] private Color fill = new(0.82f, 0.89f, 1f);

        private float nightWeight;

        private static readonly Vector4[] Regions =
        {
            new(12f, 6.5f, 12f, 6.5f),
            new(12f, 20f, 12f, 7f),
            new(-7.2f, 6.5f, 7.2f, 6.5f),
            new(5.5f, -3.5f, 5.5f, 3.5f),
        };

        public void SetNightWeight(float weight)
        {
            // Clamped to 0–1 so the lerp never runs past either strength value.
            nightWeight = Mathf.Clamp01(weight);
            Apply();
        }

        /// <summary>
        /// Day 0.3 and night 0.16 at weight 0.5 give 0.23.
        /// </summary>
        public float EffectiveStrength => Mathf.Lerp(strength, nightStrength, nightWeight);

        private void OnEnable() { Apply(); }
        /// <summary>
        /// With ExecuteAlways, edits in the inspector reach the shader globals at once, even
        /// outside play mode.
        /// </summary>
        private void OnValidate() { Apply(); }

        private void Apply()
        {
            // The regions are sent again on every Apply, alongside the fill.
            Shader.SetGlobalVectorArray("_InnAmbientRegions", Regions);
            // The fill colour goes in RGB and the blended strength rides in the alpha.
            Shader.SetGlobalVector("_InnAmbientFill", new Vector4(fill.r, fill.g, fill.b, EffectiveStrength));
        }

        private void OnDisable()
        {
            // Ending a run must not strand the fill on for every other scene.
            Shader.SetGlobalVector("_InnAmbientFill", Vector4.zero);
        }
    }
}
