using System.Collections.Generic;
using Gameplay;
using Physical;
using Player;
using PurrNet;
using UnityEngine;
using UnityEngine.Scripting;

namespace DwarfInn
{
    /// <summary>
    /// Two declared physical areas and the secret wall between them.
    ///
    /// The inn area holds the walkers and whatever money they carry. The held
    /// grandma action calls <see cref="ServerEnter"/>: the coins and bones in that
    /// area are banked into the inn ledger at once, the quota is summed, and
    /// either the shop opens for its goods or Grandma punishes the whole party.
    /// On the shop side <see cref="ServerLeave"/> spends the inn's coins and bones
    /// on the order and turns back.
    /// </summary>
    [PreserveAttribute]
    public sealed class ShopTrip : NetworkBehaviour
    {
        [SerializeField] private RunController run;
        [SerializeField] private InnLedger ledger;
        [SerializeField] private QuotaRequirement quota;

        [Tooltip("Inn side of the wall: gathering, and the day's deposits.")]
        [SerializeField] private ShopDepartureArea area;
        [Tooltip("Shop side of the wall: gathering, and the order.")]
        [SerializeField] private ShopDepartureArea shopArea;
        [SerializeField] private ShopSelectionBox checkout;
        [SerializeField] private RotatingShopWall wall;
        [SerializeField] private InnDayCycle cycle;

        /// <summary>
        /// Stored as a byte for syncing; State casts it back to TripState.
        /// </summary>
        [SerializeField] private SyncVar<byte> state = new((byte)TripState.AtInn);

        [Tooltip("Real seconds between Grandma killing the party and the game-over screen.")]
        [SerializeField, Min(0f)] private float punishmentSeconds = 3f;
        /// <summary>
        /// 0 means no punishment pending; a positive value is the unscaled time the run fails.
        /// </summary>
        private float failAt;
        private string failReason;

        /// <summary>
        /// The phase that holds the deposit and the quota graph. Entering the
        /// shop is only offered while it is running.
        /// </summary>
        public const string DeliveryPhaseId = "delivery";

        public TripState State => (TripState)state.value;
        public bool IsAtShop => State == TripState.AtShop;
        public ShopDepartureArea Area => area;
        public ShopDepartureArea ShopArea => shopArea;
        public RotatingShopWall Wall => wall;
        public RunController Run => run;
        public event System.Action StateChanged;

        private void Awake()
        {
            if (run == null) run = FindFirstObjectByType<RunController>();
            if (ledger == null) ledger = FindFirstObjectByType<InnLedger>();
            if (quota == null) quota = FindFirstObjectByType<QuotaRequirement>();
            if (checkout == null) checkout = FindFirstObjectByType<ShopSelectionBox>();
            if (wall == null) wall = FindFirstObjectByType<RotatingShopWall>();
            if (cycle == null) cycle = FindFirstObjectByType<InnDayCycle>();
        }

        protected override void OnSpawned()
        {
            state.onChanged += OnStateChanged;
        }

        protected override void OnDespawned()
        {
            state.onChanged -= OnStateChanged;
            base.OnDespawned();
        }

        private void OnStateChanged(byte _) => StateChanged?.Invoke();

        /// <summary>True while the money delivery is the phase on the clock.</summary>
        public bool IsDeliveryPhase => run != null && run.State == RunState.Running
            && run.CurrentPhase != null
            && string.Equals(run.CurrentPhase.id, DeliveryPhaseId, System.StringComparison.Ordinal);

        /// <summary>
        /// True when entering would be accepted. <paramref name="reason"/> carries
        /// the line the inn prompt prints when it is not. Every reason that
        /// applies is gathered at once, so standing in the shop tells you about
        /// the wall being turned and the party being away together instead of
        /// revealing them one press at a time.
        /// </summary>
        public bool CanEnter(out string reason)
        {
            // Already open returns a single line early; the other reasons only apply when
            // entering.
            if (IsAtShop)
            {
                reason = RefusalText("The shop is already open.");
                return false;
            }
            List<string> reasons = new(4);
            if (!IsDeliveryPhase)
            {
                // The day only changes at the book; opening the shop late must
                // not mint a second delivery of the same takings.
                reasons.Add("Not until the money delivery.");
            }
            // Refuses only when the coins lying loose would make up the gap, so a hopeless
            // shortfall still goes ahead to the punishment.
            if (StrayCoinsCoverShortfall(out int stray, out int shortfall))
            {
                // Coins that never reach the counter cannot pay the quota, and
                // Grandma does not do arithmetic — she wants the money and that
                // is it. Nobody is punished without being told somewhere that
                // an explanation exists.
                reasons.Add($"{stray} coins are still lying about and the rent is {shortfall} short. "
                    + "Put them behind the counter first.");
            }
            CollectCrossReasons(area, reasons);
            reason = RefusalText((IReadOnlyList<string>)reasons);
            return reasons.Count == 0;
        }

        /// <summary>
        /// True when buying and turning back would be accepted, with every
        /// reason gathered together.
        /// </summary>
        public bool CanLeave(out string reason)
        {
            if (!IsAtShop)
            {
                reason = RefusalText("The shop is not open.");
                return false;
            }
            var reasons = new System.Collections.Generic.List<string>(3);
            CollectCrossReasons(shopArea, reasons);
            if (checkout != null && !checkout.CanPurchase(out string purchaseReason))
                reasons.Add(string.IsNullOrWhiteSpace(purchaseReason) ? "The order is not ready." : purchaseReason);
            reason = RefusalText((IReadOnlyList<string>)reasons);
            return reasons.Count == 0;
        }

        /// <summary>
        /// The reasons a crossing from <paramref name="from"/> could be refused
        /// that do not change which way the party is walking — the shrine's
        /// prompt works the same whichever side it stands on.
        /// </summary>
        private void CollectCrossReasons(ShopDepartureArea from, System.Collections.Generic.List<string> reasons)
        {
            if (from == null || wall == null)
            {
                reasons.Add("The secret wall is not set up.");
                return;
            }
            if (wall.IsMoving) reasons.Add("The wall is turning.");
            // When players are missing, the "Nobody is here" check is skipped so both lines never
            // show at once.
            string waiting = WaitingText(from.MissingPlayers());
            if (waiting.Length > 0)
            {
                reasons.Add(waiting);
                return;
            }
            if (!from.CanDepartNow()) reasons.Add("Nobody is here to go.");
        }

        /// <summary>
        /// Every reason that applies, one per line. Single-reason callers pass
        /// one string and get exactly that line back.
        /// </summary>
        public static string RefusalText(params string[] reasons)
        {
            return RefusalText((IReadOnlyList<string>)reasons);
        }

        private static string RefusalText(IReadOnlyList<string> reasons)
        {
            if (reasons == null || reasons.Count == 0) return string.Empty;
            var text = new System.Text.StringBuilder();
            for (int i = 0; i < reasons.Count; i++)
            {
                // Blank entries are dropped and the rest trimmed, so the result has no empty
                // lines.
                if (string.IsNullOrWhiteSpace(reasons[i])) continue;
                if (text.Length > 0) text.Append('\n');
                text.Append(reasons[i].Trim());
            }
            return text.ToString();
        }

        private bool StrayCoinsCoverShortfall(out int stray, out int shortfall)
        {
            stray = 0;
            shortfall = 0;
            if (ledger == null || quota == null) return false;
            int deposited = 0;
            foreach (PhysicalItem item in PhysicalItem.LiveItems)
            {
                if (item == null) continue;
                var currency = item.GetComponent<CurrencyItem>();
                if (currency == null) continue;
                // Coins already in the inn area count toward the quota; every other live coin
                // counts as stray.
                if (area != null && area.IsDeposit(item)) deposited += currency.Value;
                else stray += currency.Value;
            }
            // Example: target 100, banked today 40, deposited 30 gives a shortfall of 30; it can
            // be zero or negative when already covered.
            shortfall = Mathf.RoundToInt(quota.CurrentPeriod.targetAmount) - ledger.TodayIncome - deposited;
            return shortfall > 0 && stray >= shortfall;
        }

        /// <summary>"Waiting for 1 more by the wall." or "Waiting for 2 more by the wall.", empty at zero.</summary>
        public static string WaitingText(int missing)
        {
            if (missing <= 0) return string.Empty;
            return missing == 1 ? "Waiting for 1 more by the wall." : $"Waiting for {missing} more by the wall.";
        }

        // ---------------------------------------------------------------------
        // Server
        // ---------------------------------------------------------------------

        /// <summary>
        /// Server: enter the shop. The inn area's purse is banked first; the
        /// quota then decides whether the shelves open or Grandma takes the
        /// party apart.
        /// </summary>
        public void ServerEnter()
        {
            // Re-checking on the server makes a stale or forged client request a no-op.
            if (!isServer || !CanEnter(out _)) return;

            // Deposits are banked before the quota is read, so today's income includes them.
            area.ServerBankDeposits(ledger, out int coins, out int parts);
            if (coins > 0 || parts > 0)
                HudMessageLog.Post($"Deposited {coins} coins and {parts} bones");

            int target = quota != null ? Mathf.RoundToInt(quota.CurrentPeriod.targetAmount) : 0;
            int earned = ledger != null ? ledger.TodayIncome : 0;
            if (!InnLedger.MeetsQuota(earned, target))
            {
                ServerGrandmaPunishes(earned, target);
                return;
            }

            // State changes before the wall carries the party, so anything reacting to the turn
            // already sees AtShop.
            state.value = (byte)TripState.AtShop;
            if (checkout != null) checkout.ServerOpenShop();
            wall.ServerCarry(area.PlayersInside());
            HudMessageLog.Post("Shop purchases are open");
        }

        /// <summary>
        /// Server: pay for what lies in the shop area, turn back, and end the
        /// day. Nothing is asked for and nothing can be missed.
        /// </summary>
        public void ServerLeave()
        {
            if (!isServer || !CanLeave(out _)) return;
            // A refused purchase leaves the party at the shop with the stock still open.
            if (checkout != null && !checkout.ServerPurchase()) return;

            if (checkout != null) checkout.ServerCloseShop();
            state.value = (byte)TripState.AtInn;
            wall.ServerCarry(shopArea.PlayersInside());

            // Turning back starts the next day, at its first hour.
            if (run != null)
            {
                var plan = cycle != null ? cycle.Plan : null;
                // With no plan, no definition or no phases, the next day starts 0 seconds into its
                // first phase.
                float first = plan != null && run.Definition != null && run.Definition.Phases.Count > 0
                    ? plan.SecondsFromPhaseStart(run.Definition.Phases[0].id, plan.NextDayStartTime)
                    : 0f;
                run.ServerAdvancePhase(first);
            }
            HudMessageLog.Post("Shop closed — next day");
        }

        /// <summary>
        /// The takings fell short. Grandma kills every living party member, and
        /// the game-over screen follows a beat later.
        /// </summary>
        private void ServerGrandmaPunishes(int earned, int target)
        {
            // A pending failAt blocks a second punishment from re-killing or resetting the timer.
            if (!isServer || failAt > 0f) return;

            foreach (NetworkPlayer player in NetworkPlayer.LivePlayers)
            {
                if (player == null || !player.IsPlayableRole || player.IsDead) continue;
                var health = player.GetComponent<NetworkHealth>();
                if (health != null) health.ServerKill();
            }
            HudMessageLog.Post($"Rent missed — {earned}/{target}. Grandma is furious.");
            failReason = QuotaFailureText(earned, target);
            // Unscaled time keeps the delay running even if the game's time scale is changed.
            failAt = Time.unscaledTime + punishmentSeconds;
        }

        private void Update()
        {
            if (!isServer || failAt <= 0f || Time.unscaledTime < failAt) return;
            // Cleared first so the failure is reported only once.
            failAt = 0f;
            if (run != null) run.ServerFail(failReason, RunFailureCategory.UnpaidRent);
        }

        public static string QuotaFailureText(int earned, int target)
        {
            return $"Grandma came for the takings: {earned} of {target} coins. Nobody survived.";
        }
    }
}
