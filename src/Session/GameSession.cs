/*
 * Runs one networked play session on a PurrNet NetworkManager (solo, LAN host or LAN client),
 * taking it from the Menu scene through connecting, lobby and gameplay loading and back to
 * offline. Initialize runs through the process from GetProcess; it loads saved preferences from
 * PlayerPrefs, hooks the network manager, UDP transport, live-player registry and LAN discovery,
 * and must run before any session call. Every start, join, start-game, leave and recovery path
 * calls BeginOperation, which cancels the previous token and bumps a generation counter. Each
 * await afterwards checks IsCurrent, so a superseded operation stops changing shared state. The
 * server records each joiner's request in assignments and kicks anyone over the caps, clients
 * follow the host into gameplay scenes through the scene module's pre-load event, and results
 * reach the UI only through the public events.
 */
namespace Session
{
    using Cysharp.Threading.Tasks;
    using Creator;
    using Mosaic.Feather.Runtime.Abstractions.Dependency;
    using Mosaic.Feather.Runtime.DependencyInjection.Attributes.Injection;
    using Mosaic.Feather.Runtime.DependencyInjection.Attributes.Provision;
    using Mosaic.Feather.Runtime.DependencyLocation;
    using Mosaic.Processing.Runtime;
    using Mosaic.Processing.Runtime.Abstractions;
    using Player;
    using global::PurrNet;
    using global::PurrNet.Modules;
    using global::PurrNet.Transports;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using UnityEngine;
    using UnityEngine.SceneManagement;

    /// <summary>
    /// Stored as a byte. Connecting and Loading count as in-progress operations through
    /// IsOperationActive, while Lobby and InGame are the only settled states in which a LAN client
    /// starts following a host scene load at once.
    /// </summary>
    public enum SessionState : byte
    {
        Offline,
        Connecting,
        Lobby,
        Loading,
        InGame
    }

    public sealed class GameSession : MonoBehaviour, IDependency, IProcessProvider
    {
        public const int MaxPlayers = 4;
        public const int MaxSpectators = 4;
        /// <summary>
        /// 4 players plus 4 spectators gives 8. This is the UDP transport's connection limit when
        /// hosting and the hard bound OnPlayerJoined checks against networkManager.playerCount.
        /// </summary>
        public const int MaxConnections = MaxPlayers + MaxSpectators;
        /// <summary>
        /// These bounds feed both the inspector Range attribute and the clamp in TickRate.
        /// </summary>
        public const int MinimumTickRate = 20;
        public const int MaximumTickRate = 120;

        [SerializeField] private NetworkManager networkManager;
        [SerializeField] private LocalTransport localTransport;
        [SerializeField] private UDPTransport udpTransport;
        /// <summary>
        /// The serialized value can still be set outside the slider, so readers go through
        /// TickRate: a stored 10 reads as 20 and a stored 200 reads as 120.
        /// </summary>
        [SerializeField, Range(MinimumTickRate, MaximumTickRate), Tooltip("Simulation and network tick rate in Hz. The single authored knob — nothing in the project should assume a particular value; derive from NetworkManager.tickModule instead. Applied before the transport starts, because PurrNet refuses the change once a tick manager runs.")] private int tickRate = 30;
        /// <summary>
        /// Used for gameplay loads, for returning to the menu and for CompleteNetworkLoad, which
        /// every path that ends a session calls.
        /// </summary>
        [Inject] private readonly SceneFlow sceneFlow;

        /// <summary>
        /// Color and role are saved as ints and read back through a byte cast, then checked with
        /// Enum.IsDefined before use.
        /// </summary>
        private const string UsernameKey = "ProjectS.Username";
        private const string PlayerColorKey = "ProjectS.PlayerColor";
        private const string JoinRoleKey = "ProjectS.JoinRole";
        private const string SelectedSceneKey = "ProjectS.SelectedScene";
        private const string MenuScene = "Menu";

        /// <summary>
        /// Created in Initialize, so it is null until then; Update and LanSessions guard against
        /// that.
        /// </summary>
        private LanDiscovery discovery;
        private ScenesModule scenes;
        /// <summary>
        /// Must be a component on this same GameObject; Initialize throws if it is missing.
        /// OnPlayerJoined consumes its per-connection join requests.
        /// </summary>
        private SessionAuthenticator authenticator;
        private bool initialized;
        /// <summary>
        /// leaving and recovering mark a deliberate network shutdown, so the disconnect callbacks
        /// neither start a second recovery nor overwrite lastDisconnectReason.
        /// </summary>
        private bool leaving;
        private bool recovering;
        /// <summary>
        /// Set only by the instance that survives Awake, so a destroyed duplicate skips all cleanup
        /// in OnDestroy and does not unbind the surviving instance.
        /// </summary>
        private bool primary;
        /// <summary>
        /// Cached copy of the last non-empty live roster. Roster falls back to it while the live
        /// registry is empty, and only LeaveAsync and RecoverToMenuAsync clear it.
        /// </summary>
        private readonly List<SessionPlayer> roster = new();
        /// <summary>
        /// Server-side only: keyed by PlayerID, filled in OnPlayerJoined, removed on leave or kick,
        /// and cleared when the session ends. The Assigned* counts are taken from it.
        /// </summary>
        private readonly Dictionary<PlayerID, SessionJoinRequest> assignments = new();
        /// <summary>
        /// Set when a host gameplay load is seen before this client has settled. StartAsync checks
        /// it after the local player spawns and follows the load instead of entering Lobby.
        /// </summary>
        private bool pendingNetworkGameplay;
        /// <summary>
        /// Set for the duration of FollowNetworkGameplayAsync, so a second pre-load event cannot
        /// start a parallel follow.
        /// </summary>
        private bool followingNetworkGameplay;
        private string pendingNetworkGameplayScene = string.Empty;
        /// <summary>
        /// Bumped by BeginOperation and compared by IsCurrent; any async path holding an older
        /// value must not change state.
        /// </summary>
        private int operationGeneration;
        private CancellationTokenSource operationCancellation;
        /// <summary>
        /// Captured from client-side UDP disconnects and reset at each start, so failure messages
        /// can name the cause; null gives the generic message.
        /// </summary>
        private DisconnectReason? lastDisconnectReason;
        private string attemptedEndpoint = "session";

        public SessionState State { get; private set; } = SessionState.Offline;
        public SessionMode Mode { get; private set; }
        public string Username { get; private set; } = "Dwarf";
        public string SelectedScene { get; private set; } = "SharedPrototypeShowcase";
        public PlayerColorId PreferredColor { get; private set; }
        public SessionRole PreferredJoinRole { get; private set; }
        public SessionRole PendingJoinRole { get; private set; }
        /// <summary>
        /// Solo counts as hosting because it runs the server and the client in this process. Mode
        /// alone is not enough, since Mode keeps its last value after the session goes Offline.
        /// </summary>
        public bool IsHost => (Mode is SessionMode.Solo or SessionMode.LanHost) && State != SessionState.Offline;
        public bool IsOperationActive => leaving || recovering || State is SessionState.Connecting or SessionState.Loading;
        /// <summary>
        /// Never reports fewer than one or more than MaxPlayers: an empty roster reads as 1 and six
        /// active players would read as 4.
        /// </summary>
        public int CurrentPlayerCount => Mathf.Clamp(ActivePlayers.Count, 1, MaxPlayers);
        public int SpectatorCount => Spectators.Count;
        /// <summary>
        /// Filters Roster into a new array on every access, so callers get a snapshot rather than a
        /// live view.
        /// </summary>
        public IReadOnlyList<SessionPlayer> ActivePlayers => Roster.Where(player => player.Role == SessionRole.Player).ToArray();
        public IReadOnlyList<SessionPlayer> Spectators => Roster.Where(player => player.Role == SessionRole.Spectator).ToArray();
        internal int AssignedPlayerCount => assignments.Values.Count(x => x.role == SessionRole.Player);
        /// <summary>
        /// Clients and a host with no recorded joins have no assignments; this still reports 1.
        /// </summary>
        public int ExpectedPlayerCount => Mathf.Max(1, AssignedPlayerCount);

        public int TickRate => Mathf.Clamp(tickRate, MinimumTickRate, MaximumTickRate);

        /// <summary>
        /// Called only from StartAsync, before the transport is assigned and started. It writes the
        /// clamped rate only when it differs from the manager's value and does nothing if no
        /// manager is set.
        /// </summary>
        private void ApplyTickRate()
        {
            if (!networkManager) return;
            int rate = TickRate;
            bool differs = networkManager.tickRate != rate;
            if (differs)
            {
                networkManager.tickRate = rate;
            }
        }

        internal int AssignedSpectatorCount => assignments.Values.Count(x => x.role == SessionRole.Spectator);
        /// <summary>
        /// The cast to a nullable lets FirstOrDefault return null when no roster entry is local,
        /// for example before the local player has spawned.
        /// </summary>
        public SessionPlayer? LocalPlayer => Roster.Where(player => player.IsLocal).Select(player => (SessionPlayer?)player).FirstOrDefault();
        /// <summary>
        /// Prefers the live NetworkPlayer registry. When that registry is empty it returns the
        /// cached list, so a brief gap in the registry still shows the last known players.
        /// </summary>
        public IReadOnlyList<SessionPlayer> Roster
        {
            get
            {
                bool has_live_players = NetworkPlayer.LivePlayers.Count > 0;
                bool use_cached = !has_live_players;
                if (use_cached)
                {
                    return roster;
                }

                return NetworkPlayer.LivePlayers.Select(player => player.SessionPlayer).ToArray();
            }
        }
        /// <summary>
        /// Before Initialize creates discovery, this returns an empty array instead of throwing.
        /// </summary>
        public IReadOnlyList<LanSessionInfo> LanSessions => discovery?.Sessions ?? Array.Empty<LanSessionInfo>();

        public event Action<SessionState> StateChanged;
        public event Action RosterChanged;
        public event Action LanSessionsChanged;
        public event Action<string> ConnectionFailed;
        public event Action<string> SessionClosed;
        public event Action<string> ColorSelectionFailed;

        /// <summary>
        /// Exposes this component itself as the provided GameSession dependency.
        /// </summary>
        [Provide]
        private GameSession Provide() => this;

        /// <summary>
        /// If resolution finds a different live GameSession, the throw sends control to the catch,
        /// which destroys this duplicate at once. Any other exception from resolution also destroys
        /// it. Only the survivor sets primary and persists across scene loads.
        /// </summary>
        private void Awake()
        {
            try
            {
                var existing = FeatherDL.Resolve<GameSession>().AnySafe();
                if (existing && existing != this) throw new InvalidOperationException();
                primary = true;
                DontDestroyOnLoad(gameObject);
            }
            catch
            {
                DestroyImmediate(gameObject);
            }
        }

        /// <summary>
        /// Discovery is driven by real time, so a paused timescale does not stall it. While a LAN
        /// host sits in the lobby, the advertisement is rebuilt every frame so player counts,
        /// joinability and scene stay current.
        /// </summary>
        private void Update()
        {
            if (!initialized || discovery == null) return;
            discovery.Tick(Time.realtimeSinceStartup);
            if (Mode == SessionMode.LanHost && State == SessionState.Lobby) discovery.UpdateAdvertisement(CreateAdvertisement());
        }

        /// <summary>
        /// Cleanup mirrors Initialize. Handlers are removed only if they were added, then any
        /// running operation is cancelled, discovery is disposed and the dependency binding is
        /// released from the default bucket.
        /// </summary>
        private void OnDestroy()
        {
            if (!primary) return;
            if (initialized)
            {
                networkManager.onClientConnectionState -= OnClientConnectionState;
                networkManager.onPlayerJoined -= OnPlayerJoined;
                networkManager.onPlayerLeft -= OnPlayerLeft;
                udpTransport.onDisconnected -= OnUdpDisconnected;
                NetworkPlayer.LivePlayersChanged -= NotifyRosterChanged;
            }
            UnsubscribeSceneEvents();
            operationCancellation?.Cancel();
            operationCancellation?.Dispose();
            discovery?.Dispose();
            FeatherDL.Unbind<GameSession>().FromBucket(Mosaic.Feather.Runtime.Settings.FeatherSettings.DefaultBucketIdentifier).Unbind();
        }

        /// <summary>
        /// Initialize runs as the single action of the startup process, so the session is set up
        /// when the dependency framework runs its processes.
        /// </summary>
        public IProcess GetProcess() => new Process().AddProcessable(new ActionProcessable(Initialize));

        private void Initialize()
        {
            using var startup = StartupTiming.Measure("session-initialize");
            {
                // Makes repeated runs harmless, so event handlers are never subscribed twice.
                if (initialized) return;
                if (!networkManager || !localTransport || !udpTransport) throw new InvalidOperationException("GameSession transports are not configured.");
                Username = PlayerPrefs.GetString(UsernameKey, "Dwarf");
                // An out-of-range int is truncated by the byte cast, for example 300 becomes 44.
                // If the result is not a defined PlayerColorId, the preferred color falls back to
                // Teal.
                PlayerColorId savedColor = (PlayerColorId)(byte)PlayerPrefs.GetInt(PlayerColorKey, 0);
                PreferredColor = Enum.IsDefined(typeof(PlayerColorId), savedColor) ? savedColor : PlayerColorId.Teal;
                string savedScene = PlayerPrefs.GetString(SelectedSceneKey, "SharedPrototypeShowcase");
                // A saved scene that is no longer a known gameplay scene falls back to the default
                // showcase scene.
                SelectedScene = PrototypeScenes.IsGameplay(savedScene) ? savedScene : "SharedPrototypeShowcase";
                SessionRole savedRole = (SessionRole)(byte)PlayerPrefs.GetInt(JoinRoleKey, 0);
                PreferredJoinRole = Enum.IsDefined(typeof(SessionRole), savedRole) ? savedRole : SessionRole.Player;
                // The pending role starts equal to the saved preference. JoinLanAsync uses it to
                // decide which kind of slot must be free.
                PendingJoinRole = PreferredJoinRole;
                authenticator = GetComponent<SessionAuthenticator>();
                if (!authenticator) throw new InvalidOperationException("Session authenticator is not configured.");
                // These subscriptions are the ones OnDestroy removes when initialized is true.
                networkManager.onClientConnectionState += OnClientConnectionState;
                networkManager.onPlayerJoined += OnPlayerJoined;
                networkManager.onPlayerLeft += OnPlayerLeft;
                udpTransport.onDisconnected += OnUdpDisconnected;
                NetworkPlayer.LivePlayersChanged += NotifyRosterChanged;
                discovery = new LanDiscovery();
                discovery.SessionsChanged += NotifyLanSessionsChanged;
                // Scanning starts at once so the menu can list LAN hosts. Every start path stops
                // discovery, and LeaveAsync and RecoverToMenuAsync restart scanning.
                discovery.StartScanning();
                initialized = true;
            }
        }

        /// <summary>
        /// The name is normalized first, then compared only against remote players, so keeping your
        /// own current name is not a duplicate. It is persisted only on success, and the change is
        /// local: no network request is sent.
        /// </summary>
        public bool SetUsername(string value, out string error)
        {
            bool normalized = SessionRules.TryNormalizeUsername(value, out var username, out error);
            if (!normalized) return false;
            bool duplicate = SessionRules.IsDuplicate(username, Roster.Where(player => !player.IsLocal));
            if (duplicate)
            {
                error = "That username is already in use.";
                return false;
            }
            Username = username;
            PlayerPrefs.SetString(UsernameKey, username);
            PlayerPrefs.Save();
            return true;
        }

        /// <summary>
        /// Offline, the color is saved at once. In the lobby, the local NetworkPlayer is asked to
        /// change it, and a true return means only that the request was sent. The outcome comes
        /// back through AcceptPreferredColor or RejectPreferredColor.
        /// </summary>
        public bool SetPreferredColor(PlayerColorId color, out string error)
        {
            bool defined = Enum.IsDefined(typeof(PlayerColorId), color);
            if (!defined)
            {
                error = "Choose a valid player color.";
                return false;
            }
            bool gameLocked = State is SessionState.Connecting or SessionState.Loading or SessionState.InGame;
            if (gameLocked)
            {
                error = "Player color is locked while loading or playing.";
                return false;
            }
            bool offline = State == SessionState.Offline;
            if (offline)
            {
                SavePreferredColor(color);
                error = string.Empty;
                return true;
            }
            NetworkPlayer local = NetworkPlayer.LivePlayers
                .FirstOrDefault(player => player.SessionPlayer.IsLocal);
            bool missing = local == null;
            if (missing)
            {
                error = "Local player is not ready.";
                return false;
            }
            local.RequestColorChange(color);
            error = string.Empty;
            return true;
        }

        public bool SetSelectedScene(string sceneName, out string error)
        {
            // Allowed offline, where it only changes the saved default, or for the host in the
            // lobby, where the choice is also advertised and used by StartGameAsync.
            if (!(State == SessionState.Offline || (IsHost && State == SessionState.Lobby)))
            {
                error = "Only the host can choose the game before starting.";
                return false;
            }
            bool known = PrototypeScenes.IsGameplay(sceneName);
            bool unknown = !known;
            if (unknown)
            {
                error = "Choose a game to play.";
                return false;
            }
            bool locked = State is SessionState.Loading or SessionState.InGame;
            if (locked)
            {
                error = "The game is locked once it has started.";
                return false;
            }
            SelectedScene = sceneName;
            PlayerPrefs.SetString(SelectedSceneKey, sceneName);
            PlayerPrefs.Save();
            error = string.Empty;
            return true;
        }

        /// <summary>
        /// The role is part of the join request, so it can change only while offline. It sets both
        /// the saved preference and the role the next join will request.
        /// </summary>
        public bool SetPreferredJoinRole(SessionRole role, out string error)
        {
            bool defined = Enum.IsDefined(typeof(SessionRole), role);
            if (!defined)
            {
                error = "Choose Player or Spectator.";
                return false;
            }
            bool changeable = State == SessionState.Offline;
            bool locked = !changeable;
            if (locked)
            {
                error = "Role is locked while connected.";
                return false;
            }
            PreferredJoinRole = role;
            PendingJoinRole = role;
            PlayerPrefs.SetInt(JoinRoleKey, (int)role);
            PlayerPrefs.Save();
            error = string.Empty;
            return true;
        }

        /// <summary>
        /// Persists the color the session accepted and raises RosterChanged so the UI redraws with
        /// it.
        /// </summary>
        internal void AcceptPreferredColor(PlayerColorId color)
        {
            SavePreferredColor(color);
            RosterChanged?.Invoke();
        }

        internal void RejectPreferredColor(string error)
        {
            ColorSelectionFailed?.Invoke(error);
        }

        /// <summary>
        /// Updates the property and writes PlayerPrefs immediately, so the choice survives a crash.
        /// </summary>
        private void SavePreferredColor(PlayerColorId color)
        {
            PreferredColor = color;
            PlayerPrefs.SetInt(PlayerColorKey, (int)color);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Mode is set before StartAsync because IsHost and the scene-follow logic read it. The
        /// loopback transport needs no address setup.
        /// </summary>
        public async UniTask PlaySoloAsync()
        {
            if (!CanConnect()) return;
            var operation = BeginOperation();
            Mode = SessionMode.Solo;
            discovery.Stop();
            await StartAsync(localTransport, true, operation.generation, operation.token);
        }

        public async UniTask HostLanAsync()
        {
            if (!CanConnect()) return;
            var operation = BeginOperation();
            Mode = SessionMode.LanHost;
            udpTransport.address = "127.0.0.1";
            udpTransport.serverPort = SessionRules.DefaultGamePort;
            udpTransport.maxConnections = MaxConnections;
            discovery.Stop();
            await StartAsync(udpTransport, true, operation.generation, operation.token);
            if (State == SessionState.Lobby) discovery.StartAdvertising(CreateAdvertisement());
        }

        /// <summary>
        /// Fullness depends on the role this client will request. For example, a session with 4 of
        /// 4 players but 2 of 4 spectators rejects a Player join but accepts a Spectator join. A
        /// rejection only raises ConnectionFailed and leaves state untouched.
        /// </summary>
        public UniTask JoinLanAsync(LanSessionInfo session)
        {
            bool full = PendingJoinRole == SessionRole.Player
                ? session.PlayerCount >= session.MaxPlayers
                : session.SpectatorCount >= session.MaxSpectators;
            if (!session.IsJoinable || full)
            {
                ConnectionFailed?.Invoke(PendingJoinRole == SessionRole.Player
                    ? "That LAN session has no active-player slots."
                    : "That LAN session has no spectator slots.");
                return UniTask.CompletedTask;
            }
            return JoinLanAsync(session.Address, session.Port);
        }

        /// <summary>
        /// A port of 0 or a blank address is refused before any operation starts. The address is
        /// trimmed before it is handed to the UDP transport.
        /// </summary>
        public async UniTask JoinLanAsync(string address, ushort port = SessionRules.DefaultGamePort)
        {
            if (!CanConnect()) return;
            bool invalid = string.IsNullOrWhiteSpace(address) || port == 0;
            if (invalid)
            {
                ConnectionFailed?.Invoke("Enter a valid host address.");
                return;
            }
            var operation = BeginOperation();
            Mode = SessionMode.LanClient;
            udpTransport.address = address.Trim();
            udpTransport.serverPort = port;
            discovery.Stop();
            await StartAsync(udpTransport, false, operation.generation, operation.token);
        }

        public UniTask RefreshLanSessionsAsync()
        {
            // Refreshing only makes sense while offline, because every session path stops
            // discovery.
            if (State == SessionState.Offline) discovery.Refresh();
            return UniTask.CompletedTask;
        }

        /// <summary>
        /// Only the host in the lobby can start. Cancellation by a newer operation returns to Lobby
        /// unless the session already went Offline. Any other failure recovers to the menu and
        /// reports the message through ConnectionFailed.
        /// </summary>
        public async UniTask StartGameAsync()
        {
            if (!(IsHost && State == SessionState.Lobby)) return;
            var operation = BeginOperation();
            discovery.Stop();
            SetState(SessionState.Loading);
            try
            {
                await sceneFlow.LoadGameplayAsync(SelectedScene);
                if (IsCurrent(operation.generation)) SetState(SessionState.InGame);
            }
            catch (OperationCanceledException)
            {
                if (IsCurrent(operation.generation) && State != SessionState.Offline) SetState(SessionState.Lobby);
            }
            catch (Exception exception)
            {
                if (IsCurrent(operation.generation)) await RecoverToMenuAsync(operation.generation, exception.Message, false, operation.token);
            }
        }

        /// <summary>
        /// Works from any state. BeginOperation cancels an in-flight connect or load, and the
        /// leaving flag stops the client disconnect that follows from triggering recovery.
        /// </summary>
        public async UniTask LeaveAsync()
        {
            var operation = BeginOperation();
            leaving = true;
            try
            {
                UnsubscribeSceneEvents();
                discovery.Stop();
                networkManager.StopClient();
                networkManager.StopServer();
                // Cleanup must finish before the menu loads. If it times out, the exception skips
                // the menu load, and its message goes to ConnectionFailed.
                await WaitForNetworkCleanupAsync(operation.token);
                await LoadMenuSafelyAsync(operation.generation, operation.token);
            }
            catch (OperationCanceledException) when (!IsCurrent(operation.generation))
            {
            }
            catch (Exception exception)
            {
                if (IsCurrent(operation.generation)) ConnectionFailed?.Invoke(exception.Message);
            }
            finally
            {
                // The reset runs only if no newer operation began meanwhile, so a fresh session
                // started right after leaving is not wiped.
                if (IsCurrent(operation.generation))
                {
                    roster.Clear();
                    assignments.Clear();
                    RosterChanged?.Invoke();
                    pendingNetworkGameplay = false;
                    followingNetworkGameplay = false;
                    recovering = false;
                    leaving = false;
                    SetState(SessionState.Offline);
                    RosterChanged?.Invoke();
                    discovery.StartScanning();
                    sceneFlow.CompleteNetworkLoad();
                }
            }
        }

        /// <summary>
        /// Both this session's state and the network manager must be offline, so a manager that is
        /// still shutting down blocks a new start.
        /// </summary>
        private bool CanConnect()
        {
            if (State == SessionState.Offline && networkManager.isOffline) return true;
            ConnectionFailed?.Invoke("Leave the current session first.");
            return false;
        }

        /// <summary>
        /// The steps run in a fixed order: check the Menu scene, record it as the original scene,
        /// record the endpoint for messages, set Connecting, apply the tick rate, assign the
        /// transport, then start. The tick rate must be set before the transport starts.
        /// </summary>
        private async UniTask StartAsync(GenericTransport transport, bool host, int generation, CancellationToken token)
        {
            try
            {
                token.ThrowIfCancellationRequested();
                var activeScene = SceneManager.GetActiveScene();
                // Sessions start only from the Menu scene, which is also the scene recovery
                // returns to.
                if (activeScene.name != MenuScene) throw new InvalidOperationException("A session can only start from the Menu scene.");
                networkManager.ResetOriginalScene(activeScene);
                attemptedEndpoint = ReferenceEquals(transport, udpTransport)
                    ? $"{udpTransport.address}:{udpTransport.serverPort}"
                    : "local session";
                lastDisconnectReason = null;
                SetState(SessionState.Connecting);
                ApplyTickRate();
                networkManager.transport = transport;
                SubscribeSceneEvents();

                // Hosting starts the server and then a client in this same process, so the host
                // also gets a local player.
                if (host)
                {
                    networkManager.StartServer();
                    networkManager.StartClient();
                }
                else
                {
                    networkManager.StartClient();
                }

                await WaitForConnectionAsync(token);
                if (!IsCurrent(generation)) return;
                // This subscribes again after connecting. SubscribeSceneEvents first removes the
                // earlier handler, so it rebinds to the scene module exposed now without doubling
                // the handler.
                SubscribeSceneEvents();
                await WaitForLocalPlayerAsync(token);
                if (host)
                {
                    if (IsCurrent(generation)) SetState(SessionState.Lobby);
                    return;
                }
                // The host began a gameplay load while this client was still connecting, and
                // OnNetworkSceneLoading only recorded it. The client joins that load now instead
                // of showing the lobby.
                if (pendingNetworkGameplay)
                {
                    await FollowNetworkGameplayAsync(pendingNetworkGameplayScene, generation, token);
                    return;
                }
                if (IsCurrent(generation)) SetState(SessionState.Lobby);
            }
            catch (OperationCanceledException) when (!IsCurrent(generation))
            {
            }
            catch (Exception exception)
            {
                if (IsCurrent(generation)) await RecoverToMenuAsync(generation, exception.Message, false, token);
            }
        }

        /// <summary>
        /// Waits up to 10 seconds of real time. Disconnected before any Connecting state is treated
        /// as not yet started, but Connecting followed by Disconnected fails at once. Both failure
        /// and timeout throw with the formatted reason.
        /// </summary>
        private async UniTask WaitForConnectionAsync(CancellationToken token)
        {
            float deadline = Time.realtimeSinceStartup + 10f;
            bool started = false;
            while (Time.realtimeSinceStartup < deadline)
            {
                ConnectionState state = networkManager.clientState;
                bool connected = state == ConnectionState.Connected;
                if (connected) return;
                bool connecting = state == ConnectionState.Connecting;
                if (connecting) started = true;
                bool disconnected = state == ConnectionState.Disconnected;
                if (started && disconnected) break;
                await UniTask.Yield(PlayerLoopTiming.Update, token);
            }
            throw new InvalidOperationException(FormatConnectionFailure(attemptedEndpoint, lastDisconnectReason, false));
        }

        /// <summary>
        /// Connecting is not enough: the local NetworkPlayer must appear within 10 seconds,
        /// otherwise the message says the lobby player did not spawn.
        /// </summary>
        private async UniTask WaitForLocalPlayerAsync(CancellationToken token)
        {
            float deadline = Time.realtimeSinceStartup + 10f;
            while (!NetworkPlayer.LivePlayers.Any(player => player.SessionPlayer.IsLocal))
            {
                bool expired = Time.realtimeSinceStartup >= deadline;
                if (expired) throw new TimeoutException(FormatConnectionFailure(attemptedEndpoint, lastDisconnectReason, true));
                await UniTask.Yield(PlayerLoopTiming.Update, token);
            }
        }

        /// <summary>
        /// An unplanned client disconnect during a session starts a new operation, cancelling
        /// whatever was running, and recovers with closed set, so the UI gets SessionClosed rather
        /// than ConnectionFailed.
        /// </summary>
        private void OnClientConnectionState(ConnectionState state)
        {
            if (state != ConnectionState.Disconnected || State == SessionState.Offline || leaving || recovering) return;
            var operation = BeginOperation();
            HandleSessionClosedAsync(operation.generation, operation.token).Forget();
        }

        private async UniTaskVoid HandleSessionClosedAsync(int generation, CancellationToken token)
        {
            await RecoverToMenuAsync(generation, FormatConnectionFailure(attemptedEndpoint, lastDisconnectReason, false), true, token);
        }

        /// <summary>
        /// Only client-side disconnects outside a deliberate shutdown are recorded, so the later
        /// failure message reflects why the host dropped this client.
        /// </summary>
        private void OnUdpDisconnected(global::PurrNet.Transports.Connection connection, DisconnectReason reason, bool asServer)
        {
            if (!asServer && !leaving && !recovering) lastDisconnectReason = reason;
        }

        /// <summary>
        /// Runs on the server for first joins only; a reconnect keeps its earlier assignment.
        /// Without a connection or a stored request, the player defaults to a Teal player named
        /// Player.
        /// </summary>
        private void OnPlayerJoined(PlayerID player, bool isReconnect, bool asServer)
        {
            if (!asServer || isReconnect) return;
            bool has_connection = networkManager.playerModule.TryGetConnection(player, out var connection);
            if (!has_connection || !authenticator.TryConsume(connection, out var request)) request = new SessionJoinRequest("Player", PlayerColorId.Teal, SessionRole.Player);
            // The newcomer is recorded before counting, so the counts include them. With 4 players
            // assigned, a fifth makes AssignedPlayerCount 5, which exceeds 4, so that player is
            // removed and kicked.
            assignments[player] = request;
            bool too_many_players = request.role == SessionRole.Player && AssignedPlayerCount > MaxPlayers;
            bool too_many_spectators = request.role != SessionRole.Player && AssignedSpectatorCount > MaxSpectators;
            bool capacity_violation = too_many_players || too_many_spectators;
            bool bound_violation = networkManager.playerCount > MaxConnections || capacity_violation;
            // A join that fits every cap is still refused once loading or gameplay has begun.
            bool late_join = !bound_violation && State is SessionState.Loading or SessionState.InGame;
            bool reject = bound_violation || late_join;
            if (reject)
            {
                assignments.Remove(player);
                networkManager.playerModule.KickPlayer(player);
            }
        }

        /// <summary>
        /// Only the server keeps assignments, so client-side leave notices are ignored.
        /// </summary>
        private void OnPlayerLeft(PlayerID player, bool asServer)
        {
            bool host = asServer;
            if (host) assignments.Remove(player);
        }

        internal bool TryGetJoinRequest(PlayerID player, out SessionJoinRequest request)
        {
            return assignments.TryGetValue(player, out request);
        }

        /// <summary>
        /// Maps each known denial to a message; null or any other value gives the generic rejection
        /// text.
        /// </summary>
        internal void HandleJoinDenied(SessionJoinDenial? denial)
        {
            string reason = denial switch
            {
                SessionJoinDenial.PlayerSlotsFull => "The lobby has no active-player slots.",
                SessionJoinDenial.SpectatorSlotsFull => "The lobby has no spectator slots.",
                SessionJoinDenial.RunAlreadyStarted => "The playtest has already started.",
                _ => "The host rejected the session request.",
            };
            ConnectionFailed?.Invoke(reason);
        }

        /// <summary>
        /// Always unsubscribes first, so at most one handler is attached. If the manager has no
        /// scene module, scenes stays null and no handler is added.
        /// </summary>
        private void SubscribeSceneEvents()
        {
            UnsubscribeSceneEvents();
            scenes = networkManager.sceneModule;
            bool available = scenes != null;
            if (!available) return;
            scenes.onPreSceneLoaded += OnNetworkSceneLoading;
        }

        private void UnsubscribeSceneEvents()
        {
            bool available = scenes != null;
            if (!available) return;
            scenes.onPreSceneLoaded -= OnNetworkSceneLoading;
            scenes = null;
        }

        /// <summary>
        /// Acts only for a LAN client's own callback. It ignores the server side, host and solo
        /// modes, leaving, unknown scene ids and non-gameplay scenes. The target is always
        /// recorded, but following starts here only when settled in Lobby or InGame and not already
        /// following.
        /// </summary>
        private void OnNetworkSceneLoading(global::PurrNet.SceneID scene, bool asServer)
        {
            bool host = asServer;
            bool hostOrSolo = Mode != SessionMode.LanClient;
            bool reset = leaving;
            if (host || hostOrSolo || reset || scenes == null || !scenes.TryGetSceneState(scene, out var state) || !IsGameplayScene(state.scene.name)) return;
            pendingNetworkGameplay = true;
            pendingNetworkGameplayScene = state.scene.name;
            bool lobby = State == SessionState.Lobby;
            bool gameplay = State == SessionState.InGame;
            bool settled = lobby || gameplay;
            bool pending = !settled;
            bool active = followingNetworkGameplay;
            bool reject = pending || active;
            if (reject) return;
            // Uses the current operation's generation and token, falling back to the object's
            // destroy token if no operation has ever begun.
            FollowNetworkGameplayAsync(state.scene.name, operationGeneration, operationCancellation?.Token ?? destroyCancellationToken).Forget();
        }

        /// <summary>
        /// A stale or duplicate call returns at once. InGame is committed only if the load finished
        /// while still current and still Loading, so a recovery that moved to Offline meanwhile is
        /// not overwritten.
        /// </summary>
        private async UniTask FollowNetworkGameplayAsync(string sceneName, int generation, CancellationToken token)
        {
            bool stale = !IsCurrent(generation);
            bool running = followingNetworkGameplay;
            bool reject = stale || running;
            if (reject) return;
            followingNetworkGameplay = true;
            SetState(SessionState.Loading);
            try
            {
                await sceneFlow.FollowNetworkGameplayAsync(sceneName);
                bool still_loading = State == SessionState.Loading;
                bool commit = IsCurrent(generation) && still_loading;
                if (commit) SetState(SessionState.InGame);
            }
            catch (OperationCanceledException) when (!IsCurrent(generation))
            {
            }
            catch (Exception exception)
            {
                if (IsCurrent(generation)) await RecoverToMenuAsync(generation, exception.Message, false, token);
            }
            finally
            {
                // The flags are cleared only by the current operation; otherwise BeginOperation
                // has already reset them for the newer one.
                if (IsCurrent(generation))
                {
                    pendingNetworkGameplay = false;
                    followingNetworkGameplay = false;
                }
            }
        }

        /// <summary>
        /// Every new operation cancels and disposes the previous token source. The new source is
        /// linked to the destroy token, so destroying the object cancels it too. For example, a
        /// join holding generation 3 is superseded when Leave bumps the counter to 4, and the
        /// join's IsCurrent(3) checks then fail.
        /// </summary>
        private (int generation, CancellationToken token) BeginOperation()
        {
            operationCancellation?.Cancel();
            operationCancellation?.Dispose();
            operationCancellation = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
            pendingNetworkGameplay = false;
            followingNetworkGameplay = false;
            int generation = Interlocked.Increment(ref operationGeneration);
            return (generation, operationCancellation.Token);
        }

        /// <summary>
        /// Only the latest BeginOperation call is current; every earlier generation is treated as
        /// stale.
        /// </summary>
        private bool IsCurrent(int generation)
        {
            return generation == Volatile.Read(ref operationGeneration);
        }

        /// <summary>
        /// Polls every frame for up to 10 seconds until both the client and the server report
        /// Disconnected. Otherwise it throws with both states in the message.
        /// </summary>
        private async UniTask WaitForNetworkCleanupAsync(CancellationToken token)
        {
            float deadline = Time.realtimeSinceStartup + 10;
            while ((networkManager.clientState != ConnectionState.Disconnected ||
                    networkManager.serverState != ConnectionState.Disconnected) &&
                Time.realtimeSinceStartup < deadline)
            {
                await UniTask.Yield(PlayerLoopTiming.Update, token);
            }
            bool client_clean = networkManager.clientState == ConnectionState.Disconnected;
            bool server_clean = networkManager.serverState == ConnectionState.Disconnected;
            bool clean = client_clean && server_clean;
            bool dirty = !clean;
            if (dirty)
            {
                throw new TimeoutException($"Network cleanup timed out (client={networkManager.clientState}, " +
                                           $"server={networkManager.serverState}).");
            }
        }

        /// <summary>
        /// Stops the network, waits for cleanup, then returns to the menu. A failure in those steps
        /// does not stop the reset; its text is appended, for example "Could not connect to host.
        /// Menu recovery failed: ...". The closed flag picks SessionClosed over ConnectionFailed.
        /// </summary>
        private async UniTask RecoverToMenuAsync(int generation, string message, bool closed, CancellationToken token)
        {
            bool stale = !IsCurrent(generation);
            bool reject = stale;
            if (reject) return;
            recovering = true;
            string recoveryError = null;
            try
            {
                UnsubscribeSceneEvents();
                discovery.Stop();
                networkManager.StopClient();
                networkManager.StopServer();
                await WaitForNetworkCleanupAsync(token);
                bool current = IsCurrent(generation);
                if (current) await LoadMenuSafelyAsync(generation, token);
            }
            catch (OperationCanceledException) when (!IsCurrent(generation))
            {
            }
            catch (Exception exception)
            {
                bool current = IsCurrent(generation);
                if (current) recoveryError = exception.Message;
            }
            finally
            {
                // As in LeaveAsync, a newer operation that started during recovery keeps its
                // state, and no message is raised for this stale recovery.
                if (IsCurrent(generation))
                {
                    roster.Clear();
                    assignments.Clear();
                    RosterChanged?.Invoke();
                    pendingNetworkGameplay = false;
                    followingNetworkGameplay = false;
                    recovering = false;
                    SetState(SessionState.Offline);
                    RosterChanged?.Invoke();
                    discovery.StartScanning();
                    sceneFlow.CompleteNetworkLoad();
                    string finalMessage = string.IsNullOrEmpty(recoveryError)
                        ? message
                        : $"{message} Menu recovery failed: {recoveryError}";
                    if (closed)
                    {
                        SessionClosed?.Invoke(finalMessage);
                    }
                    else
                    {
                        ConnectionFailed?.Invoke(finalMessage);
                    }
                }
            }
        }
        /// <summary>
        /// Prefers the scene flow's menu return. On any failure other than a superseded
        /// cancellation, it loads the Menu scene directly. If that cannot start, the bare throw
        /// rethrows the original scene-flow exception.
        /// </summary>
        private async UniTask LoadMenuSafelyAsync(int generation, CancellationToken token)
        {
            try
            {
                await sceneFlow.ReturnToMenuAsync();
            }
            catch (OperationCanceledException) when (!IsCurrent(generation))
            {
                throw;
            }
            catch
            {
                token.ThrowIfCancellationRequested();
                AsyncOperation operation = SceneManager.LoadSceneAsync(MenuScene);
                if (operation == null) throw;
                await operation.ToUniTask(progress: null, PlayerLoopTiming.Update, token);
            }
            finally
            {
                // The network load is marked complete even when both menu loads fail, unless a
                // newer operation now owns it.
                if (IsCurrent(generation)) sceneFlow.CompleteNetworkLoad();
            }
        }
        /// <summary>
        /// A blank endpoint reads as "host". A missing local player takes priority over any
        /// disconnect reason. A null or unlisted reason gives "Could not connect to ...".
        /// </summary>
        private static string FormatConnectionFailure(string endpoint, DisconnectReason? reason, bool connectedWithoutPlayer)
        {
            endpoint = string.IsNullOrWhiteSpace(endpoint) ? "host" : endpoint;
            if (connectedWithoutPlayer) return $"Connected to {endpoint}, but the lobby player did not spawn.";
            return reason switch
            {
                DisconnectReason.ServerRequest => $"The host at {endpoint} rejected the connection.",
                DisconnectReason.Timeout => $"The connection to {endpoint} timed out.",
                DisconnectReason.ClientRequest => $"The connection to {endpoint} was cancelled.",
                _ => $"Could not connect to {endpoint}.",
            };
        }

        /// <summary>
        /// Joinable only in the lobby with a free slot of either kind. For example, 4 players and 2
        /// spectators is joinable, while 4 and 4 is not.
        /// </summary>
        private LanSessionInfo CreateAdvertisement()
        {
            return new LanSessionInfo(string.Empty, SessionRules.DefaultGamePort, Username, ActivePlayers.Count, MaxPlayers,
                Spectators.Count, MaxSpectators,
                State == SessionState.Lobby && (ActivePlayers.Count < MaxPlayers || Spectators.Count < MaxSpectators),
                SelectedScene);
        }

        /// <summary>
        /// The event fires only on a real change, so repeating the current state is silent.
        /// </summary>
        private void SetState(SessionState value)
        {
            bool same = State == value;
            if (same) return;
            State = value;
            StateChanged?.Invoke(value);
        }

        private static bool IsGameplayScene(string sceneName) => PrototypeScenes.IsGameplay(sceneName);

        /// <summary>
        /// While a session is active, an empty live registry leaves the cache untouched, so Roster
        /// keeps showing the last players. Offline, an empty registry clears it. RosterChanged
        /// fires either way.
        /// </summary>
        private void NotifyRosterChanged()
        {
            var liveRoster = NetworkPlayer.LivePlayers.Select(player => player.SessionPlayer).ToArray();
            bool has_live_players = liveRoster.Length > 0;
            bool gameplay_active = State != SessionState.Offline;
            bool transient_empty_registry = !has_live_players && gameplay_active;
            bool update_roster = !transient_empty_registry;
            if (update_roster)
            {
                roster.Clear();
                roster.AddRange(liveRoster);
            }
            RosterChanged?.Invoke();
        }

        private void NotifyLanSessionsChanged()
        {
            LanSessionsChanged?.Invoke();
        }
    }
}
