/*
 * Syncs bell rings across the network with a counter. When an interaction completes, the server
 * increments a synced ushort. Every peer whose copy fires onChanged rings its local ReceptionBell
 * once for each new value it sees.
 */
using PurrNet;
using Interaction;
using UnityEngine;
using UnityEngine.Scripting;

namespace DwarfInn
{
    [Preserve]
    [RequireComponent(typeof(ReceptionBell))]
    public sealed class ReceptionBellInteraction : NetworkInteraction
    {
        /// <summary>
        /// Only changes to this value matter, not its size. After 65535 it wraps to 0, which is
        /// still a change and still rings.
        /// </summary>
        [SerializeField] private SyncVar<ushort> ringSequence = new SyncVar<ushort>();
        private ushort observedSequence;
        public override InteractionMode Mode => InteractionMode.Instant;
        public override string Prompt => "Ring";

        protected override void OnSpawned()
        {
            // The value present at spawn is taken as already seen, so a late joiner does not ring
            // for past presses.
            observedSequence = ringSequence.value;
            ringSequence.onChanged += OnRingSequenceChanged;
        }

        protected override void OnDespawned()
        {
            ringSequence.onChanged -= OnRingSequenceChanged;
            base.OnDespawned();
        }

        protected override void OnInteractionCompleted(InteractionController player)
        {
            // Only the server changes the counter. Other peers ring when the new value reaches
            // them.
            if (isServer) ringSequence.value++;
        }

        private void OnRingSequenceChanged(ushort value)
        {
            // A value equal to the last one handled is ignored, so each press rings at most once
            // per peer.
            if (value == observedSequence) return;
            observedSequence = value;
            var bell = GetComponent<ReceptionBell>();
            if (bell) bell.RingFromInteraction();
        }
    }
}
