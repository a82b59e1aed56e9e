/*
 * An in-game settings panel that edits a draft copy of the player's preferences, previews every
 * change live, and then either saves it or rolls everything back. Open snapshots the service's
 * current preferences as the opening baseline and copies them into a draft. It also records each
 * remote player's playback volume and mute state and the local spectator voice mode. OptionRow
 * controls write into the draft by reflection on the field named by their key, and each change is
 * pushed to the service as a preview. Apply saves through the service, and CommitOpening makes the
 * saved state the new baseline. Cancel, or disabling or destroying the active panel, restores the
 * baseline; the static Active holds at most one panel, and Open cancels any other one first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Creator;
using DwarfInn;
using PurrNet;
using Player;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Voice;

namespace Settings
{
    /// <summary>
    /// Ties one or more UI controls to the PlayerPreferences public field whose name equals key;
    /// Write handles slider, then toggle, then dropdown, so when several are set the last one
    /// present wins.
    /// </summary>
    public sealed class OptionRow : MonoBehaviour
    {
        public string key;
        public Slider slider;
        public Toggle toggle;
        public TMP_Dropdown dropdown;
        public TMP_Text valueLabel, hint;
        /// <summary>
        /// values maps a dropdown index to the stored number, e.g. values {0, 2, 4, 8} with index 2
        /// stores 4, and Read maps a stored 4 back to index 2.
        /// </summary>
        public string[] choices;
        public float[] values;
        /// <summary>
        /// Guards the listener registration so repeated Bind calls only swap the Changed delegate
        /// instead of stacking listeners.
        /// </summary>
        bool bound;
        public event System.Action Changed;
        /// <summary>
        /// Looked up again on every access; a key that names no public instance field gives null,
        /// and Read and Write then do nothing.
        /// </summary>
        System.Reflection.FieldInfo Field =>
            typeof(PlayerPreferences).GetField(key);

        public void Bind(System.Action changed)
        {
            // Plain assignment replaces any earlier subscriber.
            Changed = changed;
            if (bound) return;
            bound = true;
            if (slider) slider.onValueChanged.AddListener(_ => Changed?.Invoke());
            if (toggle) toggle.onValueChanged.AddListener(_ => Changed?.Invoke());
            if (dropdown) dropdown.onValueChanged.AddListener(_ => Changed?.Invoke());
        }
        public void Write(PlayerPreferences p)
        {
            if (Field == null) return;
            if (slider)
            {
                // Int fields receive the rounded slider value, e.g. 2.6 stores 3; any other field
                // type receives the float unchanged.
                if (Field.FieldType == typeof(int)) Field.SetValue(p, Mathf.RoundToInt(slider.value));
                else Field.SetValue(p, slider.value);
            }
            if (toggle) Field.SetValue(p, toggle.isOn);
            if (dropdown)
            {
                // The microphone field stores the device name, because the option list is rebuilt
                // as devices come and go. Other dropdowns store the raw index when values is
                // missing or too short, otherwise the mapped value truncated to int.
                if (key == "microphone") Field.SetValue(p, dropdown.options[dropdown.value].text);
                else Field.SetValue(p,
                    values != null && values.Length > dropdown.value
                        ? (int)values[dropdown.value] : dropdown.value);
            }
            RefreshValue();
        }
        public void Read(PlayerPreferences p)
        {
            if (Field == null) return;
            object v = Field.GetValue(p);
            // Convert.ToSingle accepts either int or float fields, while the toggle cast requires
            // a bool field.
            if (slider) slider.SetValueWithoutNotify(System.Convert.ToSingle(v));
            if (toggle) toggle.SetIsOnWithoutNotify((bool)v);
            if (dropdown)
            {
                // An unmatched device name (FindIndex -1) or a stored number absent from values
                // (IndexOf -1, exact float match) is clamped to index 0.
                if (key == "microphone")
                    dropdown.SetValueWithoutNotify(Mathf.Max(0,
                        dropdown.options.FindIndex(o => o.text == (string)v)));
                else
                    dropdown.SetValueWithoutNotify(values != null && values.Length > 0
                        ? Mathf.Max(0, Array.IndexOf(values,
                            System.Convert.ToSingle(v)))
                        : System.Convert.ToInt32(v));
                dropdown.RefreshShownValue();
            }
            RefreshValue();
        }
        void RefreshValue()
        {
            if (!valueLabel || !slider) return;
            // The format is picked by key and range: voice or any slider with max ≤ 1 shows a
            // percentage (0.75 gives "75%"), gain and lod show two decimals with "×" (1.5 gives
            // "1.50×"), renderScale above 1 still shows a percentage, and the rest show whole
            // numbers.
            valueLabel.text = key == "sensitivity" ? $"{slider.value:0} dB"
                : key == "voice" || slider.maxValue <= 1 ? $"{slider.value * 100:0}%"
                : key == "gain" || key == "lod" ? $"{slider.value:0.00}×"
                : key == "renderScale" ? $"{slider.value * 100:0}%"
                : key == "sensitivity" ? $"{slider.value:0} dB"
                : $"{slider.value:0}";
        }
    }

    /// <summary>
    /// -200 runs after ConfirmationView (-300), so Update sees that view's InputConsumedFrame for
    /// the current frame.
    /// </summary>
    [DefaultExecutionOrder(-200)]
    public sealed class OptionsView : MonoBehaviour
    {
        public static OptionsView Active { get; private set; }
        /// <summary>
        /// Frame in which this panel used Escape or gamepad East (closing a dropdown or
        /// cancelling), so other handlers can skip that press.
        /// </summary>
        public static int InputConsumedFrame { get; private set; } = -1;

        /// <summary>
        /// Clears the statics at subsystem registration, so they do not carry over between play
        /// sessions when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetActive()
        {
            Active = null;
            InputConsumedFrame = -1;
        }

        public GameObject[] pages;
        public Button[] tabs;
        public TMP_Text title, footer, meter;
        public Image meterFill;
        public OptionRow[] rows;
        public TMP_Dropdown resolution, spectatorMode;
        public Button apply, cancel, defaults;
        public ConfirmationView confirmation;
        public Transform playersContent;
        public PlayerVoiceRow playerRowPrefab;
        /// <summary>
        /// Remote players' volume and mute at Open or at the last commit, which Rollback writes
        /// back.
        /// </summary>
        readonly Dictionary<PurrNetVoiceProvider, (float Volume, bool Muted)> playerOpening = new();
        /// <summary>
        /// Rows survive between openings: one row is created per provider and removed once that
        /// provider is destroyed.
        /// </summary>
        readonly Dictionary<PurrNetVoiceProvider, PlayerVoiceRow> playerRows = new();
        PlayerSettingsService service;
        /// <summary>
        /// opening is what Cancel restores; draft is the working copy the controls edit and
        /// preview.
        /// </summary>
        PlayerPreferences opening, draft;
        /// <summary>
        /// Deduplicated display modes from Bind; resolution dropdown index i corresponds to
        /// modes[i].
        /// </summary>
        Resolution[] modes;
        System.Action closed;
        GameObject previousFocus;
        int selectedTab;
        float nextDevices;
        CursorController.Lease cursorPointer;
        bool bound;
        /// <summary>
        /// Set while tearing down, to stop re-entrant Cancel and Apply and to ignore
        /// DisplayResolved; Open resets it.
        /// </summary>
        bool closing;
        /// <summary>
        /// Kept separate from bound so Cancel stays wired even when Bind throws over missing
        /// controls.
        /// </summary>
        bool cancelBound;
        int openingSpectatorMode;

        public void Open(System.Action onClosed = null)
        {
            // Reopening an already visible panel is a no-op; another active panel is cancelled
            // first, so its preview is rolled back.
            if (Active == this && gameObject.activeInHierarchy) return;
            if (Active && Active != this) Active.Cancel();
            closing = false;
            closed = onClosed;
            opening = null;
            draft = null;
            playerOpening.Clear();
            previousFocus = EventSystem.current
                ? EventSystem.current.currentSelectedGameObject : null;
            if (!cancelBound && cancel)
            {
                cancel.onClick.AddListener(Cancel);
                cancelBound = true;
            }
            // Active, the cursor lease and visibility are set before the try block, so if loading
            // fails the panel stays open with a working Cancel and the error shown in the footer.
            Active = this;
            transform.SetAsLastSibling();
            gameObject.SetActive(true);
            cursorPointer = CursorController.RequestPointer(this);
            try
            {
            service = PlayerSettingsService.Instance;
            // The first copy gives Rollback a baseline even if CaptureVoice throws; the second
            // picks up whatever CaptureVoice left in Current.
            opening = service.Current.Copy();
            service.CaptureVoice();
            opening = service.Current.Copy();
            draft = opening.Copy();
            openingSpectatorMode = NetworkSpectator.Local ? (int)NetworkSpectator.Local.VoiceMode : 0;
            if (!bound) Bind();
            // Removing before adding keeps a single subscription across repeated Open calls.
            service.DisplayResolved -= DisplayResolved;
            service.DisplayResolved += DisplayResolved;
            playerOpening.Clear();
            CapturePlayers();
            Refresh();
            SelectTab(0);
            }
            catch (Exception error) { ReportError("Settings could not be opened", error); }
        }
        /// <summary>
        /// Throws on any missing reference; Open catches it, and because bound stays false the next
        /// Open retries.
        /// </summary>
        void Bind()
        {
            if (!apply || !cancel || !defaults || !resolution || !spectatorMode || !confirmation
                || tabs.Any(t => !t) || rows.Any(r => !r))
                throw new InvalidOperationException("Options prefab has missing control bindings.");
            // Groups by width, height and rounded refresh rate, e.g. 1920×1080 at 59.94 Hz and at
            // 60 Hz both round to 60, so only the first is kept.
            modes = Screen.resolutions.GroupBy(r => (r.width, r.height,
                    (int)System.Math.Round(r.refreshRateRatio.value)))
                .Select(g => g.First()).ToArray();
            resolution.ClearOptions();
            // With no modes a single placeholder entry is shown and disabled; the listener's i <
            // modes.Length check ignores it.
            resolution.AddOptions(modes.Length == 0 ? new List<string> { "Current display" }
                : modes.Select(r => $"{r.width} × {r.height} · {r.refreshRateRatio.value:0} Hz").ToList());
            resolution.interactable = modes.Length > 0;
            foreach (var r in rows) { var row = r; row.Bind(() => Changed(row)); }
            // The index copy gives each listener its own tab; capturing i would make every tab
            // call SelectTab(tabs.Length).
            for (int i = 0; i < tabs.Length; i++) { int index = i; tabs[i].onClick.AddListener(() => SelectTab(index)); }
            resolution.onValueChanged.AddListener(i =>
            {
                if (i < modes.Length)
                {
                    draft.width = modes[i].width;
                    draft.height = modes[i].height;
                    draft.refresh = (int)System.Math.Round(modes[i].refreshRateRatio.value);
                }
            });
            apply.onClick.AddListener(Apply);
            defaults.onClick.AddListener(RestoreDefaults);
            // Spectator voice mode changes live on the spectator rather than in the draft;
            // ToggleVoiceMode is called once when the chosen index differs from the current mode,
            // and Rollback compares against openingSpectatorMode.
            spectatorMode.onValueChanged.AddListener(i =>
            {
                var local = NetworkSpectator.Local;
                if (local && (int)local.VoiceMode != i) local.ToggleVoiceMode();
            });
            bound = true;
        }
        /// <summary>
        /// pages and tabs are indexed in step, so tabs needs at least pages.Length entries, and the
        /// fixed five-entry title array limits i to 0–4.
        /// </summary>
        void SelectTab(int i)
        {
            selectedTab = i;
            for (int p = 0; p < pages.Length; p++)
            {
                pages[p].SetActive(i == p);
                tabs[p].image.color = i == p ? new Color32(68, 109, 255, 255) : new Color32(30, 35, 46, 255);
            }
            title.text = new[] { "Audio", "Voice", "Display", "Graphics", "Game" }[i];
            tabs[i].Select();
        }
        /// <summary>
        /// Clears markTutorialNotes in both the baseline and the draft, so Cancel does not bring it
        /// back, and re-reads the matching row so its control shows the change.
        /// </summary>
        public void TutorialAutomaticallyCompleted()
        {
            if (opening != null) opening.markTutorialNotes = false;
            if (draft != null)
            {
                draft.markTutorialNotes = false;
                foreach (var row in rows)
                    if (row && row.key == nameof(PlayerPreferences.markTutorialNotes))
                        row.Read(draft);
            }
        }
        void Changed(OptionRow row)
        {
            try
            {
                row.Write(draft);
                // Choosing a preset overwrites the draft's graphics fields through SetPreset, then
                // every row is re-read.
                if (row.key == "preset") { PlayerSettingsService.SetPreset(draft, draft.preset); Refresh(); }
                else if (new[] { "renderScale", "textures", "anisotropic", "msaa", "shadows", "softShadows", "shadowResolution", "shadowDistance", "lod", "ao", "post", "bloom", "motionBlur", "grain" }.Contains(row.key))
                {
                    // Editing any listed graphics key sets preset to 4 and shows that on the
                    // preset row without firing its listener.
                    draft.preset = 4;
                    foreach (var r in rows) if (r.key == "preset") r.Read(draft);
                }
                // Every edit is previewed at once; a failure only shows in the footer and the
                // panel stays open.
                service.Preview(draft);
            }
            catch (Exception e) { ReportError("Could not preview this setting", e); }
        }
        void Refresh()
        {
            RefreshDevices();
            foreach (var r in rows) r.Read(draft);
            // A draft resolution that is not in modes gives -1, which is clamped to the first
            // entry; the no-notify set leaves the draft's own resolution unchanged.
            int modeIndex = Array.FindIndex(modes, r => r.width == draft.width && r.height == draft.height
                && (int)System.Math.Round(r.refreshRateRatio.value) == draft.refresh);
            resolution.SetValueWithoutNotify(Mathf.Max(0, modeIndex));
            resolution.RefreshShownValue();
            // The spectator dropdown is usable only while a local spectator exists, and otherwise
            // shows index 0.
            spectatorMode.interactable = NetworkSpectator.Local;
            spectatorMode.SetValueWithoutNotify(NetworkSpectator.Local ? (int)NetworkSpectator.Local.VoiceMode : 0);
            foreach (var row in rows)
                if (row.key == "ao")
                {
                    row.toggle.interactable = service.HasAmbientOcclusion;
                    row.hint.text = service.HasAmbientOcclusion ? "Contact shading" : "Unavailable with this renderer";
                }
            footer.text = "Audio and voice preview immediately. Apply saves your preferences.";
        }
        void RefreshDevices()
        {
            var devices = Microphone.devices;
            var row = rows.FirstOrDefault(r => r.key == nameof(PlayerPreferences.microphone));
            if (!row) return;
            // When no devices are found, a placeholder entry is shown and the dropdown is
            // disabled. After a rebuild, Read re-selects the stored device by name because indices
            // may have shifted.
            var current = devices.Length == 0 ? new[] { "No microphone detected" } : devices;
            // Rebuild the options only when the device set changed.
            if (!row.dropdown.options.Select(o => o.text).SequenceEqual(current))
            {
                row.dropdown.ClearOptions();
                row.dropdown.AddOptions(current.ToList());
                row.Read(draft);
            }
            row.dropdown.interactable = devices.Length > 0;
        }
        void CapturePlayers()
        {
            // Providers first seen while the panel is open get their baseline at that moment;
            // existing entries are not overwritten, so Rollback returns to the earliest captured
            // values.
            foreach (var voice in FindObjectsByType<PurrNetVoiceProvider>(FindObjectsSortMode.None))
            {
                if (voice.IsPlaybackLocal || !voice.MetaVc) continue;
                if (!playerOpening.ContainsKey(voice))
                    playerOpening[voice] = (voice.PlaybackVolume, voice.PlaybackMuted);
                if (!playerRows.ContainsKey(voice))
                {
                    var row = UnityProxy.Instantiate(playerRowPrefab, playersContent);
                    row.gameObject.SetActive(true);
                    row.Bind(voice);
                    playerRows.Add(voice, row);
                }
            }
            // Keys are copied to an array so entries can be removed during the loop; destroyed
            // providers test false through Unity's object comparison.
            foreach (var voice in playerRows.Keys.ToArray())
                if (!voice)
                {
                    if (playerRows[voice]) UnityProxy.Destroy(playerRows[voice].gameObject);
                    playerRows.Remove(voice);
                }
        }
        void Update()
        {
            // Skips the frame in which the confirmation dialog consumed Escape, so one press
            // cannot both answer the dialog and close the panel.
            if (Active != this || ConfirmationView.InputConsumedFrame == Time.frameCount) return;
            // While a display change awaits confirmation, only the countdown text updates.
            if (service && service.DisplayPending)
            { confirmation.SetText($"Keep these display settings?\nReverting in {service.DisplaySeconds:0} seconds."); return; }
            if (confirmation && confirmation.gameObject.activeSelf) return;
            // Close an open dropdown list before treating Escape as "leave settings".
            if (Keyboard.current?.escapeKey.wasPressedThisFrame == true
                || Gamepad.current?.buttonEast.wasPressedThisFrame == true)
            {
                // Escape first collapses an expanded dropdown list and only cancels the panel when
                // none is open.
                var open = GetComponentsInChildren<TMP_Dropdown>(true)
                    .FirstOrDefault(d => d.IsExpanded);
                if (open)
                {
                    open.Hide();
                    InputConsumedFrame = Time.frameCount;
                }
                else Cancel();
                return;
            }
            if (!service || !bound) return;
            // Devices and players are polled once per second on unscaled time, so polling
            // continues while the game's time scale is 0.
            if (Time.unscaledTime >= nextDevices)
            {
                nextDevices = Time.unscaledTime + 1f;
                RefreshDevices();
                CapturePlayers();
            }
            if (selectedTab == 1)
            {
                var voice = FindFirstObjectByType<VoiceService>();
                // The bar width is the normalized level written to anchorMax.x; with no
                // VoiceService the silent level is used.
                if (meterFill) { meterFill.rectTransform.anchorMax = new Vector2(Debugging.PauseMenuView.NormalizeInputLevel(voice ? voice.InputLevelDb : VoiceActivityInputFilter.SilentLevelDb), 1); meterFill.color = voice && voice.IsLocalSpeaking ? new Color32(89, 211, 173, 255) : new Color32(88, 124, 255, 255); }
                meter.text = voice ? $"Microphone level: {voice.InputLevelDb:0} dB  ·  {(voice.IsLocalSpeaking ? "Speaking" : "Quiet")}" : "Microphone meter is available during a session.";
            }
        }
        /// <summary>
        /// Logs the exception and shows it in the footer while leaving the panel open.
        /// </summary>
        void ReportError(string action, Exception error)
        {
            Debug.LogException(error, this);
            if (footer) footer.text = $"{action}: {error.Message}. Back / Cancel remains available.";
        }
        /// <summary>
        /// Only the draft is replaced, so Cancel still restores the values from before Open.
        /// </summary>
        void RestoreDefaults()
        {
            try { draft = service.Defaults.Copy(); service.Preview(draft); Refresh(); }
            catch (Exception e) { ReportError("Could not restore defaults", e); }
        }
        /// <summary>
        /// When a display change is pending, the dialog's answers go to ConfirmDisplay and
        /// RevertDisplay, and the baseline is committed later in DisplayResolved; otherwise it is
        /// committed at once.
        /// </summary>
        void Apply()
        {
            if (closing || !service || draft == null) return;
            try
            {
                // Expanded dropdown lists are collapsed first so they do not sit over the
                // confirmation dialog.
                foreach (var dropdown in GetComponentsInChildren<TMP_Dropdown>(true))
                    dropdown.Hide();
                service.Apply(draft);
                if (service && service.DisplayPending && confirmation)
                    confirmation.Show("Keep these display settings?",
                        service.ConfirmDisplay, service.RevertDisplay);
                else CommitOpening();
            }
            catch (Exception error)
            {
                if (service && service.DisplayPending)
                {
                    // Restore the prior display so the panel remains available for
                    // Apply or Cancel.
                    try { service.RevertDisplay(); }
                    catch (Exception displayError) { ReportError("Display restoration failed", displayError); }
                }
                if (confirmation) confirmation.Dismiss();
                ReportError("Could not apply settings", error);
            }
        }
        void CommitOpening()
        {
            // The new baseline is taken from what the service now holds rather than from the
            // draft.
            opening = service.Current.Copy();
            draft = opening.Copy();
            // Only providers already tracked get new baseline volumes.
            foreach (var voice in playerOpening.Keys.ToArray())
                if (voice) playerOpening[voice] = (voice.PlaybackVolume, voice.PlaybackMuted);
            openingSpectatorMode = NetworkSpectator.Local ? (int)NetworkSpectator.Local.VoiceMode : 0;
            if (footer) footer.text = "Settings saved.";
        }
        /// <summary>
        /// Ignored once closing or inactive, so a display revert during Cancel does not commit.
        /// </summary>
        void DisplayResolved()
        {
            if (Active != this || closing || !isActiveAndEnabled) return;
            try
            {
                if (confirmation) confirmation.Dismiss();
                if (service) CommitOpening();
                Refresh();
            }
            catch (Exception error) { ReportError("Display changes finished with an error", error); }
        }
        /// <summary>Restore every opening value, then close.</summary>
        public void Cancel()
        {
            // Close runs in finally, so the panel closes even when restoration throws.
            if (closing) return;
            closing = true;
            InputConsumedFrame = Time.frameCount;
            try { Rollback(); }
            catch (Exception error) { ReportError("Settings restoration failed", error); HudMessageLog.Post($"Settings restoration failed: {error.Message}"); }
            finally { Close(); }
        }
        void Rollback()
        {
            // A failed service restore is held until player volumes and spectator mode are also
            // restored, then rethrown.
            Exception rollbackError = null;
            try { if (service && opening != null) service.Restore(opening); }
            catch (Exception error) { rollbackError = error; }
            foreach (var item in playerOpening)
                if (item.Key) { item.Key.PlaybackVolume = item.Value.Volume; item.Key.PlaybackMuted = item.Value.Muted; }
            if (NetworkSpectator.Local && (int)NetworkSpectator.Local.VoiceMode != openingSpectatorMode)
                NetworkSpectator.Local.ToggleVoiceMode();
            if (rollbackError != null) throw rollbackError;
        }
        void Close()
        {
            cursorPointer?.Dispose();
            cursorPointer = null;
            if (service) service.DisplayResolved -= DisplayResolved;
            // Collapse any expanded dropdown list; a failing Hide must not stop the close.
            foreach (var dropdown in GetComponentsInChildren<TMP_Dropdown>(true))
                try { dropdown.Hide(); } catch (Exception e) { Debug.LogException(e, this); }
            if (confirmation) confirmation.Dismiss();
            // Active is cleared before SetActive(false), so the OnDisable that follows sees Active
            // != this and does not roll back a second time.
            if (Active == this) Active = null;
            // The callback is taken and cleared before deactivation and runs last, after focus is
            // restored, so it may reopen the panel.
            var callback = closed;
            closed = null;
            gameObject.SetActive(false);
            if (previousFocus && previousFocus.activeInHierarchy) EventSystem.current?.SetSelectedGameObject(previousFocus);
            previousFocus = null;
            callback?.Invoke();
        }
        void OnDisable()
        {
            cursorPointer?.Dispose();
            cursorPointer = null;
            // Deactivation while active, for example through a parent object, is handled like
            // Cancel.
            if (Active != this) return;
            closing = true;
            try { Rollback(); }
            catch (Exception error) { ReportError("Settings restoration failed", error); HudMessageLog.Post($"Settings restoration failed: {error.Message}"); }
            finally { Close(); }
        }

        void OnDestroy()
        {
            cursorPointer?.Dispose();
            cursorPointer = null;
            if (service) service.DisplayResolved -= DisplayResolved;
            // Destroying the panel is not a user cancellation, but it must not
            // leave preview overrides behind.
            if (Active == this)
            {
                // Rolls back without calling Close, then drops Active and the close callback
                // without invoking it.
                closing = true;
                try { Rollback(); }
                catch (Exception error) { Debug.LogException(error, this); }
                finally { Active = null; closed = null; }
            }
        }
    }
}
