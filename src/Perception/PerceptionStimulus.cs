using System;
using UnityEngine;
using UnityEngine.Scripting;
using PurrNet;

namespace Perception
{
    /// <summary>
    /// One occurrence of something that could be noticed.
    ///
    /// This carries the type, the source and where it happened — and
    /// nothing about why it happened, whether it was allowed, or what
    /// should be done about it.
    /// </summary>
    public readonly struct StimulusEmission
    {
        public StimulusEmission(
            PerceptionEventType type,
            GameObject source,
            Vector3 position,
            float severity,
            float loudness)
        {
            Type = type;
            Source = source;
            Position = position;
            // Clamped here so every consumer receives severity in 0..1 and loudness of at least
            // zero, whatever the caller passed.
            Severity = Mathf.Clamp01(severity);
            Loudness = Mathf.Max(0f, loudness);
        }

        public PerceptionEventType Type { get; }
        public GameObject Source { get; }
        public Vector3 Position { get; }
        public float Severity { get; }

        /// <summary>
        /// How loud this was at its source, before distance or occlusion.
        /// Zero means it was not a sound at all — something seen, not
        /// heard.
        /// </summary>
        public float Loudness { get; }
    }

    /// <summary>
    /// What a particular person actually saw or heard.
    ///
    /// An observation is derived from state that is unique to one viewer.
    /// </summary>
    public readonly struct PerceptionObservation
    {
        public PerceptionObservation(
            PerceptionEventType type,
            GameObject source,
            Vector3 position,
            float distance,
            float severity,
            PerceptionSense sense = PerceptionSense.Sight,
            float effectiveLoudness = 0f)
        {
            Type = type;
            Source = source;
            Position = position;
            Distance = distance;
            // The same clamps as StimulusEmission, so observations built directly, for example in
            // tests, obey the same ranges.
            Severity = Mathf.Clamp01(severity);
            Sense = sense;
            EffectiveLoudness = Mathf.Max(0f, effectiveLoudness);
        }

        public PerceptionEventType Type { get; }
        public GameObject Source { get; }
        public Vector3 Position { get; }
        public float Distance { get; }
        public float Severity { get; }

        public PerceptionSense Sense { get; }

        /// <summary>
        /// What of the sound survived distance and occlusion for this
        /// listener. Zero for a sight observation.
        /// </summary>
        public float EffectiveLoudness { get; }
    }

    /// <summary>
    /// Generates stimuli.
    ///
    /// Client authority would let a hostile or modified client forge
    /// stimuli, so emission is server authoritative: only the server
    /// emits and broadcasts.
    /// </summary>
    [Preserve]
    public sealed class PerceptionStimulus : NetworkBehaviour
    {
        [SerializeField] private PerceptionEventType type;
        [SerializeField] private Transform origin;

        /// <summary>How notable this is to see, 0..1.</summary>
        [Tooltip("How notable this is to SEE, 0..1.")]
        [SerializeField, Range(0f, 1f)] private float severity = 0.5f;

        /// <summary>
        /// How loud this is at its source, before distance or occlusion.
        /// Zero makes it silent — seen if anyone saw it, never heard.
        /// </summary>
        [Tooltip("How loud at the source. Compared against a listener's " +
            "threshold after distance and occlusion are subtracted. Zero " +
            "means silent — seen but not heard.")]
        [SerializeField, Min(0f)] private float loudness = 0f;

        /// <summary>
        /// Minimum time between emissions from this source. Without this
        /// a door slammed three times in a second, or a crate bouncing
        /// down a roof, floods every person in range with identical
        /// stimuli.
        /// </summary>
        [Tooltip("Minimum seconds between emissions from this source. " +
            "Stops a repeatedly slammed door or a bouncing crate flooding " +
            "every listener in range.")]
        [SerializeField, Min(0f)] private float cooldownSeconds = 0.15f;

        /// <summary>
        /// How quickly a source becomes less interesting when it repeats.
        /// The first event keeps full strength; later events keep less
        /// until the source gets a genuine rest.
        /// </summary>
        [Tooltip("How much a repeat within the cooldown window fades. " +
            "Repeated noises become less interesting rather than merely " +
            "less frequent.")]
        [SerializeField, Range(0f, 1f)] private float repeatFalloff = 0.35f;

        /// <summary>
        /// Share of severity and loudness the next emission keeps. Fades
        /// with each repeat and returns to full after a long enough rest.
        /// </summary>
        private float repeatScale = 1f;
        /// <summary>
        /// Starts at zero, so the first emission at any non-negative time is allowed.
        /// </summary>
        private float nextEmitAt;

        /// <summary>Raised on the server for every emitted stimulus.</summary>
        public static event Action<StimulusEmission> Emitted;

        /// <summary>
        /// Pure so the cooldown and falloff stay testable. The caller owns
        /// the two fields; this returns the factor to apply and whether
        /// the event is allowed this frame.
        /// </summary>
        /// <param name="cooldown">Seconds between emissions.</param>
        /// <param name="falloff">0..1 share lost on a repeat.</param>
        public static bool TryConsumeCooldown(
            float now,
            ref float nextAllowedAt,
            ref float scale,
            float cooldown,
            float falloff,
            out float appliedScale)
        {
            appliedScale = 0f;
            // A call rejected inside the cooldown changes no state. It neither decays the scale
            // nor extends the wait.
            if (now < nextAllowedAt)
                return false;

            // Quiet time is measured from when emitting became allowed again, not from the last
            // emission. With a cooldown of 0.15, only a gap of more than 0.6 s past that point
            // restores full strength.
            float quiet = now - nextAllowedAt;
            if (quiet > Mathf.Max(0f, cooldown) * 4f)
                scale = 1f;

            appliedScale = Mathf.Clamp01(scale);
            // With a falloff of 0.35, back-to-back emissions get 1, 0.65, 0.4225 and so on.
            scale = Mathf.Clamp01(
                scale * (1f - Mathf.Clamp01(falloff)));
            nextAllowedAt = now + Mathf.Max(0f, cooldown);
            // An emission faded to 0.01 or below is refused, but the cooldown and decay above have
            // already been applied. It therefore still counts as a repeat.
            return appliedScale > 0.01f;
        }

        /// <summary>Emits a stimulus with the authored defaults. Does nothing off the server.</summary>
        public void Emit()
        {
            Emit(severity, loudness);
        }

        /// <summary>
        /// Emits a stimulus with a gameplay-chosen strength. Another
        /// gameplay script uses this to set how notable THIS incident
        /// is — the field is only the authored default. Does nothing off
        /// the server.
        /// </summary>
        public void Emit(float emitSeverity, float emitLoudness)
        {
            // Type remains mandatory: a stimulus without a type means nothing.
            if (!isServer || !type)
                return;

            // The scale is server state; broadcasting the faded result
            // keeps every sensor judging the same value.
            float appliedScale;
            if (!TryConsumeCooldown(
                    Time.time,
                    ref nextEmitAt,
                    ref repeatScale,
                    cooldownSeconds,
                    repeatFalloff,
                    out appliedScale))
            {
                return;
            }

            // origin lets the sound come from a mouth or hand rather than the object's pivot.
            Broadcast(new StimulusEmission(
                type,
                gameObject,
                origin ? origin.position : transform.position,
                emitSeverity * appliedScale,
                emitLoudness * appliedScale));
        }

        /// <summary>
        /// Hands a stimulus to every subscribed sensor. Sensors do not know
        /// each other and never call one another directly.
        /// </summary>
        public static void Broadcast(StimulusEmission emission)
        {
            // Only sensors that have subscribed receive this, and they only subscribe on the
            // server. The event is synchronous, so every sensor has judged the emission before
            // this returns.
            Emitted?.Invoke(emission);
        }
    }
}
