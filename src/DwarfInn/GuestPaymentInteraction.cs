using PurrNet;
using UnityEngine;
using UnityEngine.Scripting;

namespace DwarfInn
{
    /// <summary>
    /// What inspecting a guest at the reception counter does: one press either collects the
    /// payment or hands over the room key.
    ///
    /// This is a SECOND interaction on the guest's own object, alongside its existing
    /// <see cref="Interaction.NetworkInteraction"/> companion. It adds no input path of its own,
    /// so payment flows through the ordinary interaction path on the server.
    ///
    /// This class deliberately has NO SaveId field: it is wired only from the guest prefabs.
    /// </summary>
    [Preserve]
    public sealed class GuestPaymentInteraction : Interaction.NetworkInteraction
    {
        // The guest this object belongs to. Wired on the prefab; Awake falls back to the parent.
        [SerializeField] private GuestActor guest;

        // The collider the interactor's forward ray hits. Enabled only while the interaction is
        // actionable, so walking past a guest does not surface a prompt that is not ready yet.
        [SerializeField] private Collider reach;

        /// <summary>
        /// The prompt only follows HasPaid; IsActionable decides whether it is shown at all.
        /// </summary>
        public override string Prompt =>
            guest != null && guest.HasPaid ? "Take room key" : "Collect payment";

        public override Interaction.InteractionChannel Channel => Interaction.InteractionChannel.Secondary;

        // The whole deal is instant: one press of E either takes the coins or hands over the key.
        public override Interaction.InteractionMode Mode => Interaction.InteractionMode.Instant;

        // Actionable exactly while this guest is waiting at the counter for payment or its key.
        public override bool IsActionable =>
            guest != null && !guest.IsDead && !guest.IsSleepDialogueHidden
            && guest.Stage == GuestStage.AwaitingPayment
            // Before the coins are all in, anyone can take them. Once paid, the press only
            // hands over the key, so the same press can never collect a second payment.
            && (!guest.HasPaid || guest.HasRoomKey);

        private void Awake()
        {
            if (guest == null) guest = GetComponentInParent<GuestActor>();
            if (reach == null) reach = GetComponent<Collider>();
        }

        /// <summary>
        /// Runs on every peer, so the collider follows the replicated guest state locally; nothing
        /// here is sent over the network.
        /// </summary>
        private void Update()
        {
            // Flip only on change so the interactor's per-frame raycast is not woken every frame.
            if (reach != null && reach.enabled != IsActionable)
            {
                reach.enabled = IsActionable;
            }
        }

        /// <summary>
        /// Returns false with a reason when another player's hands are full or no payment or key is
        /// waiting; the base check runs first and its reason is kept when it fails.
        /// </summary>
        protected override bool CanInteractWith(Interaction.InteractionController player, out string reason)
        {
            if (!base.CanInteractWith(player, out reason)) return false;

            // Checked here so the key is never handed to a player whose hands are full.
            if (IsActionable && guest != null && guest.HasRoomKey
                && player != null && !player.HandsFree)
            {
                // Without this line the prompt would merely vanish and the player would stare
                // at a counter asking them to take a key.
                reason = "Empty your hands to receive the room key.";
                return false;
            }

            // IsActionable is read again because the guest's state can change between the prompt
            // showing and the press.
            if (IsActionable) return true;

            reason = "No payment is waiting.";
            return false;
        }

        protected override void OnInteractionCompleted(Interaction.InteractionController player)
        {
            // Clients also reach this on completion but do nothing, so the guest's payment state
            // changes only on the server.
            if (!base.isServer || guest == null) return;

            // Server only. Which half of the deal this is gets decided there, from the
            // guest's own state at the moment it is called.
            guest.ServerCollectPayment(player);
        }
    }
}
