using Creator;
using Cysharp.Threading.Tasks;
using Gameplay;
using Mosaic.Feather.Runtime.DependencyInjection.Attributes.Injection;
using Mosaic.Feather.Runtime.DependencyInjection.Extensions;
using Player;
using Session;
using Settings;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Debugging
{
    public sealed class PauseMenuView : MonoBehaviour
    {
        /// <summary>Asked by the open local pause menu before a host requests a restart. Nothing is requested unless this is confirmed.</summary>
        public const string RestartConfirmation = "Restart the run? This resets progress for everyone.";
        /// <summary>
        /// Static mirror of the instance flag so other code can check for an open menu without
        /// holding a reference.
        /// </summary>
        public static bool IsOpen { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void RegisterSceneBootstrap()
        {
            // Remove-then-add stops the handler from registering twice.
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        // Gameplay scenes can load after sessions start, so every loaded
        // gameplay scene gets a menu if it has none yet.
        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (!PrototypeScenes.IsGameplay(scene.name)) return;
            // Adds no menu when one already exists.
            if (FindFirstObjectByType<PauseMenuView>()) return;
            var prefab = Resources.Load<PauseMenuView>("PauseMenu");
            if (!prefab) return;
            // The instance is moved into the scene that just loaded, so it unloads with that
            // scene.
            SceneManager.MoveGameObjectToScene(global::PurrNet.UnityProxy.Instantiate(prefab).gameObject, scene);
        }
        [SerializeField] private GameObject popupRoot;
        [SerializeField] private Button resumeButton;
        [SerializeField] private Button optionsButton;
        [SerializeField] private Button returnButton;
        [SerializeField] private Button quitButton;
        [SerializeField] private Button restartButton;
        [SerializeField] private TMP_Text sessionDetails;
        [SerializeField] private OptionsView options;
        [SerializeField] private ConfirmationView confirmation;

        [Inject] private GameSession session;

        private CursorController.Lease cursorPointer;
        private PlayerMotor motor;
        private NetworkSpectator spectator;
        private RunController run;
        private MonoBehaviour restartOwner;
        private bool isOpen;
        private bool leaving;
        // Remember which input the open menu suppressed so closing restores
        // exactly what was blocked (e.g. motor-only, not the spectator).
        private bool wasMotorActive;
        private bool wasSpectatorActive;

        /// <summary>The first scene object implementing IRunRestartPolicy, cached once found.</summary>
        private IRunRestartPolicy RestartPolicy
        {
            get
            {
                if (!restartOwner)
                {
                    // Scans every MonoBehaviour until one is found; runs each time while none
                    // exists, and RefreshRestart calls it every frame while open.
                    foreach (var behaviour in FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
                        if (behaviour is IRunRestartPolicy) { restartOwner = behaviour; break; }
                }
                return restartOwner as IRunRestartPolicy;
            }
        }

        // Restart is offered to the host when a restart policy exists or,
        // failing that, when a server-side RunController is present.
        private void RefreshRestart()
        {
            if (!run) run = FindFirstObjectByType<RunController>();
            if (!restartButton) return;
            var policy = RestartPolicy;
            // Restart is shown only to the host, and only when a policy exists or a server-side
            // RunController is found.
            var authoritative = session && session.IsHost && (policy != null || run && run.isServer);
            restartButton.gameObject.SetActive(authoritative);
            // The policy's CanRestart wins over the RunController's when both exist.
            restartButton.interactable = authoritative && (policy != null ? policy.CanRestart : run.CanRestart) && !leaving;
        }

        private void ConfirmRestart()
        {
            // Checks again at click time because availability may have changed since the last
            // refresh.
            RefreshRestart();
            if (!restartButton || !restartButton.interactable || !confirmation) return;
            confirmation.Show(RestartConfirmation, Restart);
        }

        private void Restart()
        {
            var policy = RestartPolicy;
            // All conditions are checked again when confirmed, since the confirmation can arrive
            // after state has changed.
            if (!session || !session.IsHost || leaving || !(policy != null ? policy.CanRestart : run && run.CanRestart)) return;
            // Closed first, because once leaving is set SetOpen returns early and the menu could
            // no longer close.
            SetOpen(false);
            // leaving is set only when the request is accepted, so a rejected restart leaves the
            // menu usable.
            if (policy != null ? policy.RequestRestart() : run.RequestRestart()) leaving = true;
        }

        private void Awake()
        {
            this.Inject();
        }

        private void Start()
        {
            // Closed by default whatever state the prefab was saved in.
            popupRoot.SetActive(false);
            resumeButton.onClick.AddListener(() => SetOpen(false));
            optionsButton.onClick.AddListener(() => options.Open());
            // Callbacks read the session at click time rather than
            // capturing its state at start.
            returnButton.onClick.AddListener(() =>
                confirmation.Show(
                    session && session.IsHost && session.Mode != SessionMode.Solo
                        ? "Return to the main menu? This ends the session for everyone."
                        : "Return to the main menu?",
                    ReturnToMenu
                )
            );
            if (restartButton) restartButton.onClick.AddListener(ConfirmRestart);
            RefreshRestart();
            // The warning about ending the session is shown only to a host of a non-local session.
            quitButton.onClick.AddListener(() => confirmation.Show(session && session.IsHost && session.Mode != SessionMode.Solo ? "Quit Project S? This ends the session for everyone." : "Quit Project S?", () => Application.Quit()));
        }

        private void Update()
        {
            // Refresh restart availability while open: the restart owner may
            // appear after the menu opened.
            if (isOpen)
            {
                RefreshRestart();
                // Reapplied every frame so input turned back on by something else while open is
                // suppressed again.
                BlockInput();
            }
            // Esc/Start pressed while modal options/confirmation is open
            // belongs to that modal; a single press must not also toggle the
            // menu behind it. Frame-stamped because update order between
            // popups is arbitrary.
            if (OptionsView.Active || confirmation.gameObject.activeSelf
                || OptionsView.InputConsumedFrame == Time.frameCount
                || ConfirmationView.InputConsumedFrame == Time.frameCount)
                return;

            var pressed = Keyboard.current?.escapeKey.wasPressedThisFrame == true
                || Gamepad.current?.startButton.wasPressedThisFrame == true;
            // Controller B is a close affordance only — never a way to open
            // the menu.
            var closePressed = isOpen && Gamepad.current?.buttonEast.wasPressedThisFrame == true;
            // Esc or Start toggles the menu; gamepad B is counted only while open.
            if (pressed || closePressed) SetOpen(!isOpen);
            if (isOpen) BlockInput();
        }

        private void SetOpen(bool value)
        {
            // Does nothing once leaving, so no restore or reopen happens during a return or
            // restart.
            if (isOpen == value || leaving) return;
            isOpen = value;
            IsOpen = value;
            popupRoot.SetActive(value);
            if (value)
            {
                // The restart owner can be created after this menu is
                // instantiated — refresh at open too.
                RefreshRestart();
                // The local motor does not necessarily exist yet when the
                // menu is instantiated at play start. Look it up at open time.
                motor = NetworkPlayer.Local ? NetworkPlayer.Local.GetComponent<PlayerMotor>() : null;
                if (!motor)
                    foreach (var candidate in FindObjectsByType<PlayerMotor>(FindObjectsSortMode.None))
                        if (candidate.InputActive) { motor = candidate; break; }
                spectator = NetworkSpectator.Local;
                // Records input state at open time, before BlockInput turns it off, so closing
                // restores it.
                wasMotorActive = motor && motor.InputActive;
                wasSpectatorActive = spectator && spectator.InputActive;
                BlockInput();
                // The escaped newline is replaced with a real line break.
                sessionDetails.text = $"{(SceneManager.GetActiveScene().name == "DwarfInn" ? "Dwarf Inn" : "Shared Prototype")} · {(session ? session.Mode.ToString() : "Session")}\\nGame continues while this menu is open.".Replace("\\n", "\n");
                resumeButton.Select();
                return;
            }
            // Releases the cursor lease before input is restored.
            cursorPointer?.Dispose();
            cursorPointer = null;
            RestoreInput();
            EventSystem.current?.SetSelectedGameObject(null);
        }

        private void BlockInput()
        {
            if (motor) motor.SetInputActive(false);
            if (NetworkSpectator.Local) NetworkSpectator.Local.SetInputActive(false);
            // Called every frame while open; each call takes a new lease and overwrites the old
            // reference without disposing it.
            cursorPointer = CursorController.RequestPointer(this);
        }

        private void RestoreInput()
        {
            // Restore exactly what the menu suppressed rather than
            // force-enabling inputs another service turned off while open.
            if (motor) motor.SetInputActive(wasMotorActive);
            if (spectator) spectator.SetInputActive(wasSpectatorActive);
        }

        private async void ReturnToMenu()
        {
            if (!session || leaving) return;
            // Set before the await so a second click cannot start another leave.
            leaving = true;
            returnButton.interactable = false;
            await session.LeaveAsync();
        }

        private void OnApplicationFocus(bool focused)
        {
            // Blocks input again when focus returns, as the cursor state may have changed while
            // unfocused.
            if (focused && isOpen) BlockInput();
        }

        private void OnDisable()
        {
            cursorPointer?.Dispose();
            cursorPointer = null;
            IsOpen = false;
            // A pause popup that disappears while open (scene unload)
            // would leave the motor permanently suppressed — restore it.
            if (isOpen && !leaving) RestoreInput();
            isOpen = false;
            if (popupRoot) popupRoot.SetActive(false);
        }

        private void OnDestroy()
        {
            cursorPointer?.Dispose();
            cursorPointer = null;
            IsOpen = false;
            // A popup destroyed while open restores the input it suppressed.
            if (isOpen && !leaving) RestoreInput();
        }

        /// <summary>Pure level seam: normalized -60..0 dB, real silence floored at 0.</summary>
        public static float NormalizeInputLevel(float decibels) => Mathf.InverseLerp(Voice.VoiceActivityInputFilter.MinimumLevelDb, Voice.VoiceActivityInputFilter.MaximumLevelDb, decibels);

        /// <summary>Pure smoothing seam: rises quickly to live peaks, then decays instead of vanishing between records.</summary>
        public static float MoveMeterLevel(float current, float target, float deltaTime)
        {
            // Rises at 12 units per second and falls at 5.5; a negative deltaTime is treated as 0.
            return Mathf.MoveTowards(Mathf.Clamp01(current), Mathf.Clamp01(target),
                (target > current ? 12f : 5.5f) * Mathf.Max(0f, deltaTime));
        }
    }
}
