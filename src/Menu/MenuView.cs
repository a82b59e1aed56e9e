/*
 * Drives the title and lobby menu: it feeds the username, role, color and game choices into the
 * injected GameSession, starts solo, host, join, start and leave operations on it, and redraws the
 * panels from the session's state. Start wires the button listeners and subscribes to session
 * events, which OnDestroy removes again. Most handlers end by calling Refresh, which recomputes
 * status text, visibility, interactability, roster, game and color widgets and a default selection
 * from scratch. The busy, joining and leaving flags block overlapping async operations; they are
 * reset in finally blocks, in OnEnable, when the session goes Offline, and when LateUpdate sees an
 * operation end while Offline. LAN discovery results are rebuilt into buttons by RefreshSessions,
 * and picking one fills the address field so Join can use the discovered info.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Session;
using PurrNet;
using Player;
using Settings;
using Mosaic.Feather.Runtime.DependencyInjection.Attributes;
using Mosaic.Feather.Runtime.DependencyInjection.Extensions;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.Serialization;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using Cysharp.Threading.Tasks;
using Creator;

namespace Menu
{
    public sealed class MenuView : MonoBehaviour
    {
        [SerializeField] private TMP_InputField username;
        [FormerlySerializedAs("roomCode")]
        [SerializeField] private TMP_InputField address;
        [SerializeField] private Button soloButton;
        [SerializeField] private Button hostButton;
        [SerializeField] private Button refreshButton;
        [SerializeField] private Button joinButton;
        [SerializeField] private Button startButton;
        [SerializeField] private Button leaveButton;
        [SerializeField] private RectTransform sessionsContent;
        [SerializeField] private Button sessionButtonPrefab;
        [SerializeField] private TMP_Text status;
        /// <summary>
        /// Parallel arrays indexed by roster position. RefreshRoster bounds-checks each one
        /// separately, so they may differ in length or hold empty slots without throwing.
        /// </summary>
        [SerializeField] private GameObject[] rosterRows;
        [SerializeField] private Image[] rosterColorChips;
        [SerializeField] private TMP_Text[] rosterNames;
        [SerializeField] private TMP_Text[] rosterColorNames;
        [SerializeField] private TMP_Text usernameValidation;
        [SerializeField] private Button[] colorButtons;
        [SerializeField] private TMP_Text colorName;
        [SerializeField] private TMP_Text colorValidation;
        [SerializeField] private Button playerRoleButton;
        [SerializeField] private Button spectatorRoleButton;
        [SerializeField] private TMP_Text roleValue;
        [SerializeField, Tooltip("Which games the host may open. A scene here must also be a gameplay scene, or the run HUD and pause menu never spawn in it.")]
        private GameChoice[] games;
        [SerializeField] private TMP_Text gameValue;
        [SerializeField] private GameObject offlineContent;
        [SerializeField] private GameObject lobbyContent;
        /// <summary>
        /// Filled by this.Inject() in Awake. Start shows an unavailable message and wires nothing
        /// when it is missing; the button handlers assume it is set.
        /// </summary>
        [Injection.Inject] private GameSession session;
        /// <summary>
        /// Buttons instantiated by RefreshSessions, destroyed and cleared on each rebuild; Update
        /// uses the count for the browser status line.
        /// </summary>
        private readonly List<Button> sessionButtons = new();
        /// <summary>
        /// Cleared on every RefreshSessions rebuild and restored only if selectedEndpoint is still
        /// in the filtered list; Join uses it only while the address field still equals its
        /// endpoint.
        /// </summary>
        private LanSessionInfo? selectedSession;
        private bool joining;
        private bool leaving;
        private bool busy;
        /// <summary>
        /// Last IsOperationActive value seen by LateUpdate, so Refresh runs once per change instead
        /// of every frame.
        /// </summary>
        private bool previousOperation;
        private EventSystem menuEventSystem;
        private InputSystemUIInputModule menuInputModule;
        private bool browsing;
        /// <summary>
        /// When set, this replaces the computed status text and shows the dismiss button; back,
        /// dismiss, opening the browser and starting an operation clear it.
        /// </summary>
        private string errorMessage;
        /// <summary>
        /// Unscaled-time deadline until which the browser reports a search in progress; RefreshLan
        /// sets it three seconds ahead.
        /// </summary>
        private float searchingUntil;
        /// <summary>
        /// Endpoint string of the picked LAN session; unlike selectedSession it survives
        /// RefreshSessions rebuilds and drives the highlight.
        /// </summary>
        private string selectedEndpoint;
        /// <summary>
        /// Scene name of the host's game as a client sees it: taken from the discovered session on
        /// join, or from the host's replicated player in Update, and null when unknown or offline.
        /// </summary>
        private string connectedGame;

        [SerializeField] private GameObject browserContent, directContent;
        [SerializeField] private Button browseButton, backButton, directButton, copyButton, optionsButton, quitButton,
            dismissButton;
        [SerializeField] private TMP_Dropdown gameFilter;
        [SerializeField] private TMP_Text browserStatus, lobbyDetails;
        [SerializeField] private OptionsView options;
        [SerializeField] private ConfirmationView confirmation;

        /// <summary>
        /// Pointer lease from CursorController, disposed in OnDisable and OnDestroy.
        /// </summary>
        private CursorController.Lease cursorPointer;

        /// <summary>
        /// One host-selectable game: the label shown for it, the scene compared against
        /// session.SelectedScene, and the button that selects it.
        /// </summary>
        [System.Serializable]
        private struct GameChoice
        {
            public string displayName;
            public string sceneName;
            public Button button;
        }


        /// <summary>
        /// ShowCursor does not touch session, so it can run before injection.
        /// </summary>
        private void Awake()
        {
            ShowCursor();
            this.Inject();
        }

        /// <summary>
        /// Clears the operation flags and the browser state so a re-enabled menu starts with its
        /// actions usable, then redraws; skipped when there is no session.
        /// </summary>
        private void OnEnable()
        {
            RestoreLiveMenuInput();
            if (session)
            {
                joining = false;
                leaving = false;
                busy = false;
                browsing = false;
                Refresh();
            }
        }

        private void OnApplicationFocus(bool focused)
        {
            if (focused)
                RestoreLiveMenuInput();
        }

        /// <summary>
        /// Releases the pointer lease; OnEnable gets a new one through RestoreLiveMenuInput.
        /// </summary>
        private void OnDisable()
        {
            cursorPointer?.Dispose();
            cursorPointer = null;
        }

        /// <summary>
        /// Enables whichever EventSystem is current, its input module and that module's "UI" action
        /// map, then requests a pointer lease stored in cursorPointer.
        /// </summary>
        private void ShowCursor()
        {
            // Many scenes may have been entered before this menu. Re-enable the
            // current scene's UI module instead of fighting the hidden cursor.
            if (EventSystem.current)
            {
                EventSystem.current.enabled = true;
                var module = EventSystem.current.GetComponent<InputSystemUIInputModule>();
                if (module)
                {
                    module.enabled = true;
                    if (module.actionsAsset)
                        module.actionsAsset.FindActionMap("UI", false)?.Enable();
                }
            }
            cursorPointer = CursorController.RequestPointer(this);
        }

        /// <summary>
        /// Only acts while this menu's scene is the active scene, so a gameplay scene loaded on top
        /// keeps control of input.
        /// </summary>
        private void RestoreLiveMenuInput()
        {
            if (SceneManager.GetActiveScene() != gameObject.scene)
                return;
            // The search includes inactive objects because a deactivated EventSystem has to be
            // found before it can be switched back on; the result is cached for later calls.
            if (!menuEventSystem)
                menuEventSystem = FindObjectsByType<EventSystem>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                    .FirstOrDefault(e => e.gameObject.scene == gameObject.scene);
            if (menuEventSystem)
            {
                if (!menuEventSystem.gameObject.activeSelf) menuEventSystem.gameObject.SetActive(true);
                if (!menuEventSystem.enabled) menuEventSystem.enabled = true;
                // Makes this scene's EventSystem the one that receives UI input, in case another
                // scene's system had become current.
                if (EventSystem.current != menuEventSystem) EventSystem.current = menuEventSystem;
                if (!menuInputModule) menuInputModule = menuEventSystem.GetComponent<InputSystemUIInputModule>();
                if (menuInputModule)
                {
                    if (!menuInputModule.enabled) menuInputModule.enabled = true;
                    menuInputModule.actionsAsset?.FindActionMap("UI", false)?.Enable();
                }
            }
            ShowCursor();
        }

        private void Start()
        {
            if (!session)
            {
                status.text = "Game session is unavailable.";
                return;
            }

            // Limits names to 20 characters on one line; SessionRules still validates the text on
            // every change and on end of edit.
            username.characterLimit = 20;
            username.lineType = TMP_InputField.LineType.SingleLine;
            username.contentType = TMP_InputField.ContentType.Standard;
            username.text = session.Username;
            username.onEndEdit.AddListener(OnUsernameEndEdit);
            username.onValueChanged.AddListener(ValidateUsername);
            // The join button's enabled state depends on the address text, so each edit redraws.
            address.onValueChanged.AddListener(_ => Refresh());
            soloButton.onClick.AddListener(PlaySolo);
            hostButton.onClick.AddListener(Host);
            refreshButton?.onClick.AddListener(RefreshLan);
            joinButton.onClick.AddListener(Join);
            startButton.onClick.AddListener(StartGame);
            leaveButton.onClick.AddListener(Leave);
            playerRoleButton?.onClick.AddListener(() => SelectRole(SessionRole.Player));
            spectatorRoleButton?.onClick.AddListener(() => SelectRole(SessionRole.Spectator));
            if (games != null)
                foreach (var game in games)
                {
                    // Copied into a local so each lambda captures its own scene name.
                    string sceneName = game.sceneName;
                    game.button?.onClick.AddListener(() => SelectGame(sceneName));
                }
            if (colorButtons != null)
                for (int i = 0; i < colorButtons.Length; i++)
                {
                    // Button index i selects PlayerColorId value i, so the authored button order
                    // must match the enum order.
                    var color = (PlayerColorId)i;
                    colorButtons[i]?.onClick.AddListener(() => SelectColor(color));
                }
            // Session events drive redraws; both failures and session closure go to ShowError, so
            // the message sticks until dismissed.
            session.StateChanged += OnStateChanged;
            session.RosterChanged += Refresh;
            session.LanSessionsChanged += RefreshSessions;
            session.ConnectionFailed += ShowError;
            session.SessionClosed += ShowError;
            session.ColorSelectionFailed += ShowColorError;
            browseButton?.onClick.AddListener(OpenBrowser);
            // Leaving the browser also drops any error so the offline panel's status returns to
            // the session state.
            backButton?.onClick.AddListener(() => { browsing = false; errorMessage = null; Refresh(); });
            directButton?.onClick.AddListener(() => directContent.SetActive(!directContent.activeSelf));
            // Copies the "address:port" string that HostEndpoints builds for this machine.
            copyButton?.onClick.AddListener(() => GUIUtility.systemCopyBuffer = HostEndpoints());
            optionsButton?.onClick.AddListener(() => options.Open());
            quitButton?.onClick.AddListener(() => confirmation.Show("Quit Project S?", () => Application.Quit()));
            dismissButton?.onClick.AddListener(() => { errorMessage = null; Refresh(); });
            // Changing the filter only rebuilds the list from the sessions already discovered; it
            // starts no new search.
            gameFilter?.onValueChanged.AddListener(_ => RefreshSessions());
            Refresh();
            // Builds the session list once at start in case discovery already has results.
            RefreshSessions();
        }

        /// <summary>
        /// Mirrors Start: disposes the lease and removes each session subscription, skipping the
        /// removal when there is no session.
        /// </summary>
        private void OnDestroy()
        {
            cursorPointer?.Dispose();
            cursorPointer = null;
            if (!session) return;
            session.StateChanged -= OnStateChanged;
            session.RosterChanged -= Refresh;
            session.LanSessionsChanged -= RefreshSessions;
            session.ConnectionFailed -= ShowError;
            session.SessionClosed -= ShowError;
            session.ColorSelectionFailed -= ShowColorError;
        }

        /// <summary>
        /// Returns false and shows the session's message when the name is rejected; on success it
        /// writes back session.Username, which may differ from the typed text.
        /// </summary>
        private bool SaveUsername(string value)
        {
            if (!session.SetUsername(value, out string message))
            {
                if (usernameValidation) usernameValidation.text = message;
                return false;
            }
            username.text = session.Username;
            if (usernameValidation) usernameValidation.text = string.Empty;
            return true;
        }

        private void OnUsernameEndEdit(string value) => SaveUsername(value);

        /// <summary>
        /// Live feedback only: checks the text through SessionRules on each keystroke without
        /// storing it.
        /// </summary>
        private void ValidateUsername(string value)
        {
            if (usernameValidation)
                usernameValidation.text = SessionRules.TryNormalizeUsername(
                    value, out _, out string message) ? string.Empty : message;
        }

        /// <summary>
        /// Saves the name first and aborts if it is invalid; busy blocks re-entry while the solo
        /// setup is awaited.
        /// </summary>
        private async void PlaySolo()
        {
            if (busy || !SaveUsername(username.text)) return;
            busy = true;
            errorMessage = null;
            Refresh();
            try
            {
                await session.PlaySoloAsync();
                // Solo play goes straight into the game once the session reports Lobby, skipping
                // the lobby screen.
                if (session.State == SessionState.Lobby)
                    await session.StartGameAsync();
            }
            finally
            {
                busy = false;
                // The awaited calls can outlive this component; the check skips Refresh if the
                // object was destroyed meanwhile.
                if (this) Refresh();
            }
        }

        private async void Host()
        {
            if (busy || !SaveUsername(username.text)) return;
            busy = true;
            errorMessage = null;
            Refresh();
            try
            {
                await session.HostLanAsync();
            }
            finally
            {
                busy = false;
                if (this) Refresh();
            }
        }

        /// <summary>
        /// Not gated by busy; it only starts a discovery pass, and results arrive through
        /// LanSessionsChanged.
        /// </summary>
        private async void RefreshLan()
        {
            searchingUntil = Time.unscaledTime + 3f;
            await session.RefreshLanSessionsAsync();
        }

        private void OpenBrowser()
        {
            browsing = true;
            errorMessage = null;
            // Sets filter index 1, which RefreshSessions treats as "same game as
            // session.SelectedScene", without firing onValueChanged; RefreshLan then starts a
            // search.
            if (gameFilter) gameFilter.SetValueWithoutNotify(1);
            Refresh();
            RefreshLan();
        }

        void Update()
        {
            // Escape or gamepad East closes the browser only when neither the options view nor the
            // confirmation is open and neither consumed input this frame, so one press does not
            // close two layers.
            if (browsing && !OptionsView.Active && !confirmation.gameObject.activeSelf &&
                OptionsView.InputConsumedFrame != Time.frameCount &&
                ConfirmationView.InputConsumedFrame != Time.frameCount &&
                (Keyboard.current?.escapeKey.wasPressedThisFrame == true ||
                 Gamepad.current?.buttonEast.wasPressedThisFrame == true))
            { browsing = false; Refresh(); }
            // A live client learns the host's game the moment the roster replicates.
            if (session && session.Mode == SessionMode.LanClient)
            {
                // Polls the replicated host player each frame and redraws only when its lobby
                // scene differs from connectedGame.
                var host = NetworkPlayer.LivePlayers.FirstOrDefault(p => p.SessionPlayer.IsHost);
                if (host && !string.IsNullOrEmpty(host.LobbyGameScene) && host.LobbyGameScene != connectedGame)
                {
                    connectedGame = host.LobbyGameScene;
                    Refresh();
                }
            }
            // Status precedence: searching, then empty, then a count; with the deadline passed and
            // 3 buttons it reads "3 sessions · Choose a session to join".
            if (browsing && browserStatus)
                browserStatus.text = Time.unscaledTime < searchingUntil ? "Searching your local network…"
                    : sessionButtons.Count == 0 ? "No sessions found. Try Refresh or Join by IP."
                    : $"{sessionButtons.Count} sessions · Choose a session to join";
        }

        /// <summary>
        /// Catches operations that finish without a StateChanged event: when one ends Offline the
        /// flags are cleared so the buttons re-enable.
        /// </summary>
        private void LateUpdate()
        {
            if (session && previousOperation != session.IsOperationActive)
            {
                previousOperation = session.IsOperationActive;
                if (!previousOperation && session.State == SessionState.Offline)
                { busy = false; joining = false; leaving = false; }
                Refresh();
            }
            // The title menu, its ESC/gamepad-B navigation, and its cursor must survive
            // every menu-only scene that use-case flow passes through.
            if (session && (session.State == SessionState.Offline || session.State == SessionState.Lobby) &&
                SceneManager.GetActiveScene() == gameObject.scene)
                RestoreLiveMenuInput();
        }

        /// <summary>
        /// Builds the "address:port" string other machines use to join this host, with
        /// SessionRules.DefaultGamePort as the port.
        /// </summary>
        private static string HostEndpoints()
        {
            // Takes the first IPv4, non-loopback unicast address on an interface that is up and
            // has a gateway other than IPAddress.Any; if none is found, it tries the DNS addresses
            // of the host name.
            var hostAddress = (NetworkInterface.GetAllNetworkInterfaces()
                        .Where(n => n.OperationalStatus == OperationalStatus.Up &&
                                    n.GetIPProperties().GatewayAddresses.Any(g =>
                                        !g.Address.Equals(IPAddress.Any)))
                        .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                        .Select(a => a.Address)
                        .Where(ip => ip.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(ip)))
                    .FirstOrDefault() ??
                Dns.GetHostAddresses(Dns.GetHostName())
                    .FirstOrDefault(ip => ip.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(ip));
            // Falls back to loopback when no candidate address was found, so the string is never
            // empty.
            return $"{hostAddress?.ToString() ?? "127.0.0.1"}:{SessionRules.DefaultGamePort}";
        }

        /// <summary>
        /// joining and busy both block entry, so a join cannot start while another operation is
        /// pending.
        /// </summary>
        private async void Join()
        {
            if (joining || busy || !SaveUsername(username.text)) return;
            errorMessage = null;
            joining = true;
            Refresh();
            try
            {
                // The discovered session is used only while the address field still shows its
                // endpoint; an edited address goes through manual parsing.
                if (selectedSession is { } selected && address.text == selected.Endpoint)
                {
                    connectedGame = selected.GameScene;
                    await session.JoinLanAsync(selected);
                }
                else
                {
                    // A parse failure shows the message and returns; the finally block still
                    // clears joining and redraws.
                    if (!SessionRules.TryParseEndpoint(
                        address.text, out string parsedAddress, out ushort parsedPort, out string endpointError))
                    { ShowError(endpointError); return; }
                    // A manual join has no discovery info, so the game stays unknown until Update
                    // reads the host's replicated scene.
                    connectedGame = null;
                    await session.JoinLanAsync(parsedAddress, parsedPort);
                }
            }
            finally
            {
                joining = false;
                if (this) Refresh();
            }
        }

        /// <summary>
        /// Starts the game for the lobby; the button is shown only to the host in Lobby, and busy
        /// prevents double starts.
        /// </summary>
        private async void StartGame()
        {
            if (busy) return;
            busy = true;
            errorMessage = null;
            Refresh();
            try
            {
                await session.StartGameAsync();
            }
            finally
            {
                busy = false;
                if (this) Refresh();
            }
        }

        /// <summary>
        /// Asks for confirmation first; a host is warned that leaving ends the session for
        /// everyone.
        /// </summary>
        private void Leave()
        {
            confirmation.Show(
                session.IsHost ? "Leave this lobby? This ends the session for everyone." : "Leave this lobby?",
                LeaveConfirmed);
        }

        /// <summary>
        /// Guarded by its own leaving flag rather than busy, so leaving remains possible while
        /// another operation is pending.
        /// </summary>
        private async void LeaveConfirmed()
        {
            if (leaving) return;
            leaving = true;
            Refresh();
            try
            {
                await session.LeaveAsync();
            }
            finally
            {
                leaving = false;
                if (this) Refresh();
            }
        }

        /// <summary>
        /// Going Offline clears every operation flag and connectedGame and closes overlays before
        /// the redraw.
        /// </summary>
        private void OnStateChanged(SessionState value)
        {
            if (value == SessionState.Offline)
            {
                joining = false;
                busy = false;
                leaving = false;
                connectedGame = null;
                RestoreMenuInput();
            }
            Refresh();
        }

        /// <summary>
        /// Closes the options view if it is the active one, the confirmation and every dropdown,
        /// including those under inactive children, then re-enables this scene's EventSystem.
        /// </summary>
        private void RestoreMenuInput()
        {
            if (options && OptionsView.Active == options) options.Cancel();
            if (confirmation) confirmation.Dismiss();
            // The menu keeps many modal subtrees mounted. Dismiss every dropdown overlay, too.
            foreach (var dropdown in GetComponentsInChildren<TMP_Dropdown>(true))
                dropdown.Hide();
            RestoreLiveMenuInput();
            var ev = menuEventSystem;
            if (!ev) return;
            ev.gameObject.SetActive(true);
            ev.enabled = true;
            EventSystem.current = ev;
                // Restart the input module and clear the current selection.
                var input = ev.GetComponent<InputSystemUIInputModule>();
                // Disabling and re-enabling the module restarts it.
                if (input) { input.enabled = false; input.enabled = true; }
                // With nothing selected, the following Refresh picks the default control for the
                // new state.
                ev.SetSelectedGameObject(null);
        }

        /// <summary>
        /// Sets the status directly without a full Refresh; the message then persists through later
        /// redraws because Refresh prefers errorMessage.
        /// </summary>
        private void ShowError(string value)
        {
            errorMessage = value;
            status.text = value;
        }

        /// <summary>
        /// Color errors use their own label and do not set errorMessage, so they do not take over
        /// the status line.
        /// </summary>
        private void ShowColorError(string value)
        {
            if (colorValidation) colorValidation.text = value;
            Refresh();
        }

        /// <summary>
        /// The session decides whether the color is allowed; on success the validation text is
        /// cleared and the checkmarks redraw.
        /// </summary>
        private void SelectColor(PlayerColorId color)
        {
            if (!session.SetPreferredColor(color, out string message))
            {
                ShowColorError(message);
                return;
            }
            if (colorValidation) colorValidation.text = string.Empty;
            Refresh();
        }

        /// <summary>
        /// Rejections go to the main status as a sticky error.
        /// </summary>
        private void SelectGame(string sceneName)
        {
            if (!session.SetSelectedScene(sceneName, out string message))
            { ShowError(message); return; }
            Refresh();
        }

        /// <summary>
        /// Also rebuilds the session list because a session button's enabled state depends on the
        /// preferred role's free slots.
        /// </summary>
        private void SelectRole(SessionRole role)
        {
            if (!session.SetPreferredJoinRole(role, out string message))
            {
                ShowError(message);
                return;
            }
            Refresh();
            RefreshSessions();
        }

        /// <summary>
        /// Recomputes the whole menu from session state and the local flags, so it is safe to call
        /// after any change.
        /// </summary>
        private void Refresh()
        {
            // An error wins; otherwise Lobby maps to a mode label and other states print their
            // enum name. For example, Lobby as LanClient gives "Connected to LAN host".
            status.text = errorMessage ?? (session.State == SessionState.Lobby
                ? session.Mode == SessionMode.LanHost ? "LAN lobby" : session.Mode == SessionMode.LanClient ? "Connected to LAN host" : session.State.ToString() : session.State.ToString());
            RefreshRoster();
            startButton.gameObject.SetActive(session.IsHost && session.State == SessionState.Lobby);
            leaveButton.gameObject.SetActive(session.State != SessionState.Offline);
            // Username and role can be changed only while Offline.
            username.interactable = session.State == SessionState.Offline;
            if (playerRoleButton) playerRoleButton.interactable = session.State == SessionState.Offline;
            if (spectatorRoleButton) spectatorRoleButton.interactable = session.State == SessionState.Offline;
            if (roleValue) roleValue.text = session.PreferredJoinRole == SessionRole.Player
                ? "Joining as Player" : "Joining as Spectator";
            RefreshGames();
            // Any pending local flag or session operation disables the start, solo, host, browse
            // and join actions.
            bool interactable = !joining && !busy && !session.IsOperationActive;
            soloButton.interactable = interactable;
            hostButton.interactable = interactable;
            browseButton.interactable = interactable;
            // Join also needs non-blank address text.
            joinButton.interactable = interactable && !string.IsNullOrWhiteSpace(address.text);
            if (dismissButton) dismissButton.gameObject.SetActive(!string.IsNullOrEmpty(errorMessage));
            // The browser is shown only while Offline, so a connection closes it even if browsing
            // is still true.
            if (browserContent) browserContent.SetActive(browsing && session.State == SessionState.Offline);
            // A host sees its own selected game and its endpoint to share; a client sees
            // connectedGame, or "Game unknown", and a waiting line.
            if (lobbyDetails) lobbyDetails.text = $"{(session.IsHost ? DescribeGame(session.SelectedScene) : DescribeGame(connectedGame ?? "Game unknown"))} · Players {session.ActivePlayers.Count}/{GameSession.MaxPlayers} · Spectators {session.SpectatorCount}/{GameSession.MaxSpectators}\n{(session.IsHost ? HostEndpoints() : "Waiting for the host to start")} ";
            leaveButton.interactable = !leaving;
            if (offlineContent)
                offlineContent.SetActive(session.State == SessionState.Offline && !browsing);
            if (lobbyContent)
                lobbyContent.SetActive(session.State != SessionState.Offline);
            RefreshColors();
            startButton.interactable = interactable;
            // An existing visible selection is kept; otherwise focus goes to the first control
            // that fits the state: refresh or username Offline, start for the host, or leave.
            if (EventSystem.current && EventSystem.current.currentSelectedGameObject &&
                EventSystem.current.currentSelectedGameObject.activeInHierarchy) return;
            if (session.State == SessionState.Offline)
            {
                if (browsing) refreshButton.Select();
                else username.Select();
            }
            else if (startButton.gameObject.activeInHierarchy) startButton.Select();
            else if (leaveButton.gameObject.activeInHierarchy) leaveButton.Select();
        }

        /// <summary>
        /// Highlights the current game button and updates the game label; only Offline or a lobby
        /// host may change the choice.
        /// </summary>
        private void RefreshGames()
        {
            // A client shows the host's game rather than its own local selection; offline, its own.
            bool client = session.Mode == SessionMode.LanClient && session.State != SessionState.Offline;
            string current = client ? connectedGame : session.SelectedScene;
            bool editable = session.State == SessionState.Offline || session.State == SessionState.Lobby && session.IsHost;
            if (games != null)
                foreach (var game in games)
                {
                    if (!game.button) continue;
                    game.button.interactable = editable;
                    // The blue tone marks the current game and the dark tone the others; the same
                    // pair is used for the selected session in RefreshSessions.
                    game.button.image.color = game.sceneName == current
                        ? new Color32(47, 66, 115, 255) : new Color32(27, 32, 44, 255);
                    var label = game.button.GetComponentInChildren<TMP_Text>(true);
                    if (label && !string.IsNullOrEmpty(game.displayName)) label.text = game.displayName;
                }
            if (gameValue)
                gameValue.text = DescribeGame(client
                    ? connectedGame ?? "Game unknown" : session.SelectedScene);
        }

        /// <summary>
        /// Maps a scene name to its configured display name; unmatched input is returned as given,
        /// so "Game unknown" passes through as its own label.
        /// </summary>
        private string DescribeGame(string sceneName)
        {
            if (games != null)
                foreach (var game in games)
                    if (game.sceneName == sceneName && !string.IsNullOrEmpty(game.displayName))
                        return game.displayName;
            return sceneName;
        }

        /// <summary>
        /// Shows one row per roster entry and hides the rest; entries beyond the number of rows are
        /// not displayed.
        /// </summary>
        private void RefreshRoster()
        {
            if (rosterRows == null) return;
            var roster = session.Roster;
            for (int i = 0; i < rosterRows.Length; i++)
            {
                bool occupied = i < roster.Count;
                if (rosterRows[i]) rosterRows[i].SetActive(occupied);
                if (!occupied) continue;
                var player = roster[i];
                // Players get their palette color; spectators get a fixed neutral chip because
                // they hold no color.
                if (rosterColorChips != null && i < rosterColorChips.Length && rosterColorChips[i])
                    rosterColorChips[i].color = player.Role == SessionRole.Player
                        ? PlayerColorPalette.GetColor(player.ColorId)
                        : new Color32(190, 181, 166, 255);
                // The host tag takes precedence, so a spectating host is labeled "[Host]" rather
                // than "[Spectator]".
                if (rosterNames != null && i < rosterNames.Length && rosterNames[i])
                    rosterNames[i].text = player.IsHost ? player.Username + "  [Host]"
                        : player.Role == SessionRole.Spectator ? player.Username + "  [Spectator]" : player.Username;
                // Spectators show "Observer" in place of a color name.
                if (rosterColorNames != null && i < rosterColorNames.Length && rosterColorNames[i])
                    rosterColorNames[i].text = player.Role == SessionRole.Player
                        ? PlayerColorPalette.GetName(player.ColorId)
                        : "Observer";
            }
        }

        /// <summary>
        /// Offline the preferred color is shown; in a session it is the local player's color,
        /// falling back to the preference while the local player is absent.
        /// </summary>
        private void RefreshColors()
        {
            if (colorButtons == null) return;
            var selected = session.State == SessionState.Offline
                ? session.PreferredColor
                : session.LocalPlayer?.ColorId ?? session.PreferredColor;
            // Selection is allowed Offline or in Lobby as a Player, except Offline with Spectator
            // as the preferred role.
            bool canSelect = session.State == SessionState.Offline ||
                             session.State == SessionState.Lobby && session.LocalPlayer?.Role == SessionRole.Player;
            if (session.State == SessionState.Offline && session.PreferredJoinRole == SessionRole.Spectator)
                canSelect = false;
            // Stops at whichever is shorter, the button array or the palette, so extra buttons
            // stay unconfigured.
            for (int i = 0; i < colorButtons.Length && i < PlayerColorPalette.Count; i++)
            {
                var button = colorButtons[i];
                if (!button) continue;
                var color = (PlayerColorId)i;
                // The local player is excluded so their own color is never shown as taken and
                // stays selectable; spectators hold no color.
                bool taken = session.Roster.Any(player => !player.IsLocal && player.Role == SessionRole.Player &&
                                                          player.ColorId == color);
                button.interactable = canSelect && !taken;
                button.image.color = PlayerColorPalette.GetColor(color);
                // Toggles optional children named "Check" and "Lock" by name; a button without
                // them is skipped silently.
                SetChildActive(button.transform, "Check", color == selected);
                SetChildActive(button.transform, "Lock", taken);
                // The outline, if the button has one, marks the selected color too.
                if (button.TryGetComponent(out Outline outline)) outline.enabled = color == selected;
            }
            if (colorName) colorName.text = "Selected: " + PlayerColorPalette.GetName(selected);
            ConfigureColorNavigation();
        }

        /// <summary>Links settings selectors into a predictable, pointer-free menu.</summary>
        private void ConfigureColorNavigation()
        {
            // Without color buttons the username-to-colors wiring below would have no target, so
            // nothing is linked.
            if (colorButtons == null || colorButtons.Length == 0) return;
            // Down from the colors goes to solo Offline, otherwise to start when it is shown, else
            // to leave.
            var nextAction = session.State == SessionState.Offline ? (Selectable)soloButton
                : startButton.gameObject.activeInHierarchy ? (Selectable)startButton : leaveButton;
            var usernameNav = username.navigation;
            usernameNav.mode = Navigation.Mode.Explicit;
            usernameNav.selectOnDown = playerRoleButton ? playerRoleButton : colorButtons[0];
            username.navigation = usernameNav;
            if (playerRoleButton && spectatorRoleButton)
            {
                var playerNav = playerRoleButton.navigation;
                playerNav.mode = Navigation.Mode.Explicit;
                playerNav.selectOnUp = username;
                playerNav.selectOnRight = spectatorRoleButton;
                playerNav.selectOnDown = colorButtons[0];
                playerRoleButton.navigation = playerNav;
                var spectatorNav = spectatorRoleButton.navigation;
                spectatorNav.mode = Navigation.Mode.Explicit;
                spectatorNav.selectOnUp = username;
                spectatorNav.selectOnLeft = playerRoleButton;
                spectatorNav.selectOnDown = colorButtons[0];
                spectatorRoleButton.navigation = spectatorNav;
            }
            for (int i = 0; i < colorButtons.Length; i++)
            {
                if (!colorButtons[i]) continue;
                var navigation = colorButtons[i].navigation;
                navigation.mode = Navigation.Mode.Explicit;
                // Navigation traverses the authored ring, so taken colors remain visible
                // and accessible but can never capture pointer-free selection.
                navigation.selectOnLeft = FindAvailableColorButton(i, -1);
                navigation.selectOnRight = FindAvailableColorButton(i, 1);
                // Up returns to the spectator button when Spectator is preferred and it exists,
                // else to the player button, else to username.
                navigation.selectOnUp = session.PreferredJoinRole == SessionRole.Spectator && spectatorRoleButton
                    ? spectatorRoleButton : playerRoleButton ? playerRoleButton : (Selectable)username;
                navigation.selectOnDown = nextAction;
                colorButtons[i].navigation = navigation;
            }
        }

        /// <summary>
        /// Walks the ring in the given direction for the next interactable button and returns the
        /// start button when none is; with 6 buttons, start 0 and direction -1, the first index is
        /// (0 - 1 + 6) % 6 = 5.
        /// </summary>
        private Button FindAvailableColorButton(int start, int direction)
        {
            for (int step = 1; step <= colorButtons.Length; step++)
            {
                int index = (start + direction * step + colorButtons.Length) % colorButtons.Length;
                if (colorButtons[index] && colorButtons[index].interactable) return colorButtons[index];
            }
            return colorButtons[start];
        }

        /// <summary>
        /// Activates or deactivates a named direct child and writes only when the state differs; a
        /// missing child is ignored.
        /// </summary>
        private static void SetChildActive(Transform parent, string childName, bool active)
        {
            var child = parent.Find(childName);
            if (child && child.gameObject.activeSelf != active) child.gameObject.SetActive(active);
        }

        /// <summary>
        /// Rebuilds the buttons from session.LanSessions, discarding the old ones and the old
        /// selectedSession.
        /// </summary>
        private void RefreshSessions()
        {
            if (!sessionsContent || !sessionButtonPrefab) return;
            foreach (var button in sessionButtons) UnityProxy.Destroy(button.gameObject);
            sessionButtons.Clear();
            selectedSession = null;
            foreach (var info in session.LanSessions)
            {
                var copy = info;
                // With filter index 1, sessions whose game differs from session.SelectedScene are
                // skipped.
                if (gameFilter && gameFilter.value == 1 && copy.GameScene != session.SelectedScene) continue;
                if (copy.Endpoint == selectedEndpoint) selectedSession = copy;
                var button = UnityProxy.Instantiate(sessionButtonPrefab, sessionsContent);
                button.gameObject.SetActive(true);
                var label = button.GetComponentInChildren<TMP_Text>();
                if (label) label.text = $"{copy.HostUsername}  ·  {DescribeGame(string.IsNullOrEmpty(copy.GameScene) ? "Game unknown" : copy.GameScene)}\nPlayers {copy.PlayerCount}/{copy.MaxPlayers}  ·  Spectators {copy.SpectatorCount}/{copy.MaxSpectators}  ·  {(copy.IsJoinable ? "Open" : "In game")}  ·  {copy.Endpoint}";
                var background = button.image;
                background.color = copy.Endpoint == selectedEndpoint
                    ? new Color32(47, 66, 115, 255)
                    : new Color32(27, 32, 44, 255);
                // A session is clickable only if joinable and the preferred role has room; as a
                // Player, 4 of 4 players disables it even if spectator slots are free.
                button.interactable = copy.IsJoinable && (session.PreferredJoinRole == SessionRole.Player
                    ? copy.PlayerCount < copy.MaxPlayers
                    : copy.SpectatorCount < copy.MaxSpectators);
                // Each button captures its own copy of the session info.
                button.onClick.AddListener(() => SelectSession(copy));
                sessionButtons.Add(button);
            }
        }

        /// <summary>
        /// Remembers the pick, opens the direct panel and puts its endpoint in the address field so
        /// Join matches it; the rebuild then re-highlights the list.
        /// </summary>
        private void SelectSession(LanSessionInfo value)
        {
            selectedSession = value;
            selectedEndpoint = value.Endpoint;
            if (directContent) directContent.SetActive(true);
            address.text = value.Endpoint;
            RefreshSessions();
            Refresh();
        }
    }
}
