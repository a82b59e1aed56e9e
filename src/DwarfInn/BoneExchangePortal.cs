/*
 * Runs a bones-for-coins bargain on the server and mirrors its progress on every peer. Bones reach
 * TryReceive through trigger callbacks and through a scan of PhysicalItem.LiveItems every 0.05 s
 * in Update. Each accepted bone is recorded in a local set, despawned and counted in the
 * replicated received SyncVar. The bone that would reach BonesRequired first throws out a coin
 * purse through ServerThrowPurse, and it is left alone if no purse can be made. RefreshAppearance
 * redraws the labels and renderer whenever the cached count or availability differs from the live
 * values, and OnDayChanged zeroes the count on the server.
 */
using System.Collections.Generic;
using Gameplay;
using Physical;
using PurrNet;
using TMPro;
using UnityEngine;
using UnityEngine.Scripting;

namespace DwarfInn
{
    /// <summary>
    /// A closed arcane door that can stand in the bar. It is inert until day 3. Then its opening accepts
    /// free bones; the last one required satisfies the bargain and throws out a purse of coins.
    /// The count resets whenever the run's day changes.
    /// </summary>
    [Preserve]
    public sealed class BoneExchangePortal : NetworkBehaviour
    {
        [Header("Exchange")][SerializeField][Min(1)] private int bonesRequired = 5;
        [SerializeField][Min(1)] private int coinsRewarded = 100;
        [SerializeField] private PhysicalItem pursePrefab;
        [SerializeField] private Transform purseOutput;
        [SerializeField] private RunController run;
        [SerializeField] private Vector3 intakeSize = new(.72f, 1.08f, .55f);
        [Header("Window")][SerializeField] private Transform opening;
        [SerializeField] private TMP_Text offerLabel;
        [SerializeField] private TMP_Text progressLabel;
        [SerializeField] private Renderer portalRenderer;
        /// <summary>
        /// Count of bones taken today. Only the server writes it (ownerAuth false), and replication
        /// brings it to clients.
        /// </summary>
        [SerializeField] private SyncVar<int> received = new(0, ownerAuth: false);
        /// <summary>
        /// Stops one item being counted twice when a trigger callback and the scan both reach it in
        /// the same window. It is cleared on day change and on despawn.
        /// </summary>
        private readonly HashSet<PhysicalItem> consumed = new();
        private MaterialPropertyBlock properties;
        private float nextScanAt;
        /// <summary>
        /// The value -1 never equals a real count, so the cached state cannot look current before
        /// the first refresh.
        /// </summary>
        private int shownCount = -1;
        private bool shownAvailable;

        public static bool IsAvailableOnDay(int day) => day >= 3;
        public bool ExchangeAvailable => run && IsAvailableOnDay(run.DayIndex);
        /// <summary>
        /// Clamped so that a zero or negative inspector value still asks for one bone. The same
        /// floor is used in the text and CanReceive helpers.
        /// </summary>
        public int BonesRequired => Mathf.Max(1, bonesRequired);
        public int CoinsRewarded => Mathf.Max(1, coinsRewarded);
        public int Received => received.value;
        /// <summary>
        /// For example, with 5 required and 5 received this is true, which stops both the scan and
        /// any further intake.
        /// </summary>
        public bool Spent => Received >= BonesRequired;
        public Vector3 IntakeSize => intakeSize;

        public static string OfferText(int bones, int coins)
            => $"{Mathf.Max(1, bones)} BONES FOR {Mathf.Max(1, coins)} COINS";

        /// <summary>
        /// The count is clamped into the displayed range. For example, received 7 with required 5
        /// reads "5 / 5 BONES".
        /// </summary>
        public static string ProgressText(int received, int required)
            => $"{Mathf.Clamp(received, 0, Mathf.Max(1, required))} / {Mathf.Max(1, required)} BONES";

        /// Only free bones count toward the bargain.
        public static bool CanReceive(bool isFree, bool isBone, int received, int required)
            => isFree && isBone && received < Mathf.Max(1, required);

        private void Awake()
        {
            properties = new MaterialPropertyBlock();
            if (!run) run = FindFirstObjectByType<RunController>();
            RefreshAppearance();
        }

        /// <summary>
        /// Keeps the labels previewed in the editor whenever inspector values change.
        /// </summary>
        private void OnValidate()
        {
            if (offerLabel) offerLabel.text = OfferText(BonesRequired, CoinsRewarded);
            if (progressLabel) progressLabel.text = ProgressText(Received, BonesRequired);
        }

        protected override void OnSpawned()
        {
            if (!run) run = FindFirstObjectByType<RunController>();
            // Subscribing here pairs with the unsubscribe in OnDespawned, so a despawned portal
            // gets no day callbacks.
            if (run) run.DayChanged += OnDayChanged;
            RefreshAppearance();
        }

        protected override void OnDespawned()
        {
            if (run) run.DayChanged -= OnDayChanged;
            consumed.Clear();
            base.OnDespawned();
        }

        private void OnDayChanged()
        {
            if (isServer)
            {
                // Only the server resets the replicated count. Clients just redraw and pick up the
                // zero through replication.
                received.value = 0;
                consumed.Clear();
            }
            RefreshAppearance();
        }

        private void Update()
        {
            // Polls for changes because replication of received and the run's day index arrive
            // here without a callback. For example, the labels switch on once DayIndex reaches 3.
            if (shownAvailable != ExchangeAvailable || shownCount != Received) RefreshAppearance();
            if (!ExchangeAvailable) return;
            if (isServer && !Spent && Time.time >= nextScanAt)
            {
                // A collider trigger can miss fast motion. Keep a light lazy scan while active.
                nextScanAt = Time.time + .05f;
                // Walks from the end. If despawning the current item removes its entry, the
                // indices still to visit stay in place.
                for (int i = PhysicalItem.LiveItems.Count - 1; i >= 0; i--)
                {
                    // Stops as soon as the final bone is in, so no extra bones are taken.
                    if (Spent) break;
                    TryReceive(PhysicalItem.LiveItems[i]);
                }
            }
            if (shownCount != Received) RefreshAppearance();
        }

        private void OnTriggerEnter(Collider other) => TryReceive(other.GetComponentInParent<PhysicalItem>());
        /// <summary>
        /// The Stay callback keeps retrying items that were already overlapping but failed a check
        /// earlier, such as a bone that only just became free. The consumed set drops any repeats.
        /// </summary>
        private void OnTriggerStay(Collider other) => TryReceive(other.GetComponentInParent<PhysicalItem>());

        /// Required for slow drops that begin already inside the mouth. The trigger can miss those
        /// contacts; the opening's own box cannot.
        private bool Inside(Vector3 worldPoint)
        {
            if (!opening) return false;
            // Moves the point into the opening's local space, so the box is centred on the opening
            // and turns with it. For example, with intakeSize.x of .72 a bone is inside while its
            // local x lies within ±.36.
            Vector3 local = opening.InverseTransformPoint(worldPoint);
            return Mathf.Abs(local.x) <= intakeSize.x * .5f
                && Mathf.Abs(local.y) <= intakeSize.y * .5f
                && Mathf.Abs(local.z) <= intakeSize.z * .5f;
        }

        private void TryReceive(PhysicalItem item)
        {
            // Clients stop at the isServer check. Only a free bone that is not already consumed,
            // with room left in the count, and physically within the intake box goes on.
            if (!ExchangeAvailable || !isServer || !item || consumed.Contains(item)
                || !CanReceive(item.State == PhysicalItemState.Free, item.GetComponent<Bone>() != null, Received, BonesRequired)
                || !Inside(item.transform.position)) return;
            // The completing bone acquires the purse before it despawns. If no purse can be made, the
            // final bone must not be silently eaten.
            if (Received + 1 == BonesRequired && !ServerThrowPurse()) return;
            // Marked consumed before despawning so any later callback for the same item is
            // ignored.
            consumed.Add(item);
            item.ServerPrepareForDespawn();
            if (item.isSpawned) item.Despawn();
            received.value++;
            RefreshAppearance();
        }

        private bool ServerThrowPurse()
        {
            // A false result makes TryReceive leave the final bone in place.
            if (!pursePrefab || !purseOutput || !NetworkManager.main) return false;
            PhysicalItem purse = UnityProxy.Instantiate(pursePrefab, purseOutput.position, purseOutput.rotation);
            CurrencyItem currency = purse ? purse.GetComponent<CurrencyItem>() : null;
            // An instance without CurrencyItem is destroyed before it is ever spawned on the
            // network.
            if (!purse || !currency)
            {
                if (purse) UnityProxy.Destroy(purse.gameObject);
                return false;
            }
            // The coin value is set before Spawn, so the purse is networked already holding it.
            currency.ServerSetValue(CoinsRewarded);
            NetworkManager.main.Spawn(purse.gameObject);
            if (purse.TryGetComponent(out Rigidbody body))
                body.linearVelocity = purseOutput.forward * 2.5f + Vector3.up * 1.6f;
            HudMessageLog.Post($"The portal gave up {CoinsRewarded} coins");
            return true;
        }

        private void RefreshAppearance()
        {
            shownCount = Received;
            shownAvailable = ExchangeAvailable;
            if (offerLabel) offerLabel.gameObject.SetActive(shownAvailable);
            if (progressLabel) progressLabel.gameObject.SetActive(shownAvailable);
            if (portalRenderer) portalRenderer.enabled = shownAvailable;
            if (offerLabel) offerLabel.text = OfferText(BonesRequired, CoinsRewarded);
            if (progressLabel) progressLabel.text = ProgressText(Received, BonesRequired);
            if (!portalRenderer) return;
            // Reads the current block first so other per-renderer properties survive. _Spent is
            // then 1 when the bargain is complete, otherwise 0.
            portalRenderer.GetPropertyBlock(properties);
            properties.SetFloat("_Spent", Spent ? 1f : 0f);
            portalRenderer.SetPropertyBlock(properties);
        }

        private void OnDrawGizmosSelected()
        {
            if (!opening) return;
            // Draws the intake box in the opening's space, matching the test in Inside.
            Gizmos.matrix = opening.localToWorldMatrix;
            Gizmos.color = new(.65f, .25f, .95f, .3f);
            Gizmos.DrawCube(Vector3.zero, intakeSize);
            Gizmos.color = new(.75f, .4f, 1f);
            Gizmos.DrawWireCube(Vector3.zero, intakeSize);
        }
    }
}
