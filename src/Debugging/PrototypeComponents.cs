/*
 * Debug and prototype components for gameplay scenes, none of which reference each other. There is
 * a colour-pulse incident, host-only run controls, a safety toggle, and a delayed workable reset.
 * The text boards and the diagnostics readout poll on unscaled time and write their label only
 * when the built string differs from the last one written. The shared run HUD creates itself from
 * a static scene-loaded hook. It looks up the run, objective and incident controllers every frame
 * until each is found, subscribes to their events once, and then redraws through those events plus
 * a quarter-second poll for roster and spectator state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gameplay;
using Interaction;
using Mosaic.Feather.Runtime.DependencyInjection.Extensions;
using PurrNet;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Debugging
{
    /// <summary>
    /// Placeholder custom behaviour: a resettable colour pulse, not a final puzzle.
    /// </summary>
    [UnityEngine.Scripting.Preserve]
    public sealed class PrototypePulseIncident : NetworkIncident
    {
        [SerializeField] private Renderer target;
        [SerializeField] private Color activeColor = new(0.91f, 0.36f, 0.31f);
        /// <summary>
        /// Null until a start with a target has run, which lets the end handler skip restoring a
        /// colour that was never changed.
        /// </summary>
        private MaterialPropertyBlock block;
        /// <summary>
        /// Stays white when the shared material has no _BaseColor property, so ending then paints
        /// the renderer white.
        /// </summary>
        private Color restColor = Color.white;

        protected override void OnIncidentStarted()
        {
            if (!target) return;
            block = new MaterialPropertyBlock();
            // Copies the renderer's existing overrides into the block so that writing it back
            // replaces only the colour and keeps the other overridden properties.
            target.GetPropertyBlock(block);
            // Reads the authored colour from the shared material rather than the block, so the
            // restore targets the material's value and not an earlier override.
            if (target.sharedMaterial && target.sharedMaterial.HasProperty("_BaseColor"))
                restColor = target.sharedMaterial.GetColor("_BaseColor");
            block.SetColor("_BaseColor", activeColor);
            target.SetPropertyBlock(block);
        }

        protected override void OnIncidentEnded(bool cancelled)
        {
            if (!target || block == null) return;
            // Re-reads the block because other code may have changed the renderer's overrides
            // while the incident ran.
            target.GetPropertyBlock(block);
            block.SetColor("_BaseColor", restColor);
            target.SetPropertyBlock(block);
        }
    }

    /// <summary>
    /// Lists each configured requirement with a status icon, re-evaluated against the assigned run
    /// four times per second of unscaled time.
    /// </summary>
    public sealed class PrototypeRequirementBoard : MonoBehaviour
    {
        [SerializeField] private List<PrototypeRequirementRow> rows = new();
        [SerializeField] private RunController run;
        [SerializeField] private TMP_Text label;
        private float nextRefresh;
        private string lastText;

        private void Update()
        {
            if (Time.unscaledTime < nextRefresh) return;
            // Unscaled time keeps the board refreshing while Time.timeScale is zero.
            nextRefresh = Time.unscaledTime + 0.25f;
            string text = "REQUIREMENT LAB\n";
            foreach (PrototypeRequirementRow row in rows)
            {
                // A row with no requirement asset is shown as pending instead of throwing.
                RequirementResult result = row.requirement ? row.requirement.Evaluate(run) : RequirementResult.Pending;
                text += Icon(result) + " " + row.label + "\n";
            }
            // Without a label the text is still built each tick but never stored, so lastText only
            // tracks what was actually displayed.
            if (!label || text == lastText) return;
            lastText = text;
            label.text = text;
        }

        /// <summary>
        /// Pending and any other unlisted result fall through to the empty box.
        /// </summary>
        private static string Icon(RequirementResult result) => result switch
        {
            RequirementResult.Met => "✓",
            RequirementResult.Failed => "✕",
            _ => "□",
        };
    }

    [UnityEngine.Scripting.Preserve]
    public sealed class PrototypeRunControlInteraction : NetworkInteraction
    {
        [SerializeField] private PrototypeRunControlAction action;
        [SerializeField] private RunController run;

        /// <summary>
        /// Reset and Start have their own prompts; any other enum value advances the phase,
        /// matching the default branch of the completion switch.
        /// </summary>
        public override string Prompt => action switch
        {
            PrototypeRunControlAction.Start => "Start run",
            PrototypeRunControlAction.Reset => "Reset run",
            _ => "Advance phase",
        };

        public override InteractionMode Mode => InteractionMode.Instant;

        protected override bool CanInteractWith(InteractionController player, out string reason)
        {
            // The base refusal and its reason are returned unchanged; the host check only runs
            // once the base allows interaction.
            if (!base.CanInteractWith(player, out reason))
                return false;
            Player.NetworkPlayer networkPlayer = player.GetComponent<Player.NetworkPlayer>();
            // A player object without a NetworkPlayer component is refused with the same host-only
            // reason.
            if (networkPlayer && networkPlayer.SessionPlayer.IsHost)
            {
                return true;
            }

            reason = "Host only.";
            return false;
        }

        protected override void OnInteractionCompleted(InteractionController player)
        {
            // Host status is checked again at completion, and the property pattern also fails when
            // the component is missing, so a non-host completion does nothing.
            if (!run || player.GetComponent<Player.NetworkPlayer>() is not { SessionPlayer.IsHost: true }) return;
            switch (action)
            {
                case PrototypeRunControlAction.Start: run.ServerStartRun(0); break;
                case PrototypeRunControlAction.Reset: run.ServerResetRun(); break;
                default: run.ServerAdvancePhase(); break;
            }
        }
    }

    public sealed class PrototypeRunStatusBoard : MonoBehaviour
    {
        [SerializeField] private RunController run;
        [SerializeField] private ObjectiveController objectives;
        [SerializeField] private TMP_Text label;
        private float nextRefresh;
        private string lastText;

        private void Update()
        {
            if (Time.unscaledTime < nextRefresh) return;
            nextRefresh = Time.unscaledTime + 0.2f;
            // The quota comes from the first objective that has one; destroyed or null objectives
            // are mapped to null and skipped by the truthiness filter.
            QuotaRequirement quota = objectives
                ? objectives.Objectives.Select(value => value ? value.Quota : null).FirstOrDefault(value => value)
                : null;
            string phase = run && run.CurrentPhase != null ? run.CurrentPhase.displayName.ToUpperInvariant() : "IDLE";
            string rent = quota
                ? $"{quota.Counter.Value:0}/{quota.CurrentPeriod.targetAmount:0}"
                : "--/--";
            // For example, day 2, phase "Night", 12.3 s remaining and a counter of 40 against 100
            // give "DAY 2 • NIGHT", "TIME 13s • RENT 40/100", since CeilToInt rounds 12.3 up and
            // ":0" prints whole numbers.
            string text =
                $"DAY {(run ? run.DayIndex : 1)}  •  {phase}\n" +
                $"TIME {(run ? Mathf.CeilToInt(run.RemainingSeconds) : 0)}s  •  RENT {rent}\n" +
                $"RESULT {(run ? run.State : RunState.Idle).ToString().ToUpperInvariant()}";
            if (!label || text == lastText) return;
            lastText = text;
            label.text = text;
        }
    }

    [UnityEngine.Scripting.Preserve]
    public sealed class PrototypeStateToggleInteraction : NetworkInteraction
    {
        [SerializeField] private ObjectiveState state;
        /// <summary>
        /// The prompt names the opposite of the current value, so a true state offers "Disable
        /// safety".
        /// </summary>
        public override string Prompt => state && state.Value ? "Disable safety" : "Enable safety";
        public override InteractionMode Mode => InteractionMode.Instant;
        protected override void OnInteractionCompleted(InteractionController player)
        {
            // Flips the value through the server setter; with no state assigned the interaction
            // completes without effect.
            if (state) state.ServerSet(!state.Value);
        }
    }

    /// <summary>
    /// Creates the shared run HUD in prototype gameplay scenes unless a scene's HUD policy
    /// suppresses it, so such scenes keep full authored control over their own HUD/FTUE presentation.
    /// </summary>
    public sealed class RunHudView : MonoBehaviour
    {
        [SerializeField] private TMP_Text phaseLabel, timerLabel, quotaLabel, objectivesLabel, warningLabel, rosterLabel, spectatorLabel;
        [SerializeField] private Button spectatorVoiceButton;
        [SerializeField] private GameObject objectivesPanel, quotaPanel, warningPanel, rosterPanel, spectatorPanel;
        /// <summary>
        /// Filled by the Inject call in Awake, before Start first binds to the session.
        /// </summary>
        [Mosaic.Feather.Runtime.DependencyInjection.Attributes.Injection.Inject] private Session.GameSession session;
        private RunController run;
        /// <summary>
        /// Tracked separately from the session reference because the session can exist before its
        /// roster event has been subscribed.
        /// </summary>
        private bool sessionBound;
        /// <summary>
        /// int.MinValue never equals a real second count, so the first timer refresh always writes
        /// the label.
        /// </summary>
        private int lastSecond = int.MinValue;
        private ObjectiveController objectives;
        private IncidentDirector incidents;
        private QuotaRequirement quota;
        private float nextRosterRefresh;
        private bool innMode;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register()
        {
            // Removing before adding keeps a single subscription even if this registration runs
            // more than once.
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode _)
        {
            // The suppression check comes first and passes true so that policies on inactive
            // objects also count.
            if (scene.GetRootGameObjects().Any(root => root.GetComponentsInChildren<Creator.IGameHudPolicy>(true)
                .Any(policy => policy.SuppressSharedRunHud)))
            {
                return;
            }

            bool gameplayScene = Creator.PrototypeScenes.IsGameplay(scene.name);
            // FindFirstObjectByType searches every loaded scene, so a HUD already present from
            // another scene prevents a second one.
            if (!gameplayScene || FindFirstObjectByType<RunHudView>())
                return;
            RunHudView template = Resources.Load<RunHudView>("RunHud");
            if (!template)
                return;
            RunHudView hud = global::PurrNet.UnityProxy.Instantiate(template);
            // A new instance lands in the active scene, so it is moved into the loaded scene to
            // share that scene's lifetime.
            SceneManager.MoveGameObjectToScene(hud.gameObject, scene);
            if (scene.name == "DwarfInn")
                hud.SetInnMode();
        }

        /// <summary>
        /// Called right after instantiation, when Awake has run but Start has not, so innMode is
        /// already set when Start performs the first full refresh.
        /// </summary>
        private void SetInnMode()
        {
            innMode = true;
            if (phaseLabel) phaseLabel.gameObject.SetActive(false);
            if (timerLabel) timerLabel.gameObject.SetActive(false);
            if (objectivesPanel) objectivesPanel.SetActive(false);
            if (quotaPanel) quotaPanel.SetActive(false);
            if (rosterPanel) rosterPanel.SetActive(false);
            if (spectatorVoiceButton) spectatorVoiceButton.gameObject.SetActive(false);
        }

        public static bool ShowsPrototypePanels(bool innMode) => !innMode;
        /// <summary>
        /// Shorter overload without view data, giving the same text as the free-camera branch of
        /// the full overload with no view-switch hint.
        /// </summary>
        public static string SpectatorText(bool innMode, string voiceMode)
        {
            return innMode ? $"SPECTATING  •  Voice: {voiceMode}" : $"SPECTATOR  •  WASD + Mouse  •  Q/E vertical  •  Shift boost  •  Voice: {voiceMode}";
        }

        /// <summary>
        /// For example, FirstPerson view, target "scout" and canSwitchView true produce "WATCHING
        /// SCOUT • FIRST PERSON • Click next • Right-click previous • F view • Voice: …"; a Free
        /// view or an empty name falls back to the free-camera text.
        /// </summary>
        public static string SpectatorText(
            bool innMode,
            string voiceMode,
            Player.SpectatorView view,
            string targetName,
            bool canSwitchView)
        {
            string switchHint = canSwitchView ? "  •  F view" : string.Empty;
            if (view == Player.SpectatorView.Free || string.IsNullOrEmpty(targetName))
            {
                return innMode
                    ? $"SPECTATING{switchHint}  •  Voice: {voiceMode}"
                    : $"SPECTATOR  •  WASD + Mouse  •  Q/E vertical  •  Shift boost{switchHint}  •  Voice: {voiceMode}";
            }
            // Any view other than FirstPerson that reaches this line is labelled third person.
            string mode = view == Player.SpectatorView.FirstPerson ? "FIRST PERSON" : "THIRD PERSON";
            return $"WATCHING {targetName.ToUpperInvariant()}  •  {mode}  •  Click next  •  Right-click previous{switchHint}  •  Voice: {voiceMode}";
        }

        private void Awake() => this.Inject();

        private void Start()
        {
            // The incident event is static, so it outlives this HUD and is removed in OnDestroy.
            NetworkIncident.LiveChanged += RefreshWarnings;
            spectatorVoiceButton?.onClick.AddListener(ToggleSpectatorVoice);
            BindControllers();
            RefreshAll();
        }
        /// <summary>
        /// Each controller is searched for only while its reference is missing, and the assignment
        /// inside the condition both finds and stores it, so each event is subscribed once per
        /// found instance. Update calls this every frame, so the searches repeat until all are
        /// found. The return value tells Update whether a full redraw is needed.
        /// </summary>
        private bool BindControllers()
        {
            bool changed = false;
            if (!run && (run = FindFirstObjectByType<RunController>()))
            {
                run.StateChanged += RefreshAll;
                run.PhaseChanged += RefreshAll;
                run.TimerChanged += RefreshTimer;
                changed = true;
            }
            if (!objectives && (objectives = FindFirstObjectByType<ObjectiveController>()))
            {
                objectives.Changed += RefreshObjectives;
                changed = true;
            }
            if (!incidents && (incidents = FindFirstObjectByType<IncidentDirector>()))
            {
                incidents.Changed += RefreshWarnings;
                changed = true;
            }
            if (!sessionBound && session)
            {
                session.RosterChanged += RefreshRoster;
                sessionBound = true;
                changed = true;
            }
            // The quota lives on an objective, so it is searched again whenever any new binding
            // appears.
            if (changed) BindQuota();
            return changed;
        }
        private void OnDestroy()
        {
            // Mirrors every subscription made in Start, BindControllers and BindQuota.
            if (run) { run.StateChanged -= RefreshAll; run.PhaseChanged -= RefreshAll; run.TimerChanged -= RefreshTimer; }
            if (objectives) objectives.Changed -= RefreshObjectives;
            if (quota && quota.Counter) quota.Counter.Changed -= OnQuotaChanged;
            if (incidents) incidents.Changed -= RefreshWarnings;
            NetworkIncident.LiveChanged -= RefreshWarnings;
            if (sessionBound && session)
                session.RosterChanged -= RefreshRoster;
        }

        private void Update()
        {
            if (BindControllers()) RefreshAll();
            // Roster and spectator state are polled every quarter second of unscaled time as well
            // as refreshed on events.
            if (Time.unscaledTime >= nextRosterRefresh)
            {
                nextRosterRefresh = Time.unscaledTime + 0.25f;
                RefreshRoster();
                RefreshSpectator();
            }
            // Runs every frame but writes the label only when the whole-second count changes.
            RefreshTimer();
        }

        private void RefreshTimer()
        {
            if (!run || !timerLabel) return;
            // For example, 75.2 s remaining rounds up to 76 and displays "01:16".
            int seconds = Mathf.CeilToInt(run.RemainingSeconds);
            if (seconds == lastSecond) return;
            lastSecond = seconds;
            // A phase without a positive duration shows "--:--", yet lastSecond still updates, so
            // the dashes are not rewritten every frame.
            timerLabel.text = run.CurrentPhase != null && run.CurrentPhaseDurationSeconds > 0f
                ? $"{seconds / 60:00}:{seconds % 60:00}"
                : "--:--";
        }

        private void RefreshAll()
        {
            if (phaseLabel) phaseLabel.text = run && run.CurrentPhase != null
                ? $"DAY {run.DayIndex}  •  {run.CurrentPhase.displayName.ToUpperInvariant()}"
                : run ? run.State.ToString().ToUpperInvariant() : "RUN OFFLINE";
            // Forces the next timer refresh to rewrite the label after a phase or state change,
            // even when the second count is unchanged.
            lastSecond = int.MinValue;
            RefreshObjectives();
            RefreshWarnings();
            RefreshRoster();
            RefreshSpectator();
        }

        private void RefreshObjectives()
        {
            // Rows appear only while the run is Running, and only objectives in the controller's
            // active group are listed; otherwise the panel hides because the array is empty.
            var rows = objectives && run && run.State == RunState.Running
                ? objectives.Objectives.Where(value => value && value.Group == objectives.ActiveGroup).ToArray()
                : Array.Empty<Objective>();
            if (objectivesPanel) objectivesPanel.SetActive(ShowsPrototypePanels(innMode) && rows.Length > 0);
            if (objectivesLabel)
                objectivesLabel.text = string.Join("\n", rows.Select(value => $"{Icon(value.Result)} {value.DisplayName}  {value.Progress * 100f:0}%"));
            RefreshQuota();
        }

        private void RefreshQuota()
        {
            // Binding here lets the quota be picked up late if objectives were populated after the
            // controllers were first found.
            BindQuota();
            bool quotaVisible = ShowsPrototypePanels(innMode) &&
                quota && run && run.State == RunState.Running;
            if (quotaPanel) quotaPanel.SetActive(quotaVisible);
            if (!quotaLabel || !quotaVisible) return;
            quotaLabel.text =
                $"RENT  {quota.Counter.Value:0} / {quota.CurrentPeriod.targetAmount:0}   " +
                $"{quota.DaysRemaining(run ? run.DayIndex : 1)} day(s) remaining";
        }

        private void BindQuota()
        {
            // Once a quota is found it is never searched for again, which keeps its counter
            // subscription single.
            if (quota || !objectives) return;
            quota = objectives.Objectives.Select(value => value ? value.Quota : null).FirstOrDefault(value => value);
            if (quota && quota.Counter) quota.Counter.Changed += OnQuotaChanged;
        }
        private void OnQuotaChanged(float _) { RefreshQuota(); RefreshObjectives(); }

        private void RefreshWarnings()
        {
            // Only the first active live incident is shown; when none exists the panel hides but
            // the label keeps its last text.
            NetworkIncident warning = NetworkIncident.Live.FirstOrDefault(value => value && value.IsActive);
            if (warningPanel) warningPanel.SetActive(warning);
            if (warningLabel && warning) warningLabel.text = "! " + warning.Definition.DisplayName.ToUpperInvariant() + " !";
        }
        private void RefreshRoster()
        {
            // The roster panel needs an injected session with at least one active player and is
            // never shown in inn mode.
            bool rosterVisible = ShowsPrototypePanels(innMode) && session && session.ActivePlayers.Count > 0;
            if (rosterPanel) rosterPanel.SetActive(rosterVisible);
            if (!rosterLabel || !rosterVisible) return;
            rosterLabel.text = string.Join("\n", session.ActivePlayers.Select(value => $"{(value.IsSpeaking ? "●" : "○")} {value.Username}"));
        }
        private void RefreshSpectator()
        {
            Player.NetworkSpectator local = Player.NetworkSpectator.Local;
            // The panel follows whether a local spectator exists, so it hides when the local
            // player is not spectating.
            if (spectatorPanel) spectatorPanel.SetActive(local);
            if (spectatorVoiceButton)
                spectatorVoiceButton.gameObject.SetActive(local && !innMode);
            if (spectatorLabel && local)
            {
                spectatorLabel.text = SpectatorText(
                    innMode,
                    local.VoiceMode.ToString(),
                    local.View,
                    local.FollowTarget ? local.FollowTarget.Username : null,
                    local.CanSwitchView);
            }
        }
        private void ToggleSpectatorVoice()
        {
            Player.NetworkSpectator.Local?.ToggleVoiceMode();
            // Redraws immediately so the new voice mode appears without waiting for the next poll.
            RefreshSpectator();
        }
        private static string Icon(RequirementResult result) => result switch
        {
            RequirementResult.Met => "✓",
            RequirementResult.Failed => "✕",
            _ => "□",
        };
    }

    public sealed class SessionDiagnostics : MonoBehaviour
    {
        [SerializeField] private TMP_Text label;
        [SerializeField] private Button returnButton;
        [Mosaic.Feather.Runtime.DependencyInjection.Attributes.Injection.Inject] private Session.GameSession session;
        private float nextRefresh;
        private string displayedText;

        private void Awake() => this.Inject();

        private void Start()
        {
            if (returnButton) returnButton.gameObject.SetActive(false);
        }

        private void Update()
        {
            // Does nothing until the session has been injected, then rebuilds at most four times
            // per second of unscaled time.
            if (!session || Time.unscaledTime < nextRefresh) return;
            nextRefresh = Time.unscaledTime + 0.25f;
            string text =
                $"{session.Mode} | {session.State} | {session.CurrentPlayerCount} player(s)\n" +
                string.Join("\n", session.Roster.Select(x =>
                    x.Username + " | " + (x.IsLocal ? "LOCAL" : "REMOTE") + " | " + (x.IsSpeaking ? "SPEAKING" : "quiet")));
            if (text == displayedText) return;
            displayedText = text;
            label.text = text;
        }
    }

    /// <summary>
    /// Prototype reset hook: once scheduled, resets the workable after a delay.
    /// </summary>
    public sealed class WorkableDemoReset : MonoBehaviour
    {
        [SerializeField] private Workable workable;
        [SerializeField, Min(0f)] private float delay = 1f;
        private bool scheduled;
        private float resetAt;

        public void ScheduleReset()
        {
            // Repeat calls while a reset is pending are ignored, so the delay counts from the
            // first call.
            if (scheduled) return;
            scheduled = true;
            // Uses scaled time, so the reset is held back while Time.timeScale is zero.
            resetAt = Time.time + delay;
        }

        private void Update()
        {
            if (!scheduled || Time.time < resetAt) return;
            scheduled = false;
            // Clearing the flag before the reset lets a new reset be scheduled again afterwards.
            if (workable) workable.ResetWork();
        }

        /// <summary>
        /// Disabling the component cancels a pending reset rather than running it on re-enable.
        /// </summary>
        private void OnDisable() => scheduled = false;
    }
}
