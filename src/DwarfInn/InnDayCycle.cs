/*
 * Runs the day's sleep flow on the server each frame. Update first advances collapse wakes and bed
 * animations, then turns queued voluntary sleep requests into bed transitions. After that it does
 * one of three things: during the forced-sleep minutes it forces sleep on everyone; on the first
 * frame after that window it wakes them all; otherwise it keeps sleepers asleep and skips the run
 * ahead once every living playable player has slept through the blackout fade. Waking hands
 * players to bed or collapse animations that finish in later frames. While spawned, a global
 * interaction lock refuses cleanup work after the cleanup deadline, and the clock properties turn
 * the run's current phase into in-game minutes through the plan's window for that phase.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Gameplay;
using Interaction;
using Player;
using Physical;

namespace DwarfInn
{
    /// <summary>
    /// Authoritatively follows the day timeline and owns every participant's sleep.
    /// A player may fall asleep voluntarily once the plan allows it.  Forced sleep
    /// collapses players who are still awake.  Once everyone is asleep, the clock
    /// skips ahead to the forced-sleep time.
    /// </summary>
    public sealed class InnDayCycle : global::PurrNet.NetworkBehaviour
    {
        [SerializeField] private RunController run;
        [SerializeField] private DwarfInnDayPlan plan;
        [SerializeField] private InnLedger ledger;

        /// <summary>
        /// Players this component has put to sleep and re-checks every frame; WakeForcedSleepers
        /// empties it.
        /// </summary>
        private readonly List<NetworkPlayer> sleepingPlayers = new List<NetworkPlayer>(4);
        /// <summary>
        /// Per player, the Time.time before which a forced collapse is not yet ragdolled; it is set
        /// to now plus CollapseWakeSeconds when the collapse starts.
        /// </summary>
        private readonly Dictionary<NetworkPlayer, float> collapseAt = new Dictionary<NetworkPlayer, float>(4);
        /// <summary>
        /// Per player, the Time.time at which a collapse wake finishes and UpdateCollapseWakes
        /// clears the sleep flags.
        /// </summary>
        private readonly Dictionary<NetworkPlayer, float> collapseWakeAt = new Dictionary<NetworkPlayer, float>(4);
        /// <summary>
        /// Scratch list reused every frame, because keys cannot be removed from collapseWakeAt
        /// while it is being enumerated.
        /// </summary>
        private readonly List<NetworkPlayer> completedCollapseWakes = new List<NetworkPlayer>(4);
        /// <summary>
        /// Voluntary sleep requests, turned into bed transitions on the next server Update.
        /// </summary>
        private readonly List<PendingSleep> pendingSleepers = new List<PendingSleep>(4);
        private readonly List<BedTransition> bedTransitions = new List<BedTransition>(4);
        private bool forcedSleepActive;
        /// <summary>
        /// -1 means not timing; otherwise the unscaled time at which all living players were first
        /// seen asleep.
        /// </summary>
        private float allAsleepSince = -1f;
        /// <summary>
        /// The previous frame's deadline state, so cleanup items are dropped only on the frame the
        /// deadline is first passed.
        /// </summary>
        private bool wasPastCleanupDeadline;
        /// <summary>
        /// The installed delegate is kept so OnDespawned can tell whether the global lock is still
        /// this one.
        /// </summary>
        private System.Func<NetworkInteraction, string> cleanupLock;
        public const string CleanupLockedText = "Too late — the day's cleanup is over.";
        /// <summary>
        /// Going to bed, the lerp waits SitAnimationSeconds and then runs for LieAnimationSeconds.
        /// Waking reverses it over LieAnimationSeconds and finishes after both, 7.966 s in total.
        /// </summary>
        private const float SitAnimationSeconds = 2.233f;
        private const float LieAnimationSeconds = 5.733f;
        /// <summary>
        /// Serves both as the delay before a forced collapse ragdolls and as the length of a
        /// collapse wake.
        /// </summary>
        private const float CollapseWakeSeconds = 2.633f;

        /// <summary>
        /// Raised by WakeForcedSleepers after all tracked sleepers have been woken.
        /// </summary>
        public event Action SleepEndedOnServer;

        /// <summary>
        /// Bed positions worked out by ServerQueueVoluntarySleep: edge is where the player sits,
        /// lying is where they lie.
        /// </summary>
        public struct PendingSleep
        {
            public NetworkPlayer player;
            public Vector3 edge;
            public Vector3 lying;
            public Quaternion rotation;
        }

        /// <summary>
        /// A bed animation in progress; waking reverses its direction, and startedAt is reset when
        /// that happens.
        /// </summary>
        public struct BedTransition
        {
            public NetworkPlayer player;
            public Vector3 edge;
            public Vector3 lying;
            public Quaternion rotation;
            public float startedAt;
            public bool waking;
        }

        public RunController Run => run;
        public DwarfInnDayPlan Plan => plan;
        public InnLedger Ledger => ledger;
        /// <summary>
        /// False whenever run or plan is missing or the run is not Running.
        /// </summary>
        public bool CanSleepVoluntarilyNow => run && plan && run.State == RunState.Running &&
                                              plan.CanSleepVoluntarily(MinutesFromDayStart);

        private void Awake()
        {
            // Fallback lookups only; plan is never looked up, so it must be assigned in the
            // inspector.
            if (!run) run = FindFirstObjectByType<RunController>();
            if (!ledger) ledger = FindFirstObjectByType<InnLedger>();
        }

        protected override void OnSpawned()
        {
            cleanupLock = CleanupLock;
            // NetworkInteraction.Lock is a single static slot, so this replaces any lock installed
            // before.
            NetworkInteraction.Lock = cleanupLock;
            if (!run) return;
            run.DayChanged += OnDayChanged;
        }

        protected override void OnDespawned()
        {
            // Clears the lock only if no other component has replaced it since.
            if (NetworkInteraction.Lock == cleanupLock) NetworkInteraction.Lock = null;
            if (run) run.DayChanged -= OnDayChanged;
        }

        public bool IsPastCleanupDeadline => run && plan && run.State == RunState.Running && HasClock &&
                                             IsPastDeadline(MinutesFromDayStart, plan.CleanupDeadlineMinute);

        /// <summary>
        /// Returning null lets the interaction go ahead; returning text refuses it and gives the
        /// reason.
        /// </summary>
        private string CleanupLock(NetworkInteraction target) =>
            IsPastCleanupDeadline && IsCleanupTarget(target) ? CleanupLockedText : null;

        public static bool IsPastDeadline(float minutesFromDayStart, int deadlineMinute)
        {
            // Inclusive: at minute 600.0 with a deadline of 600 the deadline has passed.
            return minutesFromDayStart >= deadlineMinute;
        }

        public static bool IsCleanupTarget(NetworkInteraction target)
        {
            // Cleanup targets are cleanables, anything under a disposal item or detached body
            // part, and ragdoll handles of dead bodies that are not players.
            if (!target) return false;
            if (target is Cleanable) return true;
            if (target.GetComponentInParent<DisposalItem>() || target.GetComponentInParent<DetachedBodyPart>()) return true;
            if (!(target is RagdollHandle)) return false;
            var body = target.GetComponentInParent<NetworkHealth>();
            return body && body.IsDead && !NetworkHealth.IsPlayerTarget(body.transform);
        }

        // Once the cleanup deadline passes, carried cleanup items are dropped on the server.
        private static void ServerDropCleanupItems()
        {
            foreach (var player in NetworkPlayer.LivePlayers)
            {
                // Only the held item is checked here, not a dragged one.
                var holder = player ? player.GetComponent<InteractionController>() : null;
                var item = holder ? holder.HeldItem : null;
                if (item && IsCleanupTarget(item)) item.ServerDrop(holder);
            }
        }

        private void OnDayChanged()
        {
            // A new day cancels any all-asleep countdown in progress.
            allAsleepSince = -1f;
            if (isServer && ledger) ledger.ServerBeginDay();
        }

        private void Update()
        {
            // Clients do nothing. Collapse wakes and bed transitions advance before the plan and
            // run checks, so they still finish if either reference is missing.
            if (!isServer) return;
            UpdateCollapseWakes();
            UpdateBedTransitions();
            if (!plan || !run) return;
            // Queued requests are applied before the state check; if the run has stopped, the
            // branch below then wakes these new sleepers at once.
            ProcessPendingSleepers();

            if (run.State != RunState.Running)
            {
                allAsleepSince = -1f;
                // Leaving the Running state wakes every tracked sleeper and clears the forced
                // flag.
                if (forcedSleepActive || sleepingPlayers.Count > 0)
                {
                    forcedSleepActive = false;
                    WakeForcedSleepers();
                }
                return;
            }

            bool pastDeadline = IsPastCleanupDeadline;
            // Runs only on the rising edge of the deadline.
            if (pastDeadline && !wasPastCleanupDeadline) ServerDropCleanupItems();
            wasPastCleanupDeadline = pastDeadline;

            // For the whole forced window, each living playable player is forced asleep every
            // frame, so players who join or recover mid-window also collapse.
            if (plan.IsForcedSleepMinute(MinutesFromDayStart))
            {
                forcedSleepActive = true;
                EnsurePlayersAreSleeping();
                return;
            }

            // First frame after the forced-sleep window ends: everyone is woken and sleep
            // maintenance waits until the next frame. A skip that lands a tick short of the window
            // is still before it, not after.
            if (forcedSleepActive && !plan.CanSleepVoluntarily(MinutesFromDayStart))
            {
                forcedSleepActive = false;
                WakeForcedSleepers();
                return;
            }

            // Outside forced sleep, tracked sleepers are kept asleep or dropped, and then the
            // all-asleep skip is checked.
            MaintainSleepingPlayers();
            SkipAheadOnceEveryoneIsAsleep();
        }

        private void SkipAheadOnceEveryoneIsAsleep()
        {
            int living = 0, sleeping = 0;
            foreach (var player in NetworkPlayer.LivePlayers)
            {
                // Only living players in a playable role count towards the quorum.
                if (!player || !player.IsPlayableRole || player.IsDead) continue;
                living++;
                if (player.IsSleeping) sleeping++;
            }

            var phase = run.CurrentPhase;
            // Any failed condition cancels the countdown, so it must hold without a break for the
            // full fade.
            if (phase == null || !EveryoneIsAsleep(living, sleeping) ||
                !plan.CanSleepVoluntarily(MinutesFromDayStart))
            {
                allAsleepSince = -1f;
                return;
            }

            if (allAsleepSince < 0f) allAsleepSince = Time.unscaledTime;
            // With a 2 s BlackoutFadeSeconds, the skip happens on the first frame at least 2
            // unscaled seconds after everyone fell asleep.
            if (Time.unscaledTime - allAsleepSince < plan.BlackoutFadeSeconds) return;

            allAsleepSince = -1f;
            // Skips by the gap between now and ForcedSleepTime: if ForcedSleepTime is 300 s into
            // the phase and 120 s have passed, the run skips 180 s. Forced sleep then starts at
            // once.
            run.ServerSkipAhead(plan.SecondsFromPhaseStart(phase.id, plan.ForcedSleepTime) -
                                run.PhaseElapsedSeconds);
            forcedSleepActive = true;
            EnsurePlayersAreSleeping();
        }

        /// <summary>
        /// With zero living players this is false, so an empty session never skips; (3, 3) is true
        /// and (3, 2) is false.
        /// </summary>
        public static bool EveryoneIsAsleep(int living, int asleep) => living > 0 && asleep >= living;

        public bool ServerQueueVoluntarySleep(NetworkPlayer player, Transform sleepAnchor)
        {
            if (!isServer || !CanSleepVoluntarilyNow || !player || player.IsDead ||
                !player.IsPlayableRole || player.IsSleeping || !sleepAnchor) return false;
            // A player who is already queued is refused, so a duplicate request returns false.
            for (int i = 0; i < pendingSleepers.Count; i++)
                if (pendingSleepers[i].player == player) return false;
            // The edge is 0.65 in front of the anchor and 0.74 below it, floored at 0. With the
            // anchor at y 0.5, edge.y is 0 and lying stays at y 0.5.
            var edge = sleepAnchor.position + sleepAnchor.forward * 0.65f;
            edge.y = Mathf.Max(0f, sleepAnchor.position.y - 0.74f);
            var lying = new Vector3(edge.x, sleepAnchor.position.y, edge.z);
            pendingSleepers.Add(new PendingSleep
            {
                player = player,
                edge = edge,
                lying = lying,
                rotation = sleepAnchor.rotation
            });
            return true;
        }

        private void ProcessPendingSleepers()
        {
            // Every entry is consumed here: invalid players are skipped, and the list is cleared
            // at the end either way.
            for (int i = 0; i < pendingSleepers.Count; i++)
            {
                var pending = pendingSleepers[i];
                if (!pending.player || pending.player.IsDead || !pending.player.IsPlayableRole) continue;
                var controller = pending.player.GetComponent<InteractionController>();
                // The player is moved both through the interaction controller and straight on the
                // transform, so they reach the bed edge even without a controller.
                if (controller) controller.ServerPlaceAt(pending.edge, pending.rotation, true);
                pending.player.transform.SetPositionAndRotation(pending.edge, pending.rotation);
                bedTransitions.Add(new BedTransition
                {
                    player = pending.player,
                    edge = pending.edge,
                    lying = pending.lying,
                    rotation = pending.rotation,
                    startedAt = Time.time
                });
                // Voluntary sleep is not forced, so it never collapses or ragdolls the player.
                PutPlayerToSleep(pending.player);
            }
            pendingSleepers.Clear();
        }

        private void EnsurePlayersAreSleeping()
        {
            foreach (var player in NetworkPlayer.LivePlayers)
            {
                if (!player || player.IsDead || !player.IsPlayableRole) continue;
                PutPlayerToSleep(player, true);
            }
        }

        private void PutPlayerToSleep(NetworkPlayer player, bool forced = false)
        {
            if (!player) return;
            // Interactions are cancelled and items dropped only on the first transition to sleep.
            // A dragged item is dropped only if it is not also the held item, so it is not dropped
            // twice.
            if (!player.IsSleeping)
            {
                var controller = player.GetComponent<InteractionController>();
                if (controller)
                {
                    controller.ServerCancelActiveInteraction();
                    if (controller.DraggedItem && controller.DraggedItem != controller.HeldItem)
                        controller.DraggedItem.ServerDrop(controller);
                    if (controller.HeldItem) controller.HeldItem.ServerDropForSleep(controller, player.transform.position);
                }
            }
            if (!sleepingPlayers.Contains(player)) sleepingPlayers.Add(player);
            // Only players still awake collapse; players already asleep in bed keep their bed
            // pose.
            if (forced && !player.IsSleeping)
            {
                player.ServerSetCollapseSleeping(true);
                collapseAt[player] = Time.time + CollapseWakeSeconds;
            }
            player.ServerSetSleeping(true);

            // Repeated calls from Ensure or Maintain ragdoll the player once the delay has run
            // out, or at once if no timer exists. Forced at t = 10, the ragdoll happens on the
            // first call at t ≥ 12.633.
            if (player.IsCollapseSleeping &&
                (!collapseAt.TryGetValue(player, out float until) || Time.time >= until))
            {
                var body = player.GetComponent<NetworkRagdoll>();
                if (body && !body.IsRagdolled) body.SetRagdolled(true);
            }
        }

        private void MaintainSleepingPlayers()
        {
            // Walks backwards so RemoveAt does not skip entries.
            for (int i = sleepingPlayers.Count - 1; i >= 0; i--)
            {
                var player = sleepingPlayers[i];
                if (!player)
                {
                    sleepingPlayers.RemoveAt(i);
                }
                else if (player.IsDead)
                {
                    // Dead players leave sleep tracking and have both sleep flags cleared.
                    player.ServerSetSleeping(false);
                    player.ServerSetCollapseSleeping(false);
                    collapseAt.Remove(player);
                    sleepingPlayers.RemoveAt(i);
                }
                else PutPlayerToSleep(player);
            }
        }

        private void UpdateBedTransitions()
        {
            for (int i = bedTransitions.Count - 1; i >= 0; i--)
            {
                var transition = bedTransitions[i];
                var player = transition.player;
                // Destroyed, dead or collapsed players abandon the bed animation without moving.
                if (!player || player.IsDead || player.IsCollapseSleeping)
                {
                    bedTransitions.RemoveAt(i);
                    continue;
                }

                float elapsed = Time.time - transition.startedAt;
                // Waking completes 7.966 s after it started, with the player snapped to the bed
                // edge and sleep flags cleared.
                if (transition.waking && elapsed >= SitAnimationSeconds + LieAnimationSeconds)
                {
                    player.transform.SetPositionAndRotation(transition.edge, transition.rotation);
                    player.ServerSetSleeping(false);
                    player.ServerSetWakingFromBed(false);
                    bedTransitions.RemoveAt(i);
                    continue;
                }

                // Going to bed, amount stays 0 for 2.233 s and then eases to 1 by 7.966 s; at 5.1
                // s, (5.1 − 2.233) / 5.733 ≈ 0.5 places the player halfway. Waking eases from 1 to
                // 0 over the first 5.733 s.
                float amount = transition.waking
                    ? 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / LieAnimationSeconds))
                    : Mathf.SmoothStep(0f, 1f,
                        Mathf.Clamp01((elapsed - SitAnimationSeconds) / LieAnimationSeconds));
                player.transform.SetPositionAndRotation(
                    Vector3.Lerp(transition.edge, transition.lying, amount), transition.rotation);
            }
        }

        private void UpdateCollapseWakes()
        {
            if (collapseWakeAt.Count == 0) return;
            completedCollapseWakes.Clear();
            foreach (var wake in collapseWakeAt)
            {
                var player = wake.Key;
                // A wake ends at its deadline, or early if the player died; destroyed keys are
                // removed too.
                if (!player || player.IsDead || Time.time >= wake.Value)
                {
                    if (player)
                    {
                        player.ServerSetSleeping(false);
                        player.ServerSetCollapseSleeping(false);
                        player.ServerSetWakingFromCollapse(false);
                    }
                    completedCollapseWakes.Add(player);
                }
            }
            foreach (var player in completedCollapseWakes) collapseWakeAt.Remove(player);
        }

        private void WakeForcedSleepers()
        {
            // Queued requests that were not yet processed are dropped rather than applied after
            // waking.
            pendingSleepers.Clear();
            for (int i = 0; i < sleepingPlayers.Count; i++)
            {
                if (sleepingPlayers[i]) WakePlayer(sleepingPlayers[i]);
            }
            sleepingPlayers.Clear();
            // collapseWakeAt is left alone, so collapse wakes already running go on finishing in
            // UpdateCollapseWakes.
            collapseAt.Clear();
            SleepEndedOnServer?.Invoke();
        }

        private void WakePlayer(NetworkPlayer player)
        {
            int transitionIndex = bedTransitions.FindIndex(t => t.player == player);
            // A player in bed runs the bed animation in reverse, and sleep is cleared only when
            // UpdateBedTransitions finishes it.
            if (transitionIndex >= 0 && !player.IsDead)
            {
                var transition = bedTransitions[transitionIndex];
                transition.waking = true;
                transition.startedAt = Time.time;
                bedTransitions[transitionIndex] = transition;
                player.ServerSetWakingFromBed(true);
                return;
            }
            // A collapsed player is un-ragdolled and given CollapseWakeSeconds before their flags
            // clear.
            if (player.IsCollapseSleeping && !player.IsDead)
            {
                var body = player.GetComponent<NetworkRagdoll>();
                if (body) body.SetRagdolled(false);
                player.ServerSetWakingFromCollapse(true);
                collapseWakeAt[player] = Time.time + CollapseWakeSeconds;
                collapseAt.Remove(player);
                return;
            }
            // Any other sleeper, dead ones included, wakes at once.
            player.ServerSetSleeping(false);
            player.ServerSetCollapseSleeping(false);
            collapseAt.Remove(player);
            var ragdoll = player.GetComponent<NetworkRagdoll>();
            if (ragdoll && !player.IsDead) ragdoll.SetRagdolled(false);
        }

        /// <summary>Authoritative minutes since the active day's start.</summary>
        public float MinutesFromDayStart
        {
            get
            {
                // A benchmark's fixed clock minute is turned into minutes from the day start and
                // wrapped into [0, MinutesPerDay); a fixed minute 60 before the day start gives
                // MinutesPerDay − 60.
                if (InnPerformanceBenchmark.FixedClockMinute.HasValue && plan)
                {
                    return Mathf.Repeat(
                        InnPerformanceBenchmark.FixedClockMinute.Value - plan.DayStartClockMinute, DwarfInnDayPlan.MinutesPerDay);
                }
                // -1 means no clock; HasClock and ClockText depend on this value.
                if (!run || !plan) return -1f;
                var phase = run.CurrentPhase;
                if (phase == null || !plan.TryGetWindow(phase.id, out var w)) return -1f;
                float phaseProgress = run.PhaseProgress;
                float minute = plan.ResolveMinute(w, phaseProgress);
                // Inside the window the plan's mapping is used directly. In overtime, 30 s past
                // the span at 2 real seconds per game minute adds 15 minutes, capped at
                // MinutesPerDay.
                if (phaseProgress < 1f) return minute;
                // Past the authored window, overtime keeps extending the clock up to a full day.
                return Mathf.Min(DwarfInnDayPlan.MinutesPerDay, minute +
                    Mathf.Max(0f, run.PhaseElapsedSeconds - run.PhaseSpanSeconds) / plan.RealSecondsPerGameMinute);
            }
        }

        /// <summary>Continuous game time across days, in seconds.</summary>
        public double MonotonicGameSeconds =>
            run && HasClock ? (run.DayIndex - 1) * 86400d + MinutesFromDayStart * 60d : 0d;

        /// <summary>In-game seconds per real second; zero while the run is not running.</summary>
        public float EffectiveClockRate
        {
            get
            {
                if (!run || !plan || run.State != RunState.Running || !HasClock || run.PhaseSpanSeconds <= 0f)
                    return 0f;
                var phase = run.CurrentPhase;
                if (phase == null || !plan.TryGetWindow(phase.id, out var w)) return 0f;
                // A central difference over ±0.01 real seconds of phase progress, clamped so both
                // samples stay inside [0, 1]. A span of 0.01 game minutes gives 0.6 / 0.02 = 30
                // game seconds per real second.
                float delta = 0.01f / run.PhaseSpanSeconds;
                float progress = Mathf.Clamp(run.PhaseProgress, delta, 1f - delta);
                float span = plan.ResolveMinute(w, progress + delta) - plan.ResolveMinute(w, progress - delta);
                return Mathf.Max(0f, span * 60f / 0.02f);
            }
        }

        /// <summary>
        /// Relies on MinutesFromDayStart returning -1 when no window applies.
        /// </summary>
        public bool HasClock => MinutesFromDayStart >= 0f;
        public int ClockMinute => plan
            ? DwarfInnDayPlan.ClockMinuteOf(plan.DayStartClockMinute, Mathf.Max(0f, MinutesFromDayStart)) : 0;
        public string ClockText => HasClock ? DwarfInnDayPlan.FormatClock(ClockMinute) : "--:--";

        /// <summary>Normalized progress through the current sleep window.</summary>
        public bool TryGetSleepProgress(out float progress, out float elapsedSeconds, out float durationSeconds)
        {
            // These defaults are what callers get whenever false is returned.
            progress = -1f; elapsedSeconds = 0f; durationSeconds = 0f;
            if (!run || !plan || run.CurrentPhase == null ||
                !plan.TryGetWindow(run.CurrentPhase.id, out var window)) return false;
            return plan.TryGetSleepProgress(window, run.PhaseProgress, out progress,
                                           out elapsedSeconds, out durationSeconds);
        }
    }
}
