/*
 * Runs a server-driven sequence of authored phases, from start through phase transitions to
 * success or failure, and replicates its state to every peer through SyncVars. Only the server
 * writes that state: every mutating method first checks isServer. Clients derive remaining and
 * elapsed time from the replicated start and end ticks. The controller asks its objective
 * controller for a result and feeds objective results, timer expiry and manual calls into
 * TryTransition. TryTransition uses RunRules to pick an authored transition from the
 * RunDefinition's ordered phases, or falls back to the next phase. SocketRequirement is one such
 * objective, checking what occupies an item socket.
 */
using Cysharp.Threading.Tasks;
using Physical;
using Player;
using PurrNet;
using Session;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Scripting;

#region controller: starts after players confirm, advances generically
namespace Gameplay
{
    /// <summary>
    /// Clients only read the replicated values below and receive the events raised from their
    /// change callbacks.
    /// </summary>
    [Preserve]
    public sealed class RunController : NetworkBehaviour
    {
        [SerializeField] private RunDefinition definition;
        [SerializeField] private PlayerCountScalingProfile scaling;
        /// <summary>
        /// When unassigned, ServerEvaluateNow treats the group result as Pending, so only timer
        /// expiry or manual calls can move phases.
        /// </summary>
        [SerializeField] private ObjectiveController objectives;
        [SerializeField] private IncidentDirector incidents;
        [Tooltip("Start the moment this controller spawns. Too early for multiplayer: the server reaches it before a joining client's player exists.")]
        [SerializeField] private bool autoStart;
        [Tooltip("Start once every player the session admitted has spawned and reported ready. Off by default: a run is normally begun deliberately at its control station. Turn this on for scenes that have no station, or the run can never begin at all.")]
        [SerializeField] private bool startWhenPlayersReady;
        [Tooltip("Seconds to keep waiting for the expected players before starting with whoever arrived, so one bad join cannot strand everybody in an idle scene.")]
        [SerializeField, Min(0f)] private float readinessTimeout = 20f;
        /// <summary>
        /// Stored as a byte for replication and cast back to RunState by State.
        /// </summary>
        [SerializeField] private SyncVar<byte> state = new SyncVar<byte>((byte)RunState.Idle);
        /// <summary>
        /// A value of -1 means no phase has been entered, so CurrentPhase is null.
        /// </summary>
        [SerializeField] private SyncVar<int> phaseIndex = new SyncVar<int>(-1);
        [SerializeField] private SyncVar<int> dayIndex = new SyncVar<int>(1);
        [SerializeField] private SyncVar<int> runSeed = new SyncVar<int>(0);
        [Tooltip("Absolute tick the current phase began on. Replicated for the same reason the end tick is: a client cannot otherwise work out how far through a phase it is, because the only other ingredient — availableTimeMultiplier — is server-private and stretches every authored duration.")]
        [SerializeField] private SyncVar<uint> phaseStartTick = new SyncVar<uint>(0u);
        /// <summary>
        /// Seconds cut off the phase by ServerSkipAhead. They are added back into elapsed time and
        /// span, so progress jumps forward while the span keeps its full length.
        /// </summary>
        [SerializeField] private SyncVar<float> phaseSkippedSeconds = new SyncVar<float>(0f);
        /// <summary>
        /// Zero marks an untimed phase: RemainingSeconds reads 0 and timer expiry is never checked.
        /// </summary>
        [SerializeField] private SyncVar<uint> phaseEndTick = new SyncVar<uint>(0u);
        [SerializeField] private SyncVar<string> failureReason = new SyncVar<string>(null);
        /// <summary>
        /// Packs category * 10 + variant + 1, with 0 meaning no presentation. For example, category
        /// 3 with variant 2 is stored as 33.
        /// </summary>
        [SerializeField] private SyncVar<int> failurePresentation = new SyncVar<int>(0);
        [SerializeField] private SyncVar<float> incidentFrequency = new SyncVar<float>(1f);
        [Tooltip("Playable party size captured when the run starts. Death never changes run scaling.")]
        [SerializeField] private SyncVar<byte> initialPlayerCount = new SyncVar<byte>(1);
        /// <summary>
        /// Unscaled time of the next allowed evaluation, which throttles ServerEvaluateNow to four
        /// times a second.
        /// </summary>
        private float nextEvaluation;
        /// <summary>
        /// Never replicated, which is why the start and end ticks are.
        /// </summary>
        private float availableTimeMultiplier = 1f;
        private float workDurationMultiplier = 1f;
        /// <summary>
        /// Zero means the readiness wait has not begun. The first TryStartWhenReady call stamps it.
        /// </summary>
        private float waitingSince;
        /// <summary>
        /// Once set, Update stops polling for readiness, even if the run later returns to Idle.
        /// </summary>
        private bool autoStartAttempted;
        private Session.GameSession session;
        /// <summary>
        /// Blocks a second reload while one is already under way. ServerResetRun clears it.
        /// </summary>
        private bool restartRequested;

        public RunState State => (RunState)state.value;
        public int PhaseIndex => phaseIndex.value;
        public int DayIndex => dayIndex.value;
        public int RunSeed => runSeed.value;
        public int InitialPlayerCount => initialPlayerCount.value;
        public float IncidentFrequencyMultiplier => incidentFrequency.value;
        public float WorkDurationMultiplier => workDurationMultiplier;
        /// <summary>
        /// Decodes the packed value. For example, 33 gives category 3 and variant 2, while 0 gives
        /// category 0 and variant -1.
        /// </summary>
        public RunFailureCategory FailureCategory => (RunFailureCategory)(byte)(failurePresentation.value / 10);
        public int FailureVariant => failurePresentation.value % 10 - 1;
        public string FailureReason => failureReason.value ?? string.Empty;
        public RunDefinition Definition => definition;
        /// <summary>
        /// Null before the first phase, after a reset, or without a definition.
        /// </summary>
        public RunPhaseDefinition CurrentPhase => definition && definition.IsValidPhase(PhaseIndex) ? definition.Phases[PhaseIndex] : null;
        public float CurrentPhaseDurationSeconds => definition ? definition.DurationSecondsOf(CurrentPhase) : 0f;
        /// <summary>
        /// Converts the ticks left before the end tick into seconds. For example, end tick 1200 at
        /// synced tick 1000 with a tickDelta of 0.05 gives 10 seconds, floored at 0.
        /// </summary>
        public float RemainingSeconds => State != RunState.Running || phaseEndTick.value <= 0u || !networkManager || networkManager.tickModule == null ? 0f : Mathf.Max(0f, (float)(phaseEndTick.value - networkManager.tickModule.syncedPreciseTick) * networkManager.tickModule.tickDelta);
        /// <summary>
        /// Adds skipped seconds to real elapsed time, so a skip counts as time already spent in the
        /// phase.
        /// </summary>
        public float PhaseElapsedSeconds => State != RunState.Running || phaseStartTick.value <= 0u || !networkManager || networkManager.tickModule == null
                                                ? 0f
                                                : Mathf.Max(0f, (float)(networkManager.tickModule.syncedPreciseTick - phaseStartTick.value) * networkManager.tickModule.tickDelta) + phaseSkippedSeconds.value;
        /// <summary>
        /// For example, a 60-second span with 15 seconds elapsed gives 0.25. Untimed phases read 0.
        /// </summary>
        public float PhaseProgress
        {
            get
            {
                float span = PhaseSpanSeconds;
                return span > 0f ? Mathf.Clamp01(PhaseElapsedSeconds / span) : 0f;
            }
        }
        public float PhaseSpanSeconds
        {
            get
            {
                // An untimed phase, or an end tick that fell below the start tick, has no span.
                if (phaseEndTick.value <= 0u || phaseEndTick.value < phaseStartTick.value || !networkManager || networkManager.tickModule == null)
                    return 0f;
                // A skip moves the end tick earlier by the same amount it adds to skipped seconds,
                // so the span is unchanged. For example, start 1000 and end 2200 at 0.05 gives 60
                // seconds. Skipping 10 seconds moves the end to 2000 and gives 50 + 10 = 60.
                return (phaseEndTick.value - phaseStartTick.value) * networkManager.tickModule.tickDelta + phaseSkippedSeconds.value;
            }
        }
        /// <summary>
        /// Raised on every peer from SyncVar change callbacks. TimerChanged follows only the end
        /// tick, not the start tick or the skipped seconds.
        /// </summary>
        public event Action StateChanged, PhaseChanged, TimerChanged, FailureChanged, DayChanged;

        protected override void OnSpawned()
        {
            state.onChanged += OnStateChanged;
            phaseIndex.onChanged += OnPhaseChanged;
            phaseEndTick.onChanged += OnTimerChanged;
            dayIndex.onChanged += OnDayChanged;
            failureReason.onChanged += OnFailureReasonChanged;
            failurePresentation.onChanged += OnFailurePresentationChanged;
            // Starts before any joining client's player exists, so the readiness path suits
            // multiplayer better.
            if (isServer && autoStart) ServerStartRun();
        }

        /// <summary>
        /// Mirrors the subscriptions made in OnSpawned.
        /// </summary>
        protected override void OnDespawned()
        {
            state.onChanged -= OnStateChanged;
            phaseIndex.onChanged -= OnPhaseChanged;
            phaseEndTick.onChanged -= OnTimerChanged;
            dayIndex.onChanged -= OnDayChanged;
            failureReason.onChanged -= OnFailureReasonChanged;
            failurePresentation.onChanged -= OnFailurePresentationChanged;
        }

        private void Update()
        {
            // Readiness is polled every frame, but only while Idle and only until one start
            // attempt has fired.
            if (isServer && State == RunState.Idle && startWhenPlayersReady && !autoStartAttempted) TryStartWhenReady();
            // Uses unscaled time, so a zero timeScale does not stop objective or timer checks.
            if (!isServer || State != RunState.Running || Time.unscaledTime < nextEvaluation) return;
            nextEvaluation = Time.unscaledTime + .25f;
            ServerEvaluateNow();
        }

        /// <summary>Players who can actually keep a run going, i.e. the ones that spawned and reported ready.</summary>
        public static int ReadyPlayerCount() =>
            NetworkPlayer.LivePlayers.Count(player => player && player.Role == SessionRole.Player &&
                                                      player.IdentityReady &&
                                      (player.gameObject.scene.name != "DwarfInn" || player.InnArrivalReady));

        /// <summary>
        /// At least one ready player is always required. Otherwise the run starts once everyone
        /// expected is ready or the timeout has passed. For example, 2 of 3 ready after 21 seconds
        /// with a 20-second timeout starts the run.
        /// </summary>
        public static bool ShouldStart(int readyPlayers, int expectedPlayers, float waitedSeconds, float timeoutSeconds) =>
            readyPlayers > 0 && (readyPlayers >= expectedPlayers || waitedSeconds >= timeoutSeconds);

        private void TryStartWhenReady()
        {
            if (!session) session = FindFirstObjectByType<GameSession>();
            // The wait clock begins on the first poll, not at spawn.
            if (waitingSince <= 0f) waitingSince = Time.unscaledTime;
            // Without a session the run expects a single player.
            int expected = session ? session.ExpectedPlayerCount : 1;
            // In the DwarfInn scene this early return runs before the timeout test. Any
            // identity-ready playable player whose inn arrival is not yet ready therefore holds
            // the start regardless of how long the wait has been.
            if (gameObject.scene.name == "DwarfInn" &&
                NetworkPlayer.LivePlayers.Any(player => player && player.IsPlayableRole &&
                    player.IdentityReady && !player.InnArrivalReady))
                return;
            if (!ShouldStart(ReadyPlayerCount(), expected, Time.unscaledTime - waitingSince, readinessTimeout)) return;
            // Set before starting, so a ServerStartRun that returns early is not retried.
            autoStartAttempted = true;
            ServerStartRun();
        }

        /// <summary>Re-evaluates current state immediately; host also runs this continuously.</summary>
        public void ServerEvaluateNow()
        {
            if (!isServer || State != RunState.Running) return;
            objectives?.ServerEvaluate(this);
            // A phase with no objective group is still passed through, letting the objective
            // controller decide the result for a null group.
            RequirementResult result = objectives ? objectives.GetGroupResult(CurrentPhase?.objectiveGroup) : RequirementResult.Pending;
            // Failure is checked before success, and the timer only after neither objective result
            // produced a transition. Objective triggers have no next-phase fallback, so an
            // unmatched result falls through to the timer check.
            if (result == RequirementResult.Failed && TryTransition(RunTransitionTrigger.ObjectivesFailed)) return;
            if (result == RequirementResult.Met && TryTransition(RunTransitionTrigger.ObjectivesMet)) return;
            if (phaseEndTick.value > 0u && RemainingSeconds <= 0f) TryTransition(RunTransitionTrigger.TimerExpired);
        }

        public void ServerStartRun(int seed = 0)
        {
            // Does nothing without a definition that has phases.
            if (!isServer || !definition || definition.Phases.Count == 0) return;
            // Resetting first clears the previous run's timers, failure data, objectives and
            // incident director.
            ServerResetRun();
            // Counts live players with the Player role, clamped to between 1 and MaxPlayers. This
            // count drives every scaling value below.
            int players = Mathf.Clamp(NetworkPlayer.LivePlayers.Count(x => x.Role == SessionRole.Player), 1, GameSession.MaxPlayers);
            // Captured once here, so deaths later in the run never change scaling.
            initialPlayerCount.value = (byte)players;
            PlayerCountScalingValues values = scaling ? scaling.Resolve(players) : PlayerCountScalingValues.Default;
            incidentFrequency.value = values.incidentFrequencyMultiplier;
            availableTimeMultiplier = values.availableTimeMultiplier;
            workDurationMultiplier = values.workDurationMultiplier;
            // Random.Range with int bounds excludes the maximum and never returns 0, so a zero
            // seed can only ever mean "pick one".
            runSeed.value = seed != 0 ? seed : UnityEngine.Random.Range(1, int.MaxValue);
            // State must be Running and phase 0 entered before the authored initial skip, because
            // ServerSkipAhead requires both a running state and a set end tick.
            state.value = (byte)RunState.Running; EnterPhase(0);
            // Start time, like every later day, is a tuning value instead of a hard-coded constant.
            if (definition.Timing != null) ServerSkipAhead(definition.Timing.InitialPhaseElapsedSeconds(definition.Phases[0].id));
            // Incidents begin only after the first phase has been entered and skipped ahead.
            incidents?.ServerBegin(this);
        }

        public void ServerResetRun()
        {
            if (!isServer) return;
            // The incident director is reset before the run fields are cleared, and objectives are
            // reset last.
            incidents?.ServerResetDirector();
            state.value = (byte)RunState.Idle;
            phaseIndex.value = -1;
            dayIndex.value = definition ? definition.StartingDay : 1;
            phaseSkippedSeconds.value = 0f;
            phaseStartTick.value = 0;
            phaseEndTick.value = 0;
            initialPlayerCount.value = 1;
            // Set to empty rather than null. FailureReason reports empty for either.
            failureReason.value = string.Empty;
            failurePresentation.value = 0;
            restartRequested = false;
            availableTimeMultiplier = 1f;
            workDurationMultiplier = 1f;
            objectives?.ServerResetObjectives(this);
        }

        /// <summary>
        /// Uses an authored Manual transition, or otherwise moves to the next phase.
        /// </summary>
        public void ServerAdvancePhase() { if (isServer) TryTransition(RunTransitionTrigger.Manual); }

        /// <summary>Authority-only helper for combining a controlled stop with authored time.</summary>
        public void ServerAdvancePhase(float alreadyElapsedSeconds)
        {
            if (!isServer) return;
            // Without a tick module or a positive elapsed value, this is a plain manual advance.
            if (!networkManager || networkManager.tickModule == null || alreadyElapsedSeconds <= 0f) { TryTransition(RunTransitionTrigger.Manual); return; }
            // Tick-scale time prevents balance changes from silently regaining seconds.
            uint now = networkManager.tickModule.localTick;
            // Converts seconds to ticks. For example, 3 seconds at 0.05 is 60 ticks.
            uint elapsedTicks = (uint)Mathf.Max(0, Mathf.RoundToInt(alreadyElapsedSeconds / networkManager.tickModule.tickDelta));
            // Backdates the next phase's start. At local tick 1000 the phase starts at 940, so a
            // 60-second phase has 57 seconds left. If the elapsed ticks reach the current tick,
            // start tick 1 is used, because 0 would mean "now".
            TryTransition(RunTransitionTrigger.Manual, elapsedTicks < now ? now - elapsedTicks : 1u);
        }

        public bool ServerSetPhase(int index)
        {
            // Jumps directly to a phase without advancing the day, quota periods or authored
            // transitions.
            if (!isServer || State != RunState.Running || !definition || !definition.IsValidPhase(index)) return false;
            EnterPhase(index); return true;
        }

        public void ServerAdjustTimer(float seconds)
        {
            if (!isServer || phaseEndTick.value == 0u || !networkManager || networkManager.tickModule == null) return;
            // Positive seconds extend the phase and negative seconds shorten it. For example, +5
            // seconds at 0.05 adds 100 ticks.
            int deltaTicks = Mathf.RoundToInt(seconds / networkManager.tickModule.tickDelta);
            // Never moves the end before the current local tick. Skipped seconds are left alone,
            // so the span changes with it.
            phaseEndTick.value = (uint)Mathf.Max(networkManager.tickModule.localTick, (int)phaseEndTick.value + deltaTicks);
        }

        public void ServerSkipAhead(float seconds)
        {
            if (!isServer || State != RunState.Running || phaseEndTick.value == 0u || seconds <= 0f ||
                !networkManager || networkManager.tickModule == null) return;
            // Limits the skip to what remains of the phase.
            float skip = Mathf.Min(seconds, RemainingSeconds);
            // Rounds the skip up to whole ticks but never past the end tick. For example, 10
            // seconds at 0.05 is 200 ticks.
            uint skippedTicks = (uint)Mathf.Min((float)(phaseEndTick.value - networkManager.tickModule.localTick), Mathf.CeilToInt(skip / networkManager.tickModule.tickDelta));
            // Accumulates across repeated skips within the phase and is zeroed when the next phase
            // is entered.
            phaseSkippedSeconds.value += skippedTicks * networkManager.tickModule.tickDelta;
            phaseEndTick.value -= skippedTicks;
        }

        public void ServerSucceed() { if (isServer) Finish(RunState.Succeeded); }
        /// <summary>
        /// A category of Other yields no presentation variant.
        /// </summary>
        public void ServerFail(string reason = null, RunFailureCategory category = RunFailureCategory.Other) { if (isServer) Finish(RunState.Failed, reason, category); }

        /// <summary>Host-only, authority-validated request for Play Again after a loss.</summary>
        public bool CanRestart => isServer && CanRequestRestart(State, true, restartRequested, true);
        /// <summary>
        /// Play Again is offered only after a failure, never during a running run.
        /// </summary>
        public void RequestPlayAgain() { if (isServer && State == RunState.Failed) ServerRestartScene(false); }

        /// <summary>Host-only Quit-menu request. Unlike Play Again it is deliberately
        /// permitted while the confirmation may itself be resolving an unusual state.</summary>
        public bool RequestRestart() => isServer && ServerRestartScene(true);

        private bool ServerRestartScene(bool allowRunning)
        {
            // Rejects restarts when not the host, after a request already made, or in the wrong
            // state.
            if (!CanRequestRestart(State, isServer, restartRequested, allowRunning))
                return false;
            var scenes = networkManager ? networkManager.sceneModule : null;
            Scene activeScene = SceneManager.GetActiveScene();
            string gameplayScene = activeScene.IsValid() ? activeScene.name : null;
            // Needs the networked scene module and a valid active scene name to reload.
            if (scenes == null || string.IsNullOrEmpty(gameplayScene))
            {
                Debug.LogError("Restart could not reload the run because synchronized scene loading is unavailable.", this);
                return false;
            }

            // Marked before loading starts, so concurrent requests are refused.
            restartRequested = true;
            var flow = FindFirstObjectByType<Creator.SceneFlow>();
            if (flow)
            {
                // A scene flow, when present, takes over the reload, and true is returned without
                // waiting for it.
                flow.ReloadGameplayAsync(gameplayScene).Forget();
                return true;
            }

            // Otherwise the active scene is reloaded through the networked scene module in single
            // mode.
            if (scenes.LoadSceneAsync(gameplayScene, LoadSceneMode.Single) != null)
                return true;
            // Cleared again so a later request can retry.
            restartRequested = false;
            Debug.LogError($"Restart could not begin loading scene '{gameplayScene}'.", this);
            return false;
        }

        public static bool CanRequestRestart(Gameplay.RunState state, bool isHost,
                                             bool alreadyRequested, bool allowRunning = false)
        {
            // Succeeded and Idle never qualify. Running qualifies only when allowRunning is true.
            return isHost && !alreadyRequested &&
                   (state == Gameplay.RunState.Failed ||
                    (allowRunning && state == Gameplay.RunState.Running));
        }

        private bool TryTransition(RunTransitionTrigger trigger, uint startTick = 0)
        {
            // Before the first phase there is nothing to leave.
            RunPhaseDefinition phase = CurrentPhase; if (phase == null) return false;
            // The timer-expiry case has no natural wrapper, and its own deadline is the
            // correct carry-over point so timing jitter cannot accumulate forever.
            if (startTick == 0 && trigger == RunTransitionTrigger.TimerExpired) startTick = phaseEndTick.value;
            // An authored transition for the trigger always wins over the next-phase fallback.
            if (RunRules.TryFindTransition(phase.transitions, trigger, out RunTransition transition))
            {
                // The day advances before the outcome is applied, so finishing from a day-ending
                // phase still counts the day.
                if (phase.advancesDayOnExit) dayIndex.value++;
                // Quota periods advance only when the transition asks for it, and before any
                // finish or phase entry.
                if (transition.advanceQuotaPeriod) objectives?.ServerAdvanceQuotaPeriods();
                switch (transition.outcome)
                {
                    case RunTransitionOutcome.Success: Finish(RunState.Succeeded); break;
                    case RunTransitionOutcome.Failure: Finish(RunState.Failed); break;
                    // A target phase out of range makes EnterPhase finish the run as a success.
                    default: EnterPhase(transition.targetPhase, startTick); break;
                }
                return true;
            }
            // Only Manual and TimerExpired fall back to the next phase. On the last phase this
            // returns false and the phase stays as it is.
            if (trigger is RunTransitionTrigger.Manual or RunTransitionTrigger.TimerExpired && definition.IsValidPhase(PhaseIndex + 1))
            {
                if (phase.advancesDayOnExit) dayIndex.value++;
                EnterPhase(PhaseIndex + 1, startTick);
                return true;
            }
            return false;
        }

        private void EnterPhase(int index, uint startTick = 0)
        {
            // Entering a phase past the end means the run succeeded.
            if (!definition.IsValidPhase(index)) { Finish(RunState.Succeeded); return; }
            // Cancels active interactions of players with the Player role before the phase
            // changes.
            foreach (NetworkPlayer player in NetworkPlayer.LivePlayers)
                if (player && player.Role == SessionRole.Player)
                    player.GetComponent<Interaction.InteractionController>()?.ServerCancelActiveInteraction();
            // Incidents hear that the old phase is ending before the index changes.
            incidents?.ServerPhaseEnding();
            phaseIndex.value = index; RunPhaseDefinition phase = definition.Phases[index];
            float duration = definition.DurationSecondsOf(phase);
            if (duration > 0f && networkManager && networkManager.tickModule != null)
            {
                // A timing asset defines nominal pace. The run's structured scaling profile owns its player/challenge multiplier.
                float multiplier = definition.Timing == null || definition.Timing.UsesAvailableTimeMultiplier ? Mathf.Max(.01f, availableTimeMultiplier) : 1f;
                // For example, 120 seconds with a multiplier of 1.5 at a tickDelta of 0.05 gives
                // 3600 ticks.
                int ticks = Mathf.CeilToInt(duration * multiplier / networkManager.tickModule.tickDelta);
                phaseSkippedSeconds.value = 0f;
                // A carried-over start tick keeps timing continuous. Otherwise the phase starts
                // now.
                phaseStartTick.value = startTick > 0u ? startTick : networkManager.tickModule.localTick;
                phaseEndTick.value = phaseStartTick.value + (uint)ticks;
            }
            else { phaseSkippedSeconds.value = 0f; phaseStartTick.value = 0; phaseEndTick.value = 0; }
            // Objectives switch group even when the phase is untimed.
            objectives?.ServerSetActiveGroup(phase.objectiveGroup);
            incidents?.ServerPhaseStarted(phase.id, phase.allowsIncidents);
        }

        private void Finish(RunState result, string reason = null, RunFailureCategory category = RunFailureCategory.Other)
        {
            // Only the first finish counts: once Failed or Succeeded, later calls are ignored.
            if (State == RunState.Failed || State == RunState.Succeeded) return;
            // For example, category 2 with a random draw of 3 stores 24, so the variant is 3.
            // Draws run from 0 to 4.
            failurePresentation.value = result == RunState.Failed && category != RunFailureCategory.Other
                ? (int)category * 10 + UnityEngine.Random.Range(0, 5) + 1 : 0;
            failureReason.value = result == RunState.Failed ? (reason ?? string.Empty) : string.Empty;
            // Phase index and day are left as they were, but timers are cleared and the incident
            // director is reset.
            state.value = (byte)result; phaseSkippedSeconds.value = 0f; phaseStartTick.value = 0; phaseEndTick.value = 0; incidents?.ServerResetDirector();
        }

        /// <summary>
        /// These handlers ignore the new value and only relay the change to the public events.
        /// </summary>
        private void OnStateChanged(byte _) => StateChanged?.Invoke();
        private void OnPhaseChanged(int _) => PhaseChanged?.Invoke();
        private void OnTimerChanged(uint _) => TimerChanged?.Invoke();
        private void OnDayChanged(int _) => DayChanged?.Invoke();
        private void OnFailurePresentationChanged(int _) => FailureChanged?.Invoke();
        private void OnFailureReasonChanged(string _) => FailureChanged?.Invoke();
    }
}
#endregion

#region definition: ordered phases, authored transitions, pure routing
namespace Gameplay
{
    /// <summary>Optional authored duration source shared by many run layouts.</summary>
    public abstract class RunTimingDefinition : ScriptableObject
    {
        /// <summary>Returns the nominal duration for a stable phase identity.</summary>
        public abstract bool TryGetPhaseDurationSeconds(string phaseId, out float durationSeconds);

        /// <summary>Authored live-play clocks may stretch for low player counts.
        /// Morning/setup clocks deliberately stay fixed.</summary>
        public virtual bool UsesAvailableTimeMultiplier { get { return false; } }

        /// <summary>Starting offset inside whatever phase the run enters first.</summary>
        public virtual float InitialPhaseElapsedSeconds(string phaseId) { return 0f; }
    }

    /// <summary>
    /// Equality compares all four fields.
    /// </summary>
    [Serializable]
    public struct RunTransition : global::PurrNet.Packing.IPurrEquatable<RunTransition>
    {
        public RunTransitionTrigger trigger;
        public RunTransitionOutcome outcome;
        /// <summary>
        /// Index into the definition's phases, used only when the outcome is neither Success nor
        /// Failure.
        /// </summary>
        [Min(0)] public int targetPhase;
        /// <summary>
        /// When true, the transition also advances the objective controller's quota periods.
        /// </summary>
        public bool advanceQuotaPeriod;
        public bool PurrEquals(RunTransition other) => global::PurrNet.Packing.PurrEquality<RunTransitionTrigger>.Equals(other.trigger, trigger) &&
                                                global::PurrNet.Packing.PurrEquality<RunTransitionOutcome>.Equals(other.outcome, outcome) &&
                                                other.targetPhase == targetPhase && other.advanceQuotaPeriod == advanceQuotaPeriod;
    }

    [Serializable]
    public sealed class RunPhaseDefinition : global::PurrNet.Packing.IPurrEquatable<RunPhaseDefinition>
    {
        /// <summary>
        /// The id is the key used to look up durations and the initial offset in the timing asset.
        /// </summary>
        public string id = "phase", displayName = "Phase";
        /// <summary>
        /// Ignored whenever the definition has a timing asset, even if that asset lacks this phase.
        /// </summary>
        [Tooltip("Real-time seconds used only when the Run Definition has no Timing asset for this phase."), Min(0f)] public float duration;
        /// <summary>
        /// A phase that advances the day does so on every exit through TryTransition, not on
        /// ServerSetPhase.
        /// </summary>
        public bool allowsIncidents = true, advancesDayOnExit;
        /// <summary>
        /// Passed to the objective controller as the active group when the phase is entered.
        /// </summary>
        public string objectiveGroup;
        /// <summary>
        /// Order matters: the first transition matching a trigger is the one taken.
        /// </summary>
        public List<RunTransition> transitions = new();
        /// <summary>
        /// Transitions are compared as a whole list.
        /// </summary>
        public bool PurrEquals(RunPhaseDefinition other) => other.id == id && other.displayName == displayName && other.duration == duration &&
            other.advancesDayOnExit == advancesDayOnExit && other.objectiveGroup == objectiveGroup && other.allowsIncidents == allowsIncidents &&
            global::PurrNet.Packing.PurrEquality<List<RunTransition>>.Equals(other.transitions, transitions);
    }

    [CreateAssetMenu(menuName = "Project S/Run/Run Definition")]
    public sealed class RunDefinition : ScriptableObject
    {
        [SerializeField] private List<RunPhaseDefinition> phases = new();
        [SerializeField, Min(1)] private int startingDay = 1;
        [Tooltip("Optional source of phase durations. When assigned, it is the single source of truth for time; per-phase Duration remains only as a fallback for runs without a timing asset.")]
        [SerializeField] private RunTimingDefinition timing;
        public IReadOnlyList<RunPhaseDefinition> Phases => phases;
        /// <summary>
        /// Clamped to at least 1 even if the serialized value is lower.
        /// </summary>
        public int StartingDay => Mathf.Max(1, startingDay);
        public RunTimingDefinition Timing => timing;
        public bool IsValidPhase(int index) => index >= 0 && index < phases.Count;

        public float DurationSecondsOf(RunPhaseDefinition phase)
        {
            if (phase == null) return 0f;
            // With a timing asset, a phase the asset does not know is untimed rather than falling
            // back to its own duration.
            if (timing)
                return timing.TryGetPhaseDurationSeconds(phase.id, out float nominal)
                    ? Mathf.Max(0f, nominal) : 0f;
            return Mathf.Max(0f, phase.duration);
        }
    }

    public static class RunRules
    {
        /// <summary>Returns the first authored response for a trigger in phase data order.</summary>
        public static bool TryFindTransition(IReadOnlyList<RunTransition> transitions, RunTransitionTrigger trigger, out RunTransition transition)
        {
            // A null list or no matching trigger yields false and a default transition.
            if (transitions != null)
                for (int index = 0; index < transitions.Count; index++) if (transitions[index].trigger == trigger) { transition = transitions[index]; return true; }
            transition = default; return false;
        }
    }
}
#endregion

#region objective requirement
namespace Gameplay
{
    /// <summary>
    /// Never reports Failed. It is only Pending or Met, so it can drive ObjectivesMet but never
    /// ObjectivesFailed.
    /// </summary>
    [Preserve]
    public sealed class SocketRequirement : ObjectiveRequirement
    {
        [SerializeField] private ItemSocket socket;
        [SerializeField] private ItemTag requiredTag;
        [SerializeField] private bool mustBeOccupied = true;
        public override float Progress => IsMet() ? 1f : 0f;
        public override RequirementResult Evaluate(RunController run) => IsMet() ? RequirementResult.Met : RequirementResult.Pending;
        private bool IsMet()
        {
            if (!socket) return false;
            PhysicalItem occupant = socket.Occupant;
            // With no required tag, any occupant matches. With a tag, the occupant needs a
            // definition carrying it.
            bool tagMatches = occupant && (!requiredTag || (occupant.Definition && occupant.Definition.HasTag(requiredTag)));
            // When occupancy is not required, the requirement is met only while the socket is
            // empty, and the tag is ignored.
            return mustBeOccupied ? tagMatches : !occupant;
        }
    }
}
#endregion
