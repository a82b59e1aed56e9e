using Interaction;
using Physical;
using Player;
using UnityEngine;

namespace DwarfInn
{
    // A button by the secret wall.
    //
    // The one on the inn side deposits and enters the shop; the one on the
    // shop side buys the order and returns to the inn (see ShopTrip).
    public sealed class ShopDoorButton : NetworkInteraction
    {
        [SerializeField] private ShopTrip trip;
        [Tooltip("On the shop face: buys the order and returns to the inn. On the inn face: deposits and enters.")]
        [SerializeField] private bool shopSide;
        [Tooltip("Set for a bottle mounted on the revolving shelf, so its role follows the side it lands on.")]
        [SerializeField] private RotatingShopWall mountedWall;

        /// <summary>
        /// XOR: a flipped wall swaps the role, so an inn-side bottle turned to the shop face buys
        /// and returns.
        /// </summary>
        public bool ShopSide => shopSide ^ (mountedWall && mountedWall.IsFlipped);

        public override string Prompt
        {
            get
            {
                // Shows the refusal reason in place of the action text.
                if (!CanUseTrip(out string reason))
                    return reason;

                return ShopSide ? "Buy and return to inn" : "Deposit and enter shop";
            }
        }

        public override InteractionMode Mode => InteractionMode.Instant;
        public override InteractionChannel Channel => InteractionChannel.Main;
        // The prompt holds its place when the button cannot be used yet,
        // instead of vanishing from the screen.
        public override bool IsActionable => CanUseTrip(out _);

        private void Awake()
        {
            if (!trip)
                trip = FindFirstObjectByType<ShopTrip>();
        }

        // Whether the trip can be used from this side, with the reason if not.
        private bool CanUseTrip(out string reason)
        {
            // Checked first so the turning message wins over trip reasons while the wall moves.
            if (mountedWall && mountedWall.IsMoving)
            {
                reason = "The wall is turning.";
                return false;
            }
            if (!trip)
            {
                reason = "The secret wall is disconnected.";
                return false;
            }
            return ShopSide ? trip.CanLeave(out reason) : trip.CanEnter(out reason);
        }

        // 'Blocked.' is the shared door vocabulary and means the wall between
        // you and the button; here the thing between you and it is a whole
        // bottle standing in the middle of the shop.
        public static string ExplainObstruction(string reason)
            => reason == "Blocked."
                ? "Something is between you and the bottle. Approach it from the clear side."
                : reason;

        public override bool CanInteractAt(InteractionController player, Vector3 position, out string reason)
        {
            // The trip check is done before the base range and occlusion checks, so its reason is
            // what the player sees.
            if (!CanUseTrip(out reason))
                return false;
            bool ok = base.CanInteractAt(player, position, out reason);
            // Only the exact "Blocked." string is rewritten; every other reason passes through.
            reason = ExplainObstruction(reason);
            return ok;
        }

        protected override bool CanInteractWith(InteractionController player, out string reason)
            => CanUseTrip(out reason);

        // Players standing in front of the button do not block it.
        protected override bool IgnoreInteractionOccluder(Transform occluder)
            => occluder && occluder.GetComponentInParent<NetworkPlayer>(true) || base.IgnoreInteractionOccluder(occluder);

        // Any player may use it, not only the one who triggered the trip.
        protected override void OnInteractionCompleted(InteractionController player)
        {
            // Only the server starts the trip; clients just raise the interaction.
            if (!isServer || !trip)
                return;

            if (ShopSide)
                trip.ServerLeave();
            else
                trip.ServerEnter();
        }
    }
}
