using System.Collections.Generic;
using Interaction;
using Physical;
using Player;
using PurrNet;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;

namespace DwarfInn
{
    // The check that gates leaving for the shop: every living player is
    // inside the box. The area also counts the valuables (coin stacks and
    // loose bones) put down there and, on the server, banks them.
    public sealed class ShopDepartureArea : NetworkBehaviour
    {
        // Full extents of the box, in local space.
        [Tooltip("Full extents of the box, in local space.")]
        [SerializeField] private Vector3 size = new Vector3(2.5f, 3f, 3.2f);
        /// <summary>
        /// Left empty, the area still counts and banks; only the read-out is skipped.
        /// </summary>
        [Tooltip("Optional sign that reads out the money and bones lying in the area, on every peer.")]
        [SerializeField] private TMP_Text totalLabel;

        // Mirrored from the server so the label reads correctly on every peer.
        [SerializeField] private SyncVar<int> looseCoins = new();
        /// <summary>
        /// Serialized under earlier names, so renaming again needs another FormerlySerializedAs to
        /// keep scene values.
        /// </summary>
        [SerializeField, FormerlySerializedAs("looseBones")] private SyncVar<int> looseBodyParts = new();
        /// <summary>
        /// Today's ledger income plus the coins lying in the box, so the sign shows what the day
        /// would reach if banked now.
        /// </summary>
        [SerializeField] private SyncVar<int> quotaProgress = new();
        /// <summary>
        /// Only affects player collision; counting and banking run either way.
        /// </summary>
        [Tooltip("Behind the counter: money and bones put down here rest until the shop trip is triggered, and stop being pushed around by players while they wait.")]
        [SerializeField] private bool bankOnDrop;
        [SerializeField] private InnLedger ledger;

        // Scratch list of who currently counts as "in the area". Reused.
        private readonly List<InteractionController> gathered = new(4);
        // And of the deposits inside it.
        private readonly List<PhysicalItem> deposits = new();
        /// <summary>
        /// Grows by doubling when full and is never shrunk, so queries after a crowded moment stay
        /// allocation-free.
        /// </summary>
        private Collider[] depositHits = new Collider[64];
        private readonly List<Collider> playerColliders = new(16);
        /// <summary>
        /// Items whose player collision was turned off here; each must be re-enabled when it stops
        /// being a deposit.
        /// </summary>
        private readonly HashSet<PhysicalItem> parked = new();
        /// <summary>
        /// Scratch list so destroyed entries can be dropped from the set without changing it
        /// mid-iteration.
        /// </summary>
        private readonly List<PhysicalItem> lapsed = new();
        private float nextLabelRefreshAt;
        private float nextPlayerScanAt;
        private float nextCounterRefreshAt;

        public int QuotaProgress => quotaProgress.value;
        public int LooseCoins => looseCoins.value;
        public int LooseBodyParts => looseBodyParts.value;
        public Vector3 Size => size;
        public bool BanksOnDrop => bankOnDrop;

        /// <summary>
        /// -1 never matches a real total, so the first refresh always writes the label.
        /// </summary>
        private int shownCoins = -1;
        private int shownBodyParts = -1;

        private void Update()
        {
            // Every peer simulates its own loose items, so each one keeps
            // players from pushing the deposits around.
            if (bankOnDrop)
                RefreshCounterCollision();

            // Unscaled time keeps the five-a-second refresh running while the game is paused or
            // slowed.
            if (Time.unscaledTime < nextLabelRefreshAt)
                return;
            nextLabelRefreshAt = Time.unscaledTime + 0.2f;

            // The server gathers the loose stacks and pushes the totals out;
            // the clients only ever read them back, so the payout has one
            // source of truth.
            if (isServer)
            {
                // The deposits list is only scratch here; it is cleared below so no references to
                // items are held between frames.
                CountDeposits(deposits, out int coins, out int bodyParts);
                looseCoins.value = coins;
                looseBodyParts.value = bodyParts;
                // Unity's null check, so a destroyed ledger is looked up again.
                if (!ledger)
                    ledger = FindFirstObjectByType<InnLedger>();
                // With no ledger the progress is just the loose coins, e.g. 0 + 12 = 12.
                quotaProgress.value = (ledger ? ledger.TodayIncome : 0) + coins;
                deposits.Clear();
            }

            if (!totalLabel)
                return;

            int coinCount = LooseCoins;
            int bodyPartCount = LooseBodyParts;
            // Skips rewriting identical text, which would make TextMeshPro rebuild its mesh.
            if (coinCount == shownCoins && bodyPartCount == shownBodyParts)
                return;
            shownCoins = coinCount;
            shownBodyParts = bodyPartCount;
            totalLabel.text = DepositText(coinCount, bodyPartCount);
        }

        // Keeps deposited valuables from being pushed or snagged by players
        // walking through the box; collision is restored once an item is no
        // longer a deposit.
        //
        // Players are found by what they are, not by the layer their colliders
        // happen to use, and the scan repeats once a second so that players
        // who join or respawn are included. The item check is throttled to
        // ten times a second to keep the cost bounded.
        private void RefreshCounterCollision()
        {
            // The once-a-second scan runs before the item throttle, so a newly joined player is
            // picked up even when the item check returns early.
            if (Time.unscaledTime >= nextPlayerScanAt)
            {
                nextPlayerScanAt = Time.unscaledTime + 1f;
                // Rebuilt from scratch, so colliders of players who left are dropped too.
                playerColliders.Clear();
                foreach (NetworkPlayer player in NetworkPlayer.LivePlayers)
                {
                    if (player)
                        playerColliders.AddRange(player.GetComponentsInChildren<Collider>(true));
                }
            }

            if (Time.unscaledTime < nextCounterRefreshAt)
                return;
            nextCounterRefreshAt = Time.unscaledTime + 0.1f;

            // Nothing to do while no player colliders are known.
            if (playerColliders.Count == 0)
                return;

            foreach (PhysicalItem item in PhysicalItem.LiveItems)
            {
                if (!item)
                    continue;

                // An item that stops being a deposit (picked up, predicted, moved out) falls to
                // the else branch and has collision restored once.
                if (IsValuable(item) && IsDeposit(item))
                {
                    SetPlayerCollision(item, false);
                    parked.Add(item);
                }
                else if (parked.Remove(item))
                    SetPlayerCollision(item, true);
            }

            // Destroyed items cannot be passed to SetPlayerCollision; they are only pruned so the
            // set does not grow.
            lapsed.Clear();
            foreach (PhysicalItem item in parked)
                if (!item)
                    lapsed.Add(item);
            for (int i = 0; i < lapsed.Count; i++)
                parked.Remove(lapsed[i]);
        }

        private static bool IsValuable(PhysicalItem item)
            => IsDepositCurrency(item);

        /// <summary>
        /// An item with both components counts as coins in CountDeposits, never as a bone too.
        /// </summary>
        public static bool IsDepositCurrency(PhysicalItem item)
            => item && (item.GetComponent<CurrencyItem>() || item.GetComponent<Bone>());

        private void SetPlayerCollision(PhysicalItem item, bool enabled)
        {
            foreach (Collider other in playerColliders)
                item.SetPlayerCollisionEnabled(other, enabled);
        }

        // Pure, so the bounds tests need no scene and no Update.
        public static bool Contains(Vector3 localPoint, Vector3 size)
            => Mathf.Abs(localPoint.x) <= Mathf.Abs(size.x) * 0.5f
            && Mathf.Abs(localPoint.y) <= Mathf.Abs(size.y) * 0.5f
            && Mathf.Abs(localPoint.z) <= Mathf.Abs(size.z) * 0.5f;

        // True when there is at least one living player and all of them are in.
        public static bool CanDepart(int livingPlayers, int playersInside)
            => livingPlayers > 0 && playersInside >= livingPlayers;

        /// <summary>
        /// Negative inputs are shown as zero, e.g. (-3, 2) reads "0 coins + 2 bones".
        /// </summary>
        public static string DepositText(int coins, int bodyParts)
            => $"DEPOSITING\n{Mathf.Max(0, coins)} coins + {Mathf.Max(0, bodyParts)} bones";

        public bool IsInside(Vector3 worldPoint)
            => Contains(transform.InverseTransformPoint(worldPoint), size);

        // Only loose items count: the item must be dropped and not predicted,
        // and one of its colliders must overlap the box. The box is oriented
        // physics rather than the local axis approximation used for players.
        // A skin of two thousandths keeps an exact counter top contact from
        // failing to a float rounding difference.
        public bool IsDeposit(PhysicalItem item)
        {
            // Held and predicted items are excluded so a client-side guess is never counted or
            // banked.
            if (!(item) || item.State != PhysicalItemState.Free || item.IsPredicting)
                return false;

            // Box size is in local units; world half extents follow the object's scale, e.g. size
            // 2.5 at scale 2 gives 2.5.
            Vector3 half = Vector3.Scale(size * 0.5f, transform.lossyScale);
            // Negative scales would flip the box; a half extent must never
            // itself be negative.
            half = new Vector3(Mathf.Abs(half.x), Mathf.Abs(half.y), Mathf.Abs(half.z));
            int count = Physics.OverlapBoxNonAlloc(transform.position, half + Vector3.one * 0.002f, depositHits,
                transform.rotation, ~0, QueryTriggerInteraction.Ignore);
            // A full buffer may have dropped hits, so the query is repeated with twice the room
            // until some slots remain free.
            while (count == depositHits.Length)
            {
                System.Array.Resize(ref depositHits, depositHits.Length * 2);
                count = Physics.OverlapBoxNonAlloc(transform.position, half + Vector3.one * 0.002f, depositHits,
                    transform.rotation, ~0, QueryTriggerInteraction.Ignore);
            }

            for (int i = 0; i < count; i++)
            {
                // Colliders may sit on child objects, so the owning item is found through the
                // parents.
                if (depositHits[i] && depositHits[i].GetComponentInParent<PhysicalItem>() == item)
                    return true;
            }
            return false;
        }

        public int LivingPlayerCount()
        {
            int living = 0;
            foreach (NetworkPlayer player in NetworkPlayer.LivePlayers)
            {
                // Must apply the same filter as PlayersInside, or CanDepart would compare two
                // different groups.
                if (!player || player.Role != Session.SessionRole.Player || player.IsDead)
                    continue;
                living++;
            }
            return living;
        }

        // The living players whose position falls inside the box. Dead ones
        // are present physically but no longer count.
        public IReadOnlyList<InteractionController> PlayersInside()
        {
            gathered.Clear();
            foreach (NetworkPlayer player in NetworkPlayer.LivePlayers)
            {
                if (!player || player.Role != Session.SessionRole.Player || player.IsDead)
                    continue;

                // The bottom of the body sits below the transform pivot, and a
                // player standing astride the boundary should not be excluded
                // by the feet alone, so the centre of the capsule is used.
                Vector3 probe = player.GetComponent<CharacterController>() is { enabled: true } cc
                    ? cc.bounds.center
                    : player.transform.position + Vector3.up * 0.9f;

                if (!IsInside(probe))
                    continue;

                InteractionController controller = player.GetComponent<InteractionController>();
                if (controller)
                    gathered.Add(controller);
            }
            // The same list is reused on every call; callers must not keep it across calls.
            return gathered;
        }

        public bool CanDepartNow()
        {
            int inside = PlayersInside().Count;
            return CanDepart(LivingPlayerCount(), inside);
        }

        /// <summary>
        /// Clamped so extra players inside never give a negative count.
        /// </summary>
        public int MissingPlayers()
            => Mathf.Max(0, LivingPlayerCount() - PlayersInside().Count);

        // Fills 'into' with the valuables lying in the box and reports what
        // they add up to.
        public void CountDeposits(List<PhysicalItem> into, out int coins, out int bodyParts)
        {
            into.Clear();
            coins = 0;
            bodyParts = 0;
            foreach (PhysicalItem item in PhysicalItem.LiveItems)
            {
                if (!IsDeposit(item))
                    continue;
                CurrencyItem stack = item.GetComponent<CurrencyItem>();
                if (stack)
                    coins += stack.Value;
                else if (item.GetComponent<Bone>())
                    bodyParts++;
                else
                    continue;
                into.Add(item);
            }
        }

        // Server-side: pay out what is lying in the box. The deposited items
        // are despawned and their coins and bones credited to the ledger.
        public void ServerBankDeposits(InnLedger ledger, out int coins, out int bodyParts)
        {
            coins = 0;
            bodyParts = 0;
            // Clients and a missing ledger return zero totals without touching any item.
            if (!isServer || !ledger)
                return;

            CountDeposits(deposits, out coins, out bodyParts);
            if (deposits.Count == 0)
                return;

            // Loose items have no other owner, so banking is what removes
            // them from the game; their value goes to the ledger.
            for (int i = 0; i < deposits.Count; i++)
            {
                // Prepared before Despawn, and Despawn only for spawned items, so a partly set-up
                // item is not despawned twice.
                deposits[i].ServerPrepareForDespawn();
                if (deposits[i].isSpawned)
                    deposits[i].Despawn();
            }
            deposits.Clear();
            ledger.ServerEarn(coins);
            ledger.ServerDepositBodyParts(bodyParts);
            // Zeroed at once instead of waiting for the next Update count, so peers never see the
            // banked money twice.
            looseCoins.value = 0;
            looseBodyParts.value = 0;
            // The coins now live in TodayIncome, so progress is the ledger alone.
            quotaProgress.value = ledger.TodayIncome;

            // A deposit that paid out coins makes a sound on every peer.
            if (coins > 0)
                BankedObserversRpc();
        }

        [ObserversRpc]
        private void BankedObserversRpc()
        {
            InnSounds.PlayAt("Coin/CoinDeposit", transform.position, 0.9f, 0.04f, 1f);
        }

        private void OnDrawGizmosSelected()
        {
            Gizmos.matrix = transform.localToWorldMatrix;
            Gizmos.color = new Color(0.4f, 0.9f, 0.5f, 0.35f);
            Gizmos.DrawCube(Vector3.zero, size);
            Gizmos.color = new Color(0.4f, 0.9f, 0.5f, 0.9f);
            Gizmos.DrawWireCube(Vector3.zero, size);
        }
    }
}
