using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Scripting;
using PurrNet;

namespace Perception
{
    /// <summary>
    /// Converts matching stimuli into this observer's observations.
    ///
    /// This subscribes to a static event and exposes its own. It holds
    /// no reference to the source or any other sensor.
    /// </summary>
    [Preserve]
    public sealed class PerceptionSensor : NetworkBehaviour
    {
        public event Action<PerceptionObservation> Observed;

        [SerializeField, Min(0f)] private float range = 10f;
        [SerializeField, Range(0f, 360f)] private float fieldOfView = 120f;
        [SerializeField] private Transform eye;
        [SerializeField] private LayerMask visibilityMask = ~0;
        [SerializeField] private PerceptionEventType[] acceptedTypes;

        [Header("Hearing")]
        [SerializeField] private bool canHear = true;

        [Tooltip("Effective loudness this actor needs before it notices a " +
            "sound at all.")]
        [SerializeField, Min(0f)] private float hearingThreshold = 1f;

        [Tooltip("Loudness lost per metre travelled.")]
        [SerializeField, Min(0f)] private float attenuationPerMetre = 1.2f;

        [Tooltip("Nothing is heard beyond this, whatever the loudness.")]
        [SerializeField, Min(0f)] private float maximumHearingRange = 40f;

        [SerializeField] private LayerMask occlusionMask = ~0;

        [Tooltip("Where sound is heard from. Falls back to the eye, then " +
            "to this transform.")]
        [SerializeField] private Transform ear;

        private RaycastHit[] hits = new RaycastHit[16];
        private RaycastHit[] hearingHits = new RaycastHit[32];
        private readonly HashSet<AcousticOccluder> countedOccluders =
            new HashSet<AcousticOccluder>();

        private bool subscribed;

        protected override void OnSpawned()
        {
            if (isServer)
                Subscribe();
        }

        private void OnEnable()
        {
            // OnEnable runs before spawning too. Before spawning, OnSpawned handles the
            // subscription, so this only covers re-enabling a spawned sensor.
            if (isSpawned && isServer)
            {
                Subscribe();
            }
        }

        private void OnDisable()
        {
            Unsubscribe();
        }

        // The static event must never keep a destroyed sensor alive, so
        // destruction unsubscribes as well.
        private void OnDestroy()
        {
            base.OnDestroy();
            Unsubscribe();
        }

        protected override void OnDespawned()
        {
            Unsubscribe();
            base.OnDespawned();
        }

        private void Subscribe()
        {
            // The flag stops OnSpawned and OnEnable from subscribing twice, which would deliver
            // every stimulus twice.
            if (subscribed)
                return;

            PerceptionStimulus.Emitted += OnStimulus;
            subscribed = true;
        }

        private void Unsubscribe()
        {
            if (!subscribed)
                return;

            PerceptionStimulus.Emitted -= OnStimulus;
            subscribed = false;
        }

        private void OnStimulus(StimulusEmission emission)
        {
            // All sensors receive the stimulus, but only this observer's
            // private sensor may convert it into this observer's
            // observation.
            if (!this || !isActiveAndEnabled || !isServer)
                return;

            if (IsSelf(emission.Source))
                return;

            if (!Accepts(emission.Type))
                return;

            if (TryObserve(emission, out PerceptionObservation observation))
                Observed?.Invoke(observation);
        }

        /// <summary>
        /// Separated so range, field of view and occlusion can be
        /// exercised as ordinary value tests.
        /// </summary>
        public bool TryObserve(
            StimulusEmission emission,
            out PerceptionObservation observation)
        {
            observation = default;

            if (IsSelf(emission.Source))
                return false;

            if (!Accepts(emission.Type))
                return false;

            // Only a GuestActor can be unconscious. Any other observer always counts as conscious.
            var guest = GetComponent<DwarfInn.GuestActor>();
            bool conscious = !guest || !guest.IsUnconscious;

            // Sight needs a conscious observer and a subject that is not
            // concealed. Hearing is tried whenever sight fails.
            if (conscious &&
                !PerceptionConcealment.IsConcealed(emission.Source) &&
                !SightConcealmentVolume.ConcealsSightOf(
                    emission.Source, emission.Position) &&
                TrySee(emission, out observation))
            {
                return true;
            }

            // Hearing is tried after any sight failure, including unconsciousness, concealment and
            // a zero severity. So an unconscious or blindfolded observer can still hear.
            return TryHear(emission, out observation);
        }

        /// <summary>
        /// Whether a stimulus is something this sense looks at at all.
        ///
        /// Severity zero has to be refused here and not assumed: zero means
        /// not worth looking at, which is not the same as worth looking at
        /// weakly.
        ///
        /// Pure, so it can be tested without a network identity.
        /// </summary>
        public static bool PassesSightGate(float severity)
        {
            // Only strictly positive severity is seen.
            return severity > 0f;
        }

        /// <summary>
        /// Whether this observer could see a world point, ignoring what sight
        /// would reveal about it.
        ///
        /// Public so that other code asks the identical question instead of
        /// growing its own.
        /// </summary>
        public bool CanSeeSource(GameObject source, Vector3 point)
        {
            if (IsSelf(source) ||
                PerceptionConcealment.IsConcealed(source) ||
                SightConcealmentVolume.ConcealsSightOf(source, point))
            {
                return false;
            }

            Vector3 eyePosition = eye ? eye.position : transform.position;
            Vector3 direction = point - eyePosition;
            float distance = direction.magnitude;

            if (!IsInRange(distance, range))
                return false;

            Vector3 forward = eye ? eye.forward : transform.forward;
            if (!IsInFieldOfView(forward, direction, fieldOfView))
                return false;

            // A source is ignored during the occlusion test, so the source's own colliders never
            // hide it.
            return !IsOccluded(eyePosition, direction, distance, source);
        }

        private bool TrySee(
            StimulusEmission emission,
            out PerceptionObservation observation)
        {
            observation = default;

            // Gated before the range and line checks, not after them. A zero
            // severity stimulus against an unoccluded source in range and in
            // the field of view would otherwise be a perfectly good SEEN.
            if (!PassesSightGate(emission.Severity))
                return false;

            Vector3 eyePosition = eye ? eye.position : transform.position;
            Vector3 direction = emission.Position - eyePosition;
            float distance = direction.magnitude;
            Vector3 forward = eye ? eye.forward : transform.forward;

            if (!IsInRange(distance, range))
                return false;

            if (!IsInFieldOfView(forward, direction, fieldOfView))
                return false;

            if (IsOccluded(
                    eyePosition, direction, distance, emission.Source))
            {
                return false;
            }

            // Sight reports the emitted severity unchanged. Distance does not weaken it.
            observation = new PerceptionObservation(
                emission.Type,
                emission.Source,
                emission.Position,
                distance,
                emission.Severity,
                PerceptionSense.Sight);
            return true;
        }

        /// <summary>
        /// Sound, by the same rule as everything else here: the stimulus
        /// says how loud it is, and each listener decides whether it can
        /// make that out — from where it is, what is between them, and how
        /// well its own hearing works.
        ///
        /// Nothing here knows what the sound means, and the emitter never
        /// learns who heard it.
        /// </summary>
        private bool TryHear(
            StimulusEmission emission,
            out PerceptionObservation observation)
        {
            observation = default;

            // Zero loudness means a purely visual stimulus, so the trace is skipped.
            if (!canHear || emission.Loudness <= 0f)
                return false;

            Vector3 earPosition = ear
                ? ear.position
                : (eye ? eye.position : transform.position);

            Vector3 direction = emission.Position - earPosition;
            float distance = direction.magnitude;

            // Distance alone can settle this, so the cheap questions come
            // first and the trace only ever runs for sounds that have a
            // chance of being heard at all.
            if (distance > maximumHearingRange)
                return false;

            // This first check assumes no occlusion. Occlusion can only lower the loudness
            // further, so a sound that fails here would fail anyway.
            if (!IsAudible(
                    EffectiveLoudness(
                        emission.Loudness, distance, attenuationPerMetre, 0f),
                    hearingThreshold))
            {
                return false;
            }

            float occlusion = SumOcclusion(
                earPosition, direction, distance, emission.Source);

            // Example with the defaults: loudness 16 at 10 m loses 12 and leaves 4. Behind a wall
            // with penalty 2 it leaves 2, which still meets the threshold of 1.
            float effective = EffectiveLoudness(
                emission.Loudness,
                distance,
                attenuationPerMetre,
                occlusion);

            if (effective < hearingThreshold)
                return false;

            // Severity for a heard event is how distinct it came out, so a
            // quiet muffled sound is weaker evidence than a loud one at the
            // same place.
            float clarity = emission.Loudness > 0f
                ? Mathf.Clamp01(effective / emission.Loudness)
                : 0f;

            observation = new PerceptionObservation(
                emission.Type,
                emission.Source,
                emission.Position,
                distance,
                Mathf.Max(clarity, 0.01f),
                PerceptionSense.Hearing,
                effective);
            return true;
        }

        /// <summary>
        /// What survives travelling this far and past this much cover.
        /// Clamped at zero so a sound is never louder than it was made.
        ///
        /// Pure so the attenuation rule is testable without a scene.
        /// </summary>
        public static float EffectiveLoudness(
            float loudness,
            float distance,
            float attenuationPerMetre,
            float occlusionPenalty)
        {
            return Mathf.Max(
                0f,
                loudness
                    - Mathf.Max(0f, distance) * Mathf.Max(0f, attenuationPerMetre)
                    - Mathf.Max(0f, occlusionPenalty));
        }

        /// <summary>Whether what survives is enough to hear at all.</summary>
        public static bool IsAudible(float effectiveLoudness, float threshold)
        {
            // Inclusive: a sound that lands exactly on the threshold is heard.
            return effectiveLoudness >= threshold;
        }

        /// <summary>
        /// Totals the penalty of every occluder between the two points, each
        /// at most once.
        /// </summary>
        private float SumOcclusion(
            Vector3 listener,
            Vector3 direction,
            float distance,
            GameObject source)
        {
            // Sources at the listener's position are never muffled. This also avoids dividing by a
            // zero distance.
            if (distance <= 0.001f)
                return 0f;

            countedOccluders.Clear();
            float total = 0f;
            // The trace starts at the sound and runs back to the listener.
            int count = Trace(
                listener + direction,
                -direction / distance,
                distance,
                occlusionMask,
                ref hearingHits);

            for (int i = 0; i < count; i++)
            {
                Transform hit = hearingHits[i].transform;

                if (!hit || hit == transform || hit.IsChildOf(transform))
                    continue;

                if (source && (hit.gameObject == source ||
                               hit.IsChildOf(source.transform)))
                {
                    continue;
                }

                // An occluder is charged once however many of its colliders the ray crosses. A
                // collider with no AcousticOccluder above it costs nothing, so it does not muffle
                // sound.
                var occluder = hit.GetComponentInParent<AcousticOccluder>();
                if (!occluder || !countedOccluders.Add(occluder))
                    continue;

                total += occluder.Penalty;
            }

            return total;
        }

        /// <summary>
        /// Whether this sensor belongs to the thing that caused the stimulus.
        ///
        /// Prefab hierarchies legitimately keep an eye, a body and the
        /// causing gameplay object below one root, so a source below this
        /// transform counts as self too; otherwise an actor would observe
        /// its own footsteps.
        /// </summary>
        private bool IsSelf(GameObject source)
        {
            // A null or destroyed source is never self.
            return source &&
                (source == gameObject || source.transform.IsChildOf(transform));
        }

        private bool Accepts(PerceptionEventType type)
        {
            // An empty or unset list accepts every type.
            if (acceptedTypes == null || acceptedTypes.Length == 0)
                return true;

            for (int i = 0; i < acceptedTypes.Length; i++)
            {
                if (acceptedTypes[i] == type)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Physics sees colliders, not actors, and an actor can carry
        /// several. Hits belonging to the observer and the source are
        /// ignored; anything else between them genuinely blocks the view.
        /// </summary>
        private bool IsOccluded(
            Vector3 origin,
            Vector3 direction,
            float distance,
            GameObject source)
        {
            if (distance <= 0.001f)
                return false;

            // Traced from both ends, so cover is found whichever end it
            // stands next to.
            for (int side = 0; side < 2; side++)
            {
                Vector3 from = side == 0 ? origin : origin + direction;
                Vector3 toward = (side == 0 ? direction : -direction) / distance;

                int count = Trace(
                    from, toward, distance, visibilityMask, ref hits);

                // Hit order from RaycastNonAlloc is not guaranteed, so every hit is checked before
                // deciding nothing blocks.
                for (int i = 0; i < count; i++)
                {
                    Transform hit = hits[i].transform;

                    if (!hit || hit == transform || hit.IsChildOf(transform))
                        continue;

                    if (source &&
                        (hit.gameObject == source ||
                         hit.IsChildOf(source.transform)))
                    {
                        continue;
                    }

                    return true;
                }
            }

            return false;
        }

        /// <summary>Boundary is inclusive.</summary>
        public static bool IsInRange(float distance, float maximum)
        {
            return distance <= Mathf.Max(0f, maximum);
        }

        /// <summary>
        /// Grows and retries rather than silently truncating. A fixed
        /// buffer could drop the genuine hit behind many same-ray
        /// non-blockers and turn a real occluder into a false "seen".
        /// </summary>
        private static int Trace(
            Vector3 origin,
            Vector3 direction,
            float distance,
            int mask,
            ref RaycastHit[] buffer)
        {
            int count = Physics.RaycastNonAlloc(
                origin,
                direction,
                buffer,
                distance,
                mask,
                QueryTriggerInteraction.Ignore);

            // A full buffer may mean hits were dropped, so the buffer doubles and the cast
            // repeats. The grown array is kept through ref for later calls.
            while (count == buffer.Length)
            {
                Array.Resize(ref buffer, buffer.Length * 2);
                count = Physics.RaycastNonAlloc(
                    origin,
                    direction,
                    buffer,
                    distance,
                    mask,
                    QueryTriggerInteraction.Ignore);
            }

            return count;
        }

        public static bool IsInFieldOfView(
            Vector3 forward,
            Vector3 direction,
            float degrees)
        {
            // A point at the eye counts as in view, since it has no direction.
            if (direction.sqrMagnitude < 0.0001f)
                return true;

            // The limit is half the field of view each way. For example, 120 degrees admits
            // anything within 60 degrees of forward.
            return degrees >= 360f ||
                   Vector3.Angle(forward, direction) <=
                       Mathf.Clamp(degrees, 0f, 360f) * 0.5f;
        }
    }
}
