/*
 * Runs a server-side dock shop and the seated controls of a ship. Restock spawns display items
 * from stock in a grid. Every 0.2 seconds, Update gathers the basket (unpaid, unheld items inside
 * stagingZone) and writes its cost, count and summary into synced values. Departure follows a
 * fixed order: Prepare validates and locks the basket, Commit re-validates it, charges the wallet
 * and moves the items onto deck slots, and FinishDeparture clears the shop; Rollback undoes
 * Prepare or Commit using the shared prepared list and committed flag. LorrenixStation turns a
 * seated player's movement input into helm steering, sail level or anchor state through a server
 * RPC.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PurrNet;
using PurrNet.Packing;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Lorrenix
{
    [UnityEngine.Scripting.Preserve]
    public sealed class LorrenixShop : NetworkBehaviour
    {
        /// <summary>
        /// World-space box an item must sit in to count toward the basket; centre (6, .8, 5) with
        /// size (4, 4, 5) spans x 4 to 8, y -1.2 to 2.8 and z 2.5 to 7.5.
        /// </summary>
        public Bounds stagingZone = new Bounds(new Vector3(6f, .8f, 5f), new Vector3(4f, 4f, 5f));
        public LorrenixItemDefinition[] stock;
        /// <summary>
        /// Synced so clients can show basket totals; only RefreshBasket and FinishDeparture write
        /// them.
        /// </summary>
        public SyncVar<int> basketCost = new(); public SyncVar<int> basketCount = new();
        public SyncVar<string> basketSummary = new("");
        private readonly List<LorrenixItem> displays = new();
        /// <summary>
        /// A non-null prepared means a checkout is in progress, and committed turns true once the
        /// wallet has been debited; nextBasket is the earliest Time.time for the next basket
        /// refresh.
        /// </summary>
        private List<Purchase> prepared; private bool committed; private float nextBasket;
        /// <summary>
        /// Negative costs are rejected; with wallet 10, a cost of 10 is affordable, while 11 or -1
        /// is not.
        /// </summary>
        public static bool Affordable(int wallet, int cost) => cost >= 0 && wallet >= cost;
        /// <summary>
        /// One staged item: local is its deck slot in ship space, original and originalRotation are
        /// its pose at packing time, and price and wasLocked are captured so Commit and Rollback
        /// can compare or restore them.
        /// </summary>
        public sealed class Purchase : global::PurrNet.Packing.IPurrEquatable<Purchase>
        {
            public LorrenixItem item; public Vector3 local, original; public Quaternion rotation, originalRotation; public int price; public bool wasLocked;
            public bool PurrEquals(Purchase other) =>
                PurrEquality<LorrenixItem>.Equals(other.item, item) && other.local == local && other.original == original
                && PurrEquality<Quaternion>.Equals(other.rotation, rotation) && PurrEquality<Quaternion>.Equals(other.originalRotation, originalRotation)
                && other.price == price && other.wasLocked == wasLocked;
        }
        public void Restock(LorrenixSessionState state)
        {
            if (!isServer) return;
            // Only displays that were never purchased are destroyed, so bought items already on
            // the ship survive a restock.
            foreach (var old in displays) if (old && !old.purchased.value) old.DestroyItem();
            displays.Clear();
            if (stock == null) throw new InvalidOperationException("Lorrenix shop stock is missing.");
            int slot = 0;
            foreach (var definition in stock)
            {
                if (!definition || !definition.prefab) throw new InvalidOperationException("Shop item definition/prefab is missing.");
                // Items whose unlockPeriod is above the run's period are skipped; when there is no
                // Run, every definition is stocked.
                if (state.Run && state.Run.period.value < definition.unlockPeriod) continue;
                // Cannons get four copies and everything else one.
                int copies = definition.kind == LorrenixItemKind.Cannon ? 4
                    : 1;
                for (int i = 0; i < copies; i++)
                {
                    // Slot counts across all copies, five per row 1.2 apart, so slot 7 lands at x
                    // = 12 + 2 × 1.2 = 14.4 and z = 7 + 1 × 1.2 = 8.2.
                    Vector3 position = new(12f + (slot % 5) * 1.2f, 1.1f, 7f + (slot / 5) * 1.2f); slot++;
                    var spawned = UnityEngine.Object.Instantiate(definition.prefab, position, Quaternion.identity);
                    SceneManager.MoveGameObjectToScene(spawned, state.gameObject.scene);
                    networkManager.Spawn(spawned);
                    var item = spawned.GetComponent<LorrenixItem>();
                    item.Physical.ServerReturnToShopDisplay(position, Quaternion.identity);
                    item.Physical.ServerSetShopLocked(false);
                    displays.Add(item);
                }
            }
            // Any prepared checkout is dropped and the basket values are recomputed for the new
            // stock.
            prepared = null; committed = false; RefreshBasket(state);
        }
        /// <summary>
        /// Every live unpaid item in this shop's scene, wherever it lies, not only those in the
        /// staging zone.
        /// </summary>
        private IEnumerable<LorrenixItem> UnpaidStock => LorrenixItem.Live.Where(i => i && i.gameObject.scene == gameObject.scene && i.Unpaid);
        /// <summary>
        /// The ordinal itemId sort gives Pack a stable item order, which Commit relies on when it
        /// copies slots from the re-packed list by index.
        /// </summary>
        private List<LorrenixItem> Basket() => UnpaidStock.Where(i => i.Physical && i.Physical.HolderCount == 0 && stagingZone.Contains(i.transform.position)).OrderBy(i => i.itemId.value, StringComparer.Ordinal).ToList();
        private void Update()
        {
            var state = LorrenixSessionState.Current;
            // Throttled to one refresh per 0.2 seconds and skipped while the session is
            // transitioning.
            if (isServer && state && !state.IsTransitioning && Time.time >= nextBasket) { nextBasket = Time.time + .2f; RefreshBasket(state); }
        }
        private void RefreshBasket(LorrenixSessionState state)
        {
            var basket = Basket();
            basketCost.value = basket.Sum(i => i.definition.price);
            basketCount.value = basket.Count;
            // With two items priced 3 and 5 and a wallet of 6, the second line reads "Total 8
            // coins · Short by 2".
            basketSummary.value = basket.Count == 0 ? "Dock basket empty"
                : string.Join(" · ", basket.Select(i => $"{i.definition.displayName} {i.definition.price}"))
                  + $"\nTotal {basketCost.value} coins · {(Affordable(state.wallet.value, basketCost.value) ? "Paid at departure" : "Short by " + (basketCost.value - state.wallet.value))}";
        }
        public bool CanCheckout(LorrenixSessionState state, out string reason)
        {
            // The checks run in order (affordability, then loose unpaid stock, then deck space),
            // and reason reports the first one that fails.
            var basket = Basket(); reason = "";
            if (!Affordable(state.wallet.value, basket.Sum(i => i.definition.price))) { reason = "Remove dock stock: the crew cannot afford the basket."; return false; }
            // This scans all unpaid stock, so a held item or one carried aboard blocks departure
            // even if it is outside the basket.
            if (UnpaidStock.Any(i => i.Physical && (i.Physical.HolderCount > 0 || state.ship.Contains(i.transform.position)))) { reason = "Release unpaid stock in the dock buy zone before departing."; return false; }
            if (!Pack(state, basket, out _)) { reason = "Not enough clear deck space for the staged purchases."; return false; }
            return true;
        }
        /// <summary>
        /// Greedy first-fit in basket order over 2 layers × 8 rows × 4 columns, so 64 candidate
        /// slots in ship-local space. If any item lacks a BoxCollider or finds no slot, the whole
        /// basket fails.
        /// </summary>
        private bool Pack(LorrenixSessionState state, List<LorrenixItem> basket, out List<Purchase> packing)
        {
            packing = new List<Purchase>(); var occupied = new List<Bounds>();
            foreach (var item in basket)
            {
                var box = item.GetComponent<BoxCollider>(); if (!box) return false;
                // Half extents of the collider box after world scale; a box of size 1 at scale 0.5
                // gives .25 on each axis.
                var size = Vector3.Scale(box.size, item.transform.lossyScale) * .5f;
                bool placed = false;
                for (int layer = 0; layer < 2 && !placed; layer++) for (int row = 0; row < 8 && !placed; row++) for (int x = 0; x < 4 && !placed; x++)
                    {
                        // Columns span x -1.5 to 1.5 and rows z -3.5 to 3.5. The item's bottom
                        // rests at .88 plus .7 per layer, so a half height of .25 on layer 1 gives
                        // y = .88 + .25 + .7 = 1.83.
                        var local = new Vector3(-1.5f + x, .88f + size.y + layer * .7f, -3.5f + row);
                        // Padded by .03 on every side so neighbouring slots keep a small gap.
                        var bounds = new Bounds(local, size * 2f + Vector3.one * .06f);
                        // A slot is rejected if it overlaps a slot already chosen in this pass or
                        // if either corner falls outside the ship's loadingBounds, compared in the
                        // same local coordinates.
                        if (occupied.Any(b => b.Intersects(bounds)) || !state.ship.loadingBounds.Contains(bounds.min) || !state.ship.loadingBounds.Contains(bounds.max)) continue;
                        var world = state.ship.transform.TransformPoint(local);
                        // Physics query against every layer, at the ship's rotation, ignoring
                        // triggers and the item's own colliders, so existing deck cargo blocks a
                        // slot.
                        if (Physics.OverlapBox(world, size + Vector3.one * .03f, state.ship.transform.rotation, ~0, QueryTriggerInteraction.Ignore).Any(c => c && !c.transform.IsChildOf(item.transform))) continue;
                        // The current pose is recorded here; Commit uses it to detect movement and
                        // Rollback uses it to put the item back.
                        occupied.Add(bounds); packing.Add(new Purchase { item = item, local = local, rotation = Quaternion.identity, original = item.transform.position, originalRotation = item.transform.rotation, price = item.definition.price, wasLocked = item.Physical.IsShopLocked });
                        placed = true;
                    }
                if (!placed) return false;
            }
            return true;
        }
        public bool Prepare(LorrenixSessionState state, out string reason)
        {
            // A second Prepare is refused while prepared is set, so only one checkout can be
            // staged.
            if (!isServer || prepared != null) { reason = "Checkout already in progress."; return false; }
            // Pack also runs inside CanCheckout, but only this second result is kept.
            if (!CanCheckout(state, out reason) || !Pack(state, Basket(), out var packing)) return false;
            prepared = packing; committed = false;
            // Locking marks the staged items for the shop while departure is pending.
            foreach (var purchase in prepared) purchase.item.Physical.ServerSetShopLocked(true);
            return true;
        }
        public void Commit(LorrenixSessionState state)
        {
            // Must follow a successful Prepare and may run only once per checkout.
            if (!isServer || prepared == null || committed) throw new InvalidOperationException("No checkout prepared.");
            var total = prepared.Sum(p => p.price); var current = Basket();
            // Rejects the checkout if any staged item is gone, paid, out of the basket, held,
            // moved more than 2 cm or repriced, if the basket size changed, or if re-packing
            // fails. Throwing leaves prepared set, so Rollback can still unlock the items.
            if (!Affordable(state.wallet.value, total) || current.Count != prepared.Count || prepared.Any(p =>
                    !p.item || !p.item.Unpaid || !current.Contains(p.item) || p.item.Physical.HolderCount > 0 || Vector3.Distance(p.item.transform.position, p.original) > .02f || p.item.definition.price != p.price)
                || !Pack(state, current, out var verified))
                throw new InvalidOperationException("Checkout basket or deck placement changed during departure.");
            // Slots come from the fresh packing; index i matches because both lists follow the
            // same sorted basket.
            for (int i = 0; i < prepared.Count; i++) prepared[i].local = verified[i].local;
            // The wallet is debited once, and committed tells Rollback to refund it.
            state.wallet.value -= total; committed = true;
            foreach (var purchase in prepared)
            {
                purchase.item.purchased.value = true;
                purchase.item.Physical.ServerMarkShopPurchased();
                // The ship-local slot and rotation are converted to world space at the ship's
                // current pose.
                purchase.item.Physical.ServerTeleport(state.ship.transform.TransformPoint(purchase.local), state.ship.transform.rotation * purchase.rotation);
                // Made kinematic so the bought item stays in its deck slot.
                var rb = purchase.item.GetComponent<Rigidbody>(); if (rb) rb.isKinematic = true;
            }
        }
        public void FinishDeparture()
        {
            if (!isServer) return;
            // Staged items are marked purchased again before unpurchased displays are destroyed
            // and all checkout and basket state is reset.
            if ( prepared != null) foreach (var purchase in prepared) if (purchase.item) purchase.item.Physical.ServerMarkShopPurchased();
            foreach (var old in displays) if (old && !old.purchased.value) old.DestroyItem();
            displays.Clear(); prepared = null; committed = false; basketCost.value = basketCount.value = 0; basketSummary.value = "";
        }
        public void Rollback(LorrenixSessionState state)
        {
            if (!isServer || prepared == null) return;
            // The refund happens only if Commit debited the wallet.
            if (committed) state.wallet.value += prepared.Sum(p => p.price);
            foreach (var purchase in prepared) if (purchase.item)
                {
                    // Each surviving item becomes unpaid again, returns to its pre-checkout pose
                    // and regains the lock flag it had before Prepare.
                    purchase.item.purchased.value = false; purchase.item.Physical.ServerRestoreUnpaidShopState(); purchase.item.Physical.ServerTeleport(purchase.original, purchase.originalRotation);
                    purchase.item.Physical.ServerSetShopLocked(purchase.wasLocked);
                }
            prepared = null; committed = false; RefreshBasket(state);
        }
    }

    [UnityEngine.Scripting.Preserve]
    public sealed class LorrenixStation : LorrenixMountedStation, Player.IStationPrimaryInput
    {
        /// <summary>
        /// nextInputAt rate-limits input RPCs; controlsSuspended makes the zero-steering RPC go out
        /// once when input becomes unavailable.
        /// </summary>
        public ShipControl control; public LorrenixShip ship; private float nextInputAt; private bool controlsSuspended;
        public override string LeaveNoun => control.ToString().ToLowerInvariant();
        public override string Prompt => IsOccupied ? "In use" : control == ShipControl.Anchor ? $"Operate anchor · {(ship && ship.anchor.value ? "lowered · W to raise" : "raised · S to lower")}" : $"Operate {LeaveNoun}";
        public override bool IsActionable => !IsOccupied; public override int RequiredHands => 2;
        protected override void OnInteractionCompleted(Interaction.InteractionController player)
        {
            // A seat is taken only on the server, only when free, only by a player with an owner
            // id and not during a transition.
            if (!isServer || IsOccupied || !player.OwnerId.HasValue || LorrenixSessionState.Current.IsTransitioning) return;
            occupant.value = player.OwnerId; player.ServerSetStation(this);
        }
        internal override void ServerExit(Interaction.InteractionController player)
        {
            // Only the current occupant can leave; leaving the helm centres the steering.
            if (isServer && player && occupant.value == player.OwnerId) { occupant.value = null; player.ServerSetStation(null); if (control == ShipControl.Helm) ship.Steering = 0f; }
        }
        private void Update()
        {
            if (!isSpawned || !ship) return;
            Interaction.InteractionController controller = null;
            // Finds the occupant's controller among live players; if several match, the last one
            // wins.
            foreach (var player in Player.NetworkPlayer.LivePlayers) if (player && player.owner == occupant.value) controller = player.GetComponent<Interaction.InteractionController>();
            // The server frees the seat when the occupant is missing, dead, ragdolled or
            // incapacitated; without a controller it clears the occupant and steering directly.
            if (isServer && IsOccupied && (!controller || controller.GetComponent<Player.NetworkPlayer>().IsDead || controller.GetComponent<Physical.NetworkRagdoll>().IsRagdolled || controller.GetComponent<LorrenixSwimmer>().Incapacitated))
            { if (controller) ServerExit(controller); else { occupant.value = null; ship.Steering = 0f; } }
            // The rest runs only on the occupant's own client.
            if (!controller || !controller.IsLocallyControlled) return;
            var motor = controller.GetComponent<Player.PlayerMotor>();
            // While input is unavailable, the helm sends a single zero-steering RPC and then stays
            // silent until input returns.
            if (!motor || !motor.InputActive || Debugging.PauseMenuView.IsOpen || Settings.OptionsView.Active) { if (!controlsSuspended && control == ShipControl.Helm) InputServerRpc(0f); controlsSuspended = true; return; }
            controlsSuspended = false;
            bool anchorPress = control == ShipControl.Anchor && motor.GetAction("MainInteract").WasPressedThisFrame();
            // Limits input to one RPC per 0.05 seconds, about 20 per second; an anchor press skips
            // the limit so it is never lost.
            if (!anchorPress && Time.unscaledTime < nextInputAt) return; nextInputAt = Time.unscaledTime + .05f;
            // The helm reads horizontal movement, while the sail and anchor read vertical
            // movement.
            float axis = 0f; var move = motor.GetAction("Move").ReadValue<Vector2>(); axis = control == ShipControl.Helm ? move.x : move.y;
            // A press toggles the anchor: lowered sends +1 to raise it, and raised sends -1 to
            // lower it.
            if (anchorPress) axis = ship.anchor.value ? 1 : -1;
            InputServerRpc(Mathf.Clamp(axis, -1f, 1f));
        }
        [ServerRpc(requireOwnership: false)] private void InputServerRpc(float axis, RPCInfo info = default)
        {
            // Ignores non-finite values, senders other than the occupant, and input during
            // transitions.
            if (!float.IsFinite(axis) || info.sender != occupant.value || LorrenixSessionState.Current.IsTransitioning) return;
            if (control == ShipControl.Helm) ship.Steering = Mathf.Clamp(axis, -1f, 1f);
            // Each accepted RPC moves the sail by up to .04; at 20 RPCs per second a full axis
            // goes from 0 to 1 in about 1.25 seconds.
            if (control == ShipControl.Sail) ship.sail.value = Mathf.Clamp01(ship.sail.value + axis * .04f);
            // Values within .5 of zero are ignored; a negative axis lowers the anchor and a
            // positive one raises it.
            if (control == ShipControl.Anchor && Mathf.Abs(axis) > .5f) ship.anchor.value = axis < 0;
        }
        protected override void OnDespawned()
        {
            // Releases the occupant so the player is not left attached to a despawned station.
            if (isServer) foreach (var p in Player.NetworkPlayer.LivePlayers) if (p && p.owner == occupant.value) ServerExit(p.GetComponent<Interaction.InteractionController>());
            base.OnDespawned();
        }
    }
}
