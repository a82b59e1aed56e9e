/*
 * Offers the secondary-channel add action for the Cauldron on the same object, and only while the
 * player holds a body part. Cauldron's boil action gives up that same slot whenever a body part is
 * held, so at most one of the two is offered at a time. On completion the server calls
 * Cauldron.ServerAdd.
 */
using Interaction;
using Physical;
using PurrNet;
using UnityEngine;
using UnityEngine.Scripting;

namespace DwarfInn
{
    /// <summary>
    /// Adds the held body part to its cauldron. Authority is entirely in <see cref="Cauldron"/>'s
    /// handler; this facade exists so selection and validation stay generic.
    /// </summary>
    [RequireComponent(typeof(Cauldron))][Preserve]
    public sealed class CauldronAddInteraction : NetworkInteraction
    {
        [SerializeField] private Cauldron cauldron;

        public override string Prompt => "Add to cauldron";
        public override InteractionChannel Channel => InteractionChannel.Secondary;
        public override InteractionMode Mode => InteractionMode.Instant;

        private void Awake()
        {
            // Falls back to the sibling component that RequireComponent guarantees.
            if (!cauldron) cauldron = GetComponent<Cauldron>();
        }

        protected override bool CanInteractWith(InteractionController player, out string reason)
        {
            if (!base.CanInteractWith(player, out reason)) return false;
            // With no body part in hand this refuses with an empty reason, leaving the slot to the
            // boil action.
            if (!cauldron || !player || !Cauldron.IsBodyPart(player.HeldItem)) { reason = string.Empty; return false; }
            if (!cauldron.IsBoiling) return true;
            reason = Cauldron.BoilingText(cauldron.SecondsLeft);
            return false;
        }

        protected override void OnInteractionCompleted(InteractionController player)
        {
            // Only the server acts. ServerAdd itself re-checks the held item and the boiling
            // state.
            if (isServer && cauldron) cauldron.ServerAdd(player);
        }
    }
}
