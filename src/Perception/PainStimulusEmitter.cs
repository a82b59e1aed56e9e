using UnityEngine;
using Actors;
using DwarfInn;
using Physical;

namespace Perception
{
    /// <summary>
    /// Lets people react to what happens to someone else.
    ///
    /// Being hurt, losing a limb and dying each emit a stimulus from this
    /// person, so that anyone who sees or hears it can notice.
    /// </summary>
    [RequireComponent(typeof(PerceptionStimulus))]
    public sealed class PainStimulusEmitter : MonoBehaviour
    {
        /// <summary>
        /// Loudness and severity for a hit are both scaled by PainStrength, so a hit just over
        /// minimumDamage gives a faint cry and one at agonisingDamage or above gives the full
        /// hurtLoudness and hurtSeverity.
        /// </summary>
        [Header("Being hurt")]
        [Tooltip("Damage below which nothing is heard. A scratch is not a scream.")]
        [SerializeField, Min(0f)] private float minimumDamage = 4f;
        [Tooltip("Damage at which a cry is at full strength.")]
        [SerializeField, Min(0.01f)] private float agonisingDamage = 40f;
        [SerializeField, Min(0f)] private float hurtLoudness = 16f;
        [SerializeField, Range(0f, 1f)] private float hurtSeverity = 0.7f;

        /// <summary>
        /// Severing and dying emit fixed values that do not depend on the damage amount.
        /// </summary>
        [Header("Losing a limb")]
        [Tooltip("Losing a limb is the loudest thing that happens to a person, " +
            "and is never proportional to the damage that did it — a blade that " +
            "barely scratches can still take a hand off.")]
        [SerializeField, Min(0f)] private float severedLoudness = 26f;
        [SerializeField, Range(0f, 1f)] private float severedSeverity = 1f;

        [Header("Dying")]
        [SerializeField, Min(0f)] private float deathLoudness = 22f;
        [SerializeField, Range(0f, 1f)] private float deathSeverity = 0.9f;

        [SerializeField] private PerceptionStimulus stimulus;
        [SerializeField] private NetworkHealth health;
        [SerializeField] private NetworkDismemberment dismemberment;
        [SerializeField] private ActorRestraint restraint;

        // Optional and resolved at runtime from whatever component on this
        // object can silence pain.
        private IPainSilencer silencer;

        // Restraint and the optional silencer are asked separately; either
        // one is enough to keep this person quiet.
        private bool Silenced =>
            (restraint && restraint.Silenced) ||
            (silencer != null && silencer.SilencesPain);

        /// <summary>
        /// Awake runs before OnEnable, so the references resolved here are already in place when
        /// OnEnable subscribes.
        /// </summary>
        private void Awake()
        {
            if (!stimulus)
                stimulus = GetComponent<PerceptionStimulus>();

            if (!health)
                health = GetComponent<NetworkHealth>();

            if (!dismemberment)
                dismemberment = GetComponent<NetworkDismemberment>();

            if (!restraint)
                restraint = GetComponent<ActorRestraint>();

            silencer = GetComponent<IPainSilencer>();
        }

        /// <summary>
        /// Each subscription here must be removed in OnDisable, or a disabled emitter would keep
        /// crying out.
        /// </summary>
        private void OnEnable()
        {
            if (health)
            {
                health.Damaged += OnDamaged;
                health.Died += OnDied;
            }

            if (dismemberment)
                dismemberment.PartSevered += OnPartSevered;
        }

        private void OnDisable()
        {
            if (health)
            {
                health.Damaged -= OnDamaged;
                health.Died -= OnDied;
            }

            if (dismemberment)
                dismemberment.PartSevered -= OnPartSevered;
        }

        /// <summary>Proportion of a cry, 0..1, for a hit. Pure so it can be tested.</summary>
        public static float PainStrength(
            float damage,
            float minimum,
            float agonising)
        {
            // Damage exactly at the minimum passes this check but gives a strength of zero, which
            // OnDamaged then drops.
            if (damage < minimum)
                return 0f;

            // The 0.01 floor stops a division by zero when agonising is at or below minimum. In
            // that case any damage above the minimum clamps straight to full strength. Example
            // with 4 and 40: damage 22 gives (22 - 4) / 36 = 0.5.
            float span = Mathf.Max(0.01f, agonising - minimum);
            return Mathf.Clamp01((damage - minimum) / span);
        }

        private void OnDamaged(float amount, DamageHit hit)
        {
            if (Silenced)
                return;

            // Damage dealt while unarmed combat applies a fist is not a cry.
            if (InnUnarmedCombat.ApplyingFistDamage)
                return;

            float strength = PainStrength(amount, minimumDamage, agonisingDamage);
            if (strength <= 0f)
                return;

            // With the defaults and a strength of 0.5, this emits severity 0.35 and loudness 8.
            // The stimulus cooldown and repeat falloff still apply on top of this.
            stimulus?.Emit(hurtSeverity * strength, hurtLoudness * strength);
        }

        private void OnPartSevered(DismembermentRegion region, DismembermentCause cause)
        {
            EmitUnlessSilenced(severedSeverity, severedLoudness);
        }

        private void OnDied()
        {
            EmitUnlessSilenced(deathSeverity, deathLoudness);
        }

        /// <summary>
        /// Severing and death go through the same silencing gate as hurt. Unlike hurt, they do not
        /// skip fist damage.
        /// </summary>
        private void EmitUnlessSilenced(float severity, float loudness)
        {
            if (!CanEmit(Silenced))
                return;

            stimulus?.Emit(severity, loudness);
        }

        /// <summary>Pure gate, so the silencing rule is testable.</summary>
        public static bool CanEmit(bool silenced)
        {
            return !silenced;
        }
    }
}
