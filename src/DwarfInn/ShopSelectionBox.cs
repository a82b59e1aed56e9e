using System;
using System.Collections.Generic;
using Gameplay;
using Interaction;
using Physical;
using Player;
using PurrNet;
using TMPro;
using UnityEngine;
using UnityEngine.Scripting;
using UnityEngine.Serialization;

namespace DwarfInn
{
    /// <summary>
    /// A declared area on the shop side of the wall whose contents are the
    /// order. <see cref="ServerOpenShop"/> opens every <see cref="ShopMerchandise"/>
    /// of the day's stock, and <see cref="ServerPurchase"/> pays for what lies
    /// inside the area and delivers it into the inn.
    /// </summary>
    [PreserveAttribute]
    public sealed class ShopSelectionBox : NetworkBehaviour
    {
        [Tooltip("The floor beside the wall, on the shop side, that holds the order.")]
        [SerializeField] private ShopDepartureArea area;
        [SerializeField] private InnLedger ledger;
        [SerializeField] private ShopTrip trip;
        [SerializeField] private ShopMerchandise[] merchandise;
        [Tooltip("Where bought goods are delivered in the inn — the reception counter.")]
        [SerializeField] private Transform purchaseDropPoint;
        [SerializeField, Min(0f)] private float dropSpacing = 0.6f;
        [Tooltip("World text on the shop wall showing the order's cost against what the inn has.")]
        [SerializeField] private TMP_Text costLabel;
        private RunController run;

        [SerializeField] private SyncVar<int> orderCoins = new(0);
        [FormerlySerializedAs("orderBones")]
        [SerializeField] private SyncVar<int> orderBodyParts = new(0);

        /// <summary>The unpurchased merchandise lying free in the area.</summary>
        private readonly List<ShopMerchandise> selected = new();

        /// <summary>
        /// The -1 sentinels never match a real count, so the first Update always writes the label.
        /// </summary>
        private int shownCoins = -1, shownBodyParts = -1, shownHaveCoins = -1, shownHaveBodyParts = -1;
        /// <summary>
        /// -1 is never a real day index, so the first RestockForDay after spawn always restocks.
        /// </summary>
        private int stockedDay = -1;

        public ShopDepartureArea Area => area;
        public IReadOnlyList<ShopMerchandise> Merchandise => merchandise;

        private void Awake()
        {
            if (ledger == null) ledger = FindFirstObjectByType<InnLedger>();
            if (trip == null) trip = FindFirstObjectByType<ShopTrip>();
        }

        protected override void OnSpawned()
        {
            // Read here, not in Awake, because the trip's Run is filled in by the trip's own
            // Awake.
            run = trip ? trip.Run : FindFirstObjectByType<RunController>();
            if (run != null) run.DayChanged += RestockForDay;
            // Restock after lower world setup has placed the declared stock.
            if (isServer) StartCoroutine(InitializeStock());
        }

        protected override void OnDespawned()
        {
            if (run != null) run.DayChanged -= RestockForDay;
            base.OnDespawned();
        }

        /// <summary>
        /// A new day's purchase is a different stock of the same things, so it
        /// re-arms, once per day.
        /// </summary>
        private void RestockForDay()
        {
            if (!isServer || merchandise == null) return;
            // Without a run every call counts as day 0, so only the first call restocks.
            int day = run != null ? run.DayIndex : 0;
            if (stockedDay == day) return; // one restock per day, whichever signal fires first
            stockedDay = day;
            foreach (ShopMerchandise merchant in merchandise)
            {
                if (merchant != null) merchant.ServerRestock();
            }
        }

        private System.Collections.IEnumerator InitializeStock()
        {
            // Waiting one frame lets other objects finish placing the stock before it is restocked
            // and opened or closed.
            yield return null;
            RestockForDay();
            // A server joining mid-trip must show the shelves in the state the trip is already in.
            if (trip != null && trip.IsAtShop) ServerOpenShop();
            else ServerCloseShop();
        }

        private void Update()
        {
            // Only the server computes the order; clients read the two synced values back through
            // OrderCost.
            if (isServer)
            {
                RefreshSelection(out int coins, out int parts);
                orderCoins.value = coins;
                orderBodyParts.value = parts;
            }
            if (costLabel == null) return;

            // These locals shadow the cached fields; the fields are reached through this.
            OrderCost(out int shownCoins, out int shownParts);
            int haveCoins = ledger != null ? ledger.TotalCoins : 0;
            int haveParts = ledger != null ? ledger.DepositedBodyParts : 0;
            // The label is rebuilt only when one of the four numbers changes, so an idle wall does
            // not allocate a string every frame.
            if (shownCoins == this.shownCoins && shownParts == this.shownBodyParts
                && haveCoins == this.shownHaveCoins && haveParts == this.shownHaveBodyParts)
            {
                return;
            }
            this.shownCoins = shownCoins;
            this.shownBodyParts = shownParts;
            this.shownHaveCoins = haveCoins;
            this.shownHaveBodyParts = haveParts;
            costLabel.text = CostText(shownCoins, shownParts, haveCoins, haveParts);
        }

        /// <summary>The order's cost as the server last computed it — what clients read back.</summary>
        public void OrderCost(out int coins, out int bodyParts)
        {
            coins = orderCoins.value;
            bodyParts = orderBodyParts.value;
        }

        // ---------------------------------------------------------------------
        // Server
        // ---------------------------------------------------------------------

        /// <summary>Opens the day's stock. Called when the party enters the shop.</summary>
        public void ServerOpenShop()
        {
            if (!isServer || merchandise == null) return;
            for (int i = 0; i < merchandise.Length; i++)
            {
                if (merchandise[i] != null) merchandise[i].ServerOpen();
            }
        }

        /// <summary>Shuts the day's stock. Called at departure.</summary>
        public void ServerCloseShop()
        {
            if (!isServer || merchandise == null) return;
            for (int i = 0; i < merchandise.Length; i++)
            {
                if (merchandise[i] != null) merchandise[i].ServerClose();
            }
        }

        /// <summary>True when the order can be bought; otherwise <paramref name="reason"/> carries what is missing.</summary>
        public bool CanPurchase(out string reason)
        {
            if (trip == null || trip.State != TripState.AtShop)
            {
                reason = "The shop is not open.";
                return false;
            }
            // Rescans the area now rather than trusting the last synced values, so the check
            // matches what ServerPurchase will charge.
            RefreshSelection(out int coins, out int parts);
            reason = ShortageHint(coins, parts, ledger != null ? ledger.TotalCoins : 0,
                ledger != null ? ledger.DepositedBodyParts : 0);
            return reason.Length == 0;
        }

        /// <summary>
        /// Server: pays the order from the inn's coins and bones, marks everything
        /// on the counter purchased, and moves each item into the inn at the
        /// reception counter. Refuses without moving a single item or coin when it
        /// cannot all be paid for.
        /// </summary>
        public bool ServerPurchase()
        {
            if (!isServer || trip == null || trip.State != TripState.AtShop || ledger == null) return false;
            // The selection is rebuilt right before charging, so items moved out since the last
            // Update are neither paid for nor delivered.
            RefreshSelection(out int coins, out int parts);
            if (selected.Count == 0) return true; // nothing for sale is a finished shopping trip
            // Payment comes before any item is marked purchased, so a refused spend leaves every
            // item and coin where it was.
            if (!ledger.ServerSpend(coins, parts)) return false;

            var purchased = new List<PhysicalItem>(selected.Count);
            for (int i = 0; i < selected.Count; i++)
            {
                selected[i].ServerPurchase();
                // An entry whose Item is null is still marked purchased and counted in the
                // message, but nothing is moved.
                if (selected[i].Item != null) purchased.Add(selected[i].Item);
            }
            // Without a drop point the goods are paid for and marked purchased but stay where they
            // lay.
            if (purchaseDropPoint != null) StartCoroutine(DeliverOnceTurned(purchased));
            // selected still holds this order here, since the delivery coroutine works from its
            // own copied list.
            HudMessageLog.Post($"Bought {selected.Count} item(s) for {coins} coins and {parts} bones");
            return true;
        }

        /// <summary>
        /// Waits until the wall has finished turning, then places each bought
        /// item at its own spot by the drop point.
        /// </summary>
        private System.Collections.IEnumerator DeliverOnceTurned(List<PhysicalItem> bought)
        {
            var wall = trip != null ? trip.Wall : null;
            // Without this frame IsMoving can still be false before the turn has begun, and the
            // goods would land mid-turn.
            yield return null; // the turn coroutine starts the frame the shop opens
            while (wall != null && wall.IsMoving) yield return null;
            for (int i = 0; i < bought.Count; i++)
            {
                if (bought[i] != null)
                {
                    bought[i].ServerTeleport(
                        DropPosition(purchaseDropPoint, i, bought.Count, dropSpacing),
                        purchaseDropPoint.rotation);
                }
            }
        }

        /// <summary>
        /// Each item gets its own spot along the drop point's right axis, centred
        /// on it — one-per-point would pile several goods into the same overlap
        /// and repel them apart in every direction.
        /// </summary>
        public static Vector3 DropPosition(Transform point, int index, int count, float spacing)
        {
            // Spots are centred on the point: with count 3 and spacing 0.6, index 0, 1, 2 land at
            // -0.6, 0 and +0.6 along right.
            return point.position + point.right * ((index - (count - 1) * 0.5f) * spacing);
        }

        /// <summary>Every purchaseable item in the area and what it costs between them.</summary>
        private void RefreshSelection(out int coins, out int bodyParts)
        {
            // selected is refilled from scratch on every call; callers must not hold it across
            // calls.
            selected.Clear();
            coins = 0;
            bodyParts = 0;
            if (merchandise == null || area == null) return;
            for (int i = 0; i < merchandise.Length; i++)
            {
                ShopMerchandise entry = merchandise[i];
                PhysicalItem physical = entry != null ? entry.Item : null;
                // Items already bought, held, or otherwise not Free never enter the order.
                if (entry == null || physical == null || entry.Purchased || physical.State != PhysicalItemState.Free) continue;
                if (!area.IsInside(physical.transform.position)) continue;
                selected.Add(entry);
                coins += entry.CoinCost;
                bodyParts += entry.BodyPartCost;
            }
        }

        // ---------------------------------------------------------------------
        // The affordability rule, pure in and out.
        // ---------------------------------------------------------------------

        public static bool CanAfford(int coins, int bodyParts, int coinCost, int bodyPartCost)
        {
            // Negative costs count as zero, so a misconfigured price can never demand a negative
            // balance.
            return coins >= Mathf.Max(0, coinCost) && bodyParts >= Mathf.Max(0, bodyPartCost);
        }

        /// <summary>What falls short, spelled out; empty when the order is covered.</summary>
        public static string ShortageHint(int coinCost, int bodyPartCost, int haveCoins, int haveBodyParts)
        {
            bool shortOfCoins = coinCost > haveCoins;
            bool shortOfBones = bodyPartCost > haveBodyParts;
            if (shortOfCoins && shortOfBones)
            {
                return $"Not enough: need {coinCost} coins and {bodyPartCost} bones "
                    + $"(have {haveCoins} and {haveBodyParts}).";
            }
            if (shortOfCoins) return $"Not enough coins: need {coinCost}, have {haveCoins}.";
            if (shortOfBones) return $"Not enough bones: need {bodyPartCost}, have {haveBodyParts}.";
            return string.Empty;
        }

        /// <summary>
        /// What the shop wall says. The order line comes first; the have line
        /// sits under it, and a red line with the shortfall follows when the inn
        /// cannot pay.
        /// </summary>
        public static string CostText(int coinCost, int bodyPartCost, int haveCoins, int haveBodyParts)
        {
            string text = $"ORDER: {coinCost} coins + {bodyPartCost} bones\n"
                        + $"INN HAS: {haveCoins} coins, {haveBodyParts} bones";
            string hint = ShortageHint(coinCost, bodyPartCost, haveCoins, haveBodyParts);
            // The rich-text colour tag relies on the label being TextMesh Pro with rich text
            // enabled.
            return hint.Length > 0 ? text + "\n<color=#E04A3A>" + hint + "</color>" : text;
        }
    }
}
