using UnityEngine;
using UnityEngine.Scripting;
using PurrNet;

namespace Perception
{
    /// <summary>
    /// Makes perception observable before any real Alert exists.
    ///
    /// Perception deliberately emits inputs and sensors deliver observations
    /// without any consumer, so a perfectly working system is, from the
    /// outside, indistinguishable from a broken one. This pulse is the
    /// thinnest possible consumer: it reacts to an observation and to
    /// nothing else.
    ///
    /// It is debug infrastructure and is to be deleted rather than built
    /// on.
    /// </summary>
    [Preserve]
    public sealed class PerceptionDebugReaction : NetworkBehaviour
    {
        [SerializeField] private PerceptionSensor sensor;

        // Optional: the transform that pulses when something is noticed.
        // When left empty nothing is scaled.
        [SerializeField] private Transform visual;

        /// <summary>
        /// Only the counter replicates, not the pulse itself. A ushort wraps from 65535 to 0, and
        /// the inequality check in Update still sees that as a change.
        /// </summary>
        [SerializeField] private SyncVar<ushort> pulseSequence = new SyncVar<ushort>((ushort)0);

        /// <summary>Last pulse applied locally, to detect change.</summary>
        private ushort seenSequence;
        private Vector3 restScale;
        private float pulse;

        private void Awake()
        {
            // The scale is captured once in Awake, so the pulse always returns to the authored
            // scale and does not drift.
            restScale = visual ? visual.localScale : Vector3.one;
        }

        protected override void OnSpawned()
        {
            // Observations happen only on the server, so only the server subscribes. Clients learn
            // of them through pulseSequence.
            if (isServer && sensor)
                sensor.Observed += OnObserved;
        }

        protected override void OnDespawned()
        {
            // Removing a handler that was never added has no effect, so this runs the same on
            // clients.
            if (sensor)
                sensor.Observed -= OnObserved;
        }

        private void OnObserved(PerceptionObservation observation)
        {
            // Bumping a counter keeps the pulse visible: the SyncVar
            // replicates it to every client.
            pulseSequence.value++;
        }

        private void Update()
        {
            // Replication arrives over the network rather than as a Unity
            // event, so the receiving end watches for the sequence to
            // move. Works the same for the sender's own copy.
            if (seenSequence != pulseSequence.value)
            {
                // The sequence is tracked even when there is no visual, so an old change is not
                // replayed if a visual appears later.
                seenSequence = pulseSequence.value;
                pulse = 1f;
            }

            if (!visual)
                return;

            // At 2.5 per second a pulse lasts 0.4 s. The sine is zero at both ends and peaks at
            // pulse 0.5, giving 12% over rest scale, so the motion starts and ends at rest.
            pulse = Mathf.MoveTowards(pulse, 0f, Time.deltaTime * 2.5f);
            visual.localScale = restScale * (1f + Mathf.Sin(pulse * Mathf.PI) * 0.12f);
        }
    }
}
