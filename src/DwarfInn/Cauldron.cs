/*
 * Collects body parts as a count, boils them against the inn's game clock, and then replaces them
 * with the same number of bones. Parts come in through ServerAdd (the held path, called from
 * CauldronAddInteraction) or ServerAddThrown. Both paths despawn the item and increment the
 * replicated parts SyncVar. Completing this interaction stamps doneGameSecond in monotonic game
 * seconds. The server's Update then finishes the batch once the clock passes that stamp, or
 * discards the batch if the run seed has changed. Every peer refreshes the optional label at most
 * five times a second from the replicated values.
 */
using Interaction;
using Physical;
using PurrNet;
using TMPro;
using UnityEngine;
using UnityEngine.Scripting;

namespace DwarfInn
{
    /// <summary>
    /// A server-owned, replicated, clock-driven cauldron. Body parts are added to the pot; boiling them
    /// turns each part into a bone after a span of game time. An optional label shows the pot's state.
    /// </summary>
    [Preserve]
    public sealed class Cauldron : NetworkInteraction
    {
        public const bool ProcessingAvailable = true;
        public const float ProcessingGameMinutes = 20f;

        [SerializeField] private PhysicalItem bonePrefab;
        [Tooltip("Where bones appear, just above the rim.")]
        [SerializeField] private Transform spawnPoint;
        [SerializeField] private SyncVar<int> parts = new(0, ownerAuth: false);
        /// <summary>
        /// Target time in monotonic game seconds. A value of 0 means the pot is idle.
        /// </summary>
        [SerializeField] private SyncVar<double> doneGameSecond = new(0, ownerAuth: false);
        [SerializeField][Min(1)] private float processingGameMinutes = ProcessingGameMinutes;
        [SerializeField][Min(0)] private float popSpeed = 3f;
        [Tooltip("Optional sign reading out what is in the pot, on every peer.")][SerializeField] private TMP_Text label;

        public override string Prompt => $"Boil {(parts.value == 1 ? "1 part" : $"{parts.value} parts")}";
        public override InteractionChannel Channel => InteractionChannel.Secondary;
        public override InteractionMode Mode => InteractionMode.Instant;
        public int Parts => parts.value;
        public bool IsBoiling => doneGameSecond.value > 0;
        public float ProcessingMinutes => processingGameMinutes;
        /// <summary>
        /// For example, 20 game minutes at the .5 fallback rate used without a plan gives 10 real
        /// seconds.
        /// </summary>
        public float BoilSeconds => processingGameMinutes * (Clock && Clock.Plan
            ? Clock.Plan.RealSecondsPerGameMinute : .5f);
        public PhysicalItem BonePrefab => bonePrefab;

        private void Awake()
        {
        }

        private InnDayCycle clock;
        /// <summary>
        /// Looked up lazily and cached, because the clock may not exist when the cauldron wakes.
        /// </summary>
        private InnDayCycle Clock
        {
            get
            {
                if (!clock) clock = FindFirstObjectByType<InnDayCycle>();
                return clock;
            }
        }

        /// Real seconds remaining; 0 when idle. The brew boils only while the day's clock runs.
        public float SecondsLeft => IsBoiling && Clock && Clock.EffectiveClockRate > 0f
            ? (float)System.Math.Max(0d, doneGameSecond.value - Clock.MonotonicGameSeconds) / Clock.EffectiveClockRate : 0f;
        public bool IsPaused => IsBoiling && (!Clock || Clock.EffectiveClockRate <= 0f);

        public static bool IsBodyPart(PhysicalItem item)
            => item && item.GetComponent<DetachedBodyPart>() != null;

        public static string BoilingText(float secondsLeft)
            => $"Boiling: {Mathf.CeilToInt(secondsLeft)}s left.";

        public static string LabelText(int parts, bool boiling, float secondsLeft)
        {
            // An empty pot that is not boiling shows nothing. The boiling text rounds up, so 9.2 s
            // shows as 10s.
            if (!boiling) return parts <= 0 ? string.Empty : parts == 1 ? "1 PART" : $"{parts} PARTS";
            return $"BOILING {Mathf.CeilToInt(secondsLeft)}s";
        }

        protected override bool CanInteractWith(InteractionController player, out string reason)
        {
            if (!base.CanInteractWith(player, out reason)) return false;
            // Leave the slot to the add action while a body part is held.
            if (player && IsBodyPart(player.HeldItem)) { reason = string.Empty; return false; }
            if (IsBoiling) { reason = BoilingText(SecondsLeft); return false; }
            if (parts.value > 0) return true;
            reason = "Add body parts first.";
            return false;
        }

        protected override void OnInteractionCompleted(InteractionController player)
        {
            // Starts only on the server with parts present and a running clock. A pot that is
            // already boiling keeps its first deadline.
            if (!isServer || IsBoiling || parts.value <= 0 || !Clock || !Clock.HasClock) return;
            // Remembers the run so a batch left over from an earlier run can be recognised and
            // voided.
            processingRunSeed = Clock.Run.RunSeed;
            // With the default 20 minutes, the deadline is 1200 game seconds ahead.
            doneGameSecond.value = Clock.MonotonicGameSeconds + processingGameMinutes * 60d;
        }

        /// Adds the part the player is holding. Thrown parts go through <see cref="ServerAddThrown"/>.
        public bool ServerAdd(InteractionController player)
        {
            PhysicalItem item = player ? player.HeldItem : null;
            if (!isServer || IsBoiling || !IsBodyPart(item)) return false;
            // Release the held object first, then consume it directly.
            item.ServerDrop(player);
            return ServerConsumePart(item);
        }

        public bool CanAcceptThrownPart(PhysicalItem item)
            => !IsBoiling && IsBodyPart(item) && item.State == PhysicalItemState.Free && item.IsDeliberatelyThrown;

        public bool ServerAddThrown(PhysicalItem item)
        {
            // The thrown-impact claim is checked last, so it is spent only when every other
            // condition already holds.
            if (!isServer || !CanAcceptThrownPart(item) || !item.isSpawned || !item.ServerConsumeThrownImpact()) return false;
            return ServerConsumePart(item);
        }

        private bool ServerConsumePart(PhysicalItem item)
        {
            if (!item || !item.isSpawned) return false;
            // Prepared and counted before the despawn, so a part that fails the spawn check
            // changes nothing.
            item.ServerPrepareForDespawn();
            parts.value++;
            item.Despawn();
            return true;
        }

        private void Update()
        {
            if (isServer && IsBoiling && Clock)
            {
                // A new run empties the pot and produces no bones.
                if (processingRunSeed != Clock.Run.RunSeed)
                {
                    doneGameSecond.value = 0;
                    parts.value = 0;
                }
                else if (Clock.MonotonicGameSeconds >= doneGameSecond.value) ServerFinish();
            }
            // Throttled to every .2 s of unscaled time. The text comparison skips reassigning an
            // unchanged string.
            if (!label || Time.unscaledTime < nextLabelRefreshAt) return;
            nextLabelRefreshAt = Time.unscaledTime + .2f;
            string text = IsPaused ? "BOILING · PAUSED" : LabelText(parts.value, IsBoiling, SecondsLeft);
            if (text == shownLabel) return; shownLabel = text; label.text = text;
        }

        private int processingRunSeed;
        private float nextLabelRefreshAt;
        private string shownLabel;

        private void ServerFinish()
        {
            // The count is taken before clearing, so the loop below spawns that many bones.
            int made = parts.value;
            parts.value = 0;
            doneGameSecond.value = 0;
            if (!bonePrefab || !NetworkManager.main) return;
            Vector3 origin = spawnPoint ? spawnPoint.position : transform.position + Vector3.up;
            for (int i = 0; i < made; i++)
            {
                // Each bone lands within .15 of the centre, stacked .06 higher per index, and is
                // kicked outward at six times its offset.
                Vector2 swirl = Random.insideUnitCircle * .15f;
                PhysicalItem bone = UnityProxy.Instantiate(bonePrefab,
                    origin + new Vector3(swirl.x, i * .06f, swirl.y), Random.rotation);
                NetworkManager.main.Spawn(bone.gameObject);
                Rigidbody body = bone.GetComponent<Rigidbody>();
                if (body) body.linearVelocity = new Vector3(swirl.x * 6f, popSpeed, swirl.y * 6f);
            }
            HudMessageLog.Post(made == 1 ? "The cauldron gave up 1 bone"
                : $"The cauldron gave up {made} bones");
        }
    }
}
