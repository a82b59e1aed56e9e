using UnityEngine;

namespace Perception
{
    // Sound an action makes: a box opening, breaking, a body falling, a thud.
    //
    // Pairs with CollisionStimulusEmitter, which covers physical contact
    // generically. This one is for a deliberate event with a known loudness.
    [RequireComponent(typeof(PerceptionStimulus))]
    public sealed class ActionStimulusEmitter : MonoBehaviour
    {
        [SerializeField] private PerceptionStimulus stimulus;
        [SerializeField, Range(0f, 1f)] private float severity = 0.5f;
        [SerializeField, Min(0f)] private float loudness = 10f;

        private void Awake()
        {
            // A reference set in the inspector takes precedence over the sibling component.
            if (!stimulus) stimulus = GetComponent<PerceptionStimulus>();
        }

        public void Emit()
        {
            stimulus?.Emit(severity, loudness);
        }

        /// <summary>
        /// Scale is clamped to 0..1, so this can only quieten the configured action. At 0.5, a
        /// loudness of 10 gives 5.
        /// </summary>
        public void Emit(float scale)
        {
            stimulus?.Emit(severity * Mathf.Clamp01(scale), loudness * Mathf.Clamp01(scale));
        }
    }
}
