using Interaction;
using Physical;
using UnityEngine;
using UnityEngine.Scripting;

namespace DwarfInn
{
    /// <summary>
    /// Hands a real room key to a guest by pointing at them. The server settles it, so a room
    /// already taken, the wrong key for the room, or a failed handoff all refuse without
    /// spending the key.
    /// </summary>
    [Preserve]
    public sealed class GiveKeyInteraction : NetworkInteraction
    {
        [SerializeField] private GuestActor guest;
        [Tooltip(
            "The collider that makes this reachable. Kept off unless a key would actually do " +
            "something, because the actor root already carries the ragdoll drag and a raycast only " +
            "ever resolves one interaction per hierarchy — a handoff box left on permanently would " +
            "mean nobody could ever drag this body.")]
        [SerializeField] private Collider reach;

        public override string Prompt => "Give key";
        public override InteractionChannel Channel => InteractionChannel.Main;
        public override InteractionMode Mode => InteractionMode.Instant;
        public override int RequiredHands => 1;

        private void Awake()
        {
            if (!guest) guest = GetComponentInParent<GuestActor>();
            // With nothing assigned, the collider on this same object is used as the reach.
            if (!reach) reach = GetComponent<Collider>();
        }

        private void Update()
        {
            // Eager and per-frame: reach.enabled doubles as the second line of defence behind the
            // server's own check, so a visibly unreachable guest is not also an openable one.
            if (reach && reach.enabled != IsActionable) reach.enabled = IsActionable;
        }

        public override bool IsActionable =>
            guest && !guest.IsDead && !guest.IsSleepDialogueHidden && guest.Stage == GuestStage.Following;

        protected override bool CanInteractWith(InteractionController player, out string reason)
        {
            // The checks run in the same order as the server's, so the reason shown matches the
            // first thing the server would refuse.
            if (!base.CanInteractWith(player, out reason)) return false;
            if (!guest || guest.Stage != GuestStage.Following)
            {
                reason = "Not waiting for a room.";
                return false;
            }
            InnRoom room = InnRoom.FindByKeyItem(player ? player.HeldItem : null);
            if (!room)
            {
                reason = "You need a room key in hand.";
                return false;
            }
            if (!room.IsAvailable)
            {
                reason = $"{room.DisplayName} room is already taken.";
                return false;
            }
            // A definition with no wanted room accepts any room type.
            if (guest.Definition && guest.Definition.WantedRoom && guest.Definition.WantedRoom != room.Type)
            {
                reason = "This is not the requested room type.";
                return false;
            }
            return true;
        }

        protected override void OnInteractionCompleted(InteractionController player)
        {
            // The key passed on is whatever the player holds when the interaction completes, not
            // when it began.
            ServerGiveKey(guest, player ? player.HeldItem : null, player);
        }

        /// <summary>
        /// Re-checks everything and takes the room, or refuses without touching either party. This
        /// stays independent of the reach collider.
        /// </summary>
        public static bool ServerGiveKey(
            GuestActor guest, PhysicalItem key, InteractionController giver)
        {
            // Everything is checked again on the server because the client's checks may be out of
            // date by the time this runs; unpaid shop stock can never be handed over as a key.
            if (!guest || !guest.isServer || guest.IsDead || guest.IsSleepDialogueHidden
                || guest.Stage != GuestStage.Following || !key || key.IsUnpaidShopStock) return false;
            InnRoom room = InnRoom.FindByKeyItem(key);
            if (!room || !room.IsAvailable) return false;
            if (guest.Definition && guest.Definition.WantedRoom
                && guest.Definition.WantedRoom != room.Type) return false;

            // The key is received before the room is taken, so a failed take has a handoff to
            // undo; a failed receive leaves both untouched.
            if (!guest.ServerReceiveRoomKey(key)) return false;
            if (!guest.ServerTakeRoom(room))
            {
                // Taking the room failed after the key was received; undo the handoff.
                guest.ServerCancelRoomKeyHandoff(giver);
                return false;
            }
            // The guest's offer closes only after both steps succeeded.
            guest.Offer?.ServerClose();
            HudMessageLog.Post($"{room.DisplayName} room to {(guest.Definition ? guest.Definition.DisplayName : "guest")}");
            return true;
        }
    }
}
