// Replacement for PurrNet: NetworkManager (server/client start and stop, players, authentication, spawning, ticks).
using System;
using System.Collections.Generic;
using System.IO;
using PurrNet.Authentication;
using PurrNet.Modules;
using PurrNet.Transports;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PurrNet
{
    /// <summary>
    /// One manager holds the server side and the client side of this process. A client started
    /// while the server runs in the same manager (a host) is connected in-process whatever the
    /// transport; a client of another process goes through the transport (UDPTransport).
    /// Player ids start at 1 in the order players are accepted; PlayerID.Server (0) means none.
    /// </summary>
    [DefaultExecutionOrder(-1000)]
    public sealed partial class NetworkManager : MonoBehaviour
    {
        private static NetworkManager _main;
        public static NetworkManager main => _main;

        [SerializeField] private GenericTransport _transport;
        [SerializeField] private AuthenticationLayer _authenticator;
        [SerializeField] private int _tickRate = 20;

        private TickManager _tickModule;
        private ScenesModule _sceneModule;
        private PlayersManager _playerModule;
        private readonly RollbackModule _rollbackModule = new();
        private GenericTransport _activeTransport;
        private Scene _originalScene;

        public ConnectionState serverState { get; private set; } = ConnectionState.Disconnected;
        public ConnectionState clientState { get; private set; } = ConnectionState.Disconnected;
        public bool isServer => serverState == ConnectionState.Connected;
        public bool isClient => clientState == ConnectionState.Connected;
        public bool isServerOnly => isServer && !isClient;
        private bool isClientOnly => isClient && !isServer;
        public bool isOffline => serverState == ConnectionState.Disconnected && clientState == ConnectionState.Disconnected;

        public PlayerID localPlayer { get; private set; }
        public int playerCount => playerModule._players.Count;

        public GenericTransport transport
        {
            get => _transport;
            set => _transport = value;
        }

        public GenericTransport currentTransport => _activeTransport ? _activeTransport : _transport;

        public AuthenticationLayer authenticator
        {
            get => _authenticator;
            set => _authenticator = value;
        }

        public int tickRate
        {
            get => _tickRate;
            set
            {
                if (!isOffline)
                {
                    Debug.LogError("The tick rate cannot change while the network runs.");
                    return;
                }
                _tickRate = value;
                _tickModule = null;
            }
        }

        public TickManager tickModule => _tickModule ??= new TickManager(_tickRate);
        public ScenesModule sceneModule => _sceneModule ??= new ScenesModule(this);
        public PlayersManager playerModule => _playerModule ??= new PlayersManager(this);
        public RollbackModule rollbackModule => _rollbackModule;
        public Scene originalScene => _originalScene;

        public event Action<PlayerID, bool, bool> onPlayerJoined;
        public event Action<PlayerID, bool> onPlayerLeft;
        public event Action<ConnectionState> onClientConnectionState;

        public void ResetOriginalScene(Scene scene) => _originalScene = scene;

        /// <summary>
        /// In this stub the target, channel and asServer arguments are ignored and the result is
        /// always UDPTransport.MaxPayload. PurrNet instead looks up the target's connection and
        /// asks the active transport for that connection's MTU on the given channel.
        /// </summary>
        public int GetMTU(PlayerID target, Channel channel, bool asServer) => UDPTransport.MaxPayload;

        private void Awake()
        {
            if (!_main) _main = this;
            SceneManager.sceneLoaded += OnUnitySceneLoaded;
            SceneManager.sceneUnloaded += OnUnitySceneUnloaded;
        }

        private void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnUnitySceneLoaded;
            SceneManager.sceneUnloaded -= OnUnitySceneUnloaded;
            StopClient();
            StopServer();
            if (ReferenceEquals(_main, this)) _main = null;
        }

        private void OnApplicationQuit()
        {
            StopClient();
            StopServer();
        }

        private void Update()
        {
            if (_activeTransport) _activeTransport.Poll();
            if (isOffline) return;
            tickModule.Advance(Time.unscaledDeltaTime);
            if (isServer) ServerUpdate();
            if (isClientOnly) ClientUpdate();
            SendTransforms();
            SweepDestroyed();
        }

        // ---------------------------------------------------------------- start / stop

        public void StartServer()
        {
            if (serverState != ConnectionState.Disconnected) return;
            var t = ResolveTransport();
            if (!t) return;
            PrepareStart();
            SetServerState(ConnectionState.Connecting);
            _activeTransport = t;
            if (!t.StartServerInternal(this))
            {
                SetServerState(ConnectionState.Disconnected);
                if (clientState == ConnectionState.Disconnected) _activeTransport = null;
                return;
            }
            SetServerState(ConnectionState.Connected);
            SpawnSceneObjects();
        }

        public void StartClient()
        {
            if (clientState != ConnectionState.Disconnected) return;
            var t = ResolveTransport();
            if (!t) return;
            PrepareStart();
            SetClientState(ConnectionState.Connecting);
            if (isServer)
            {
                // The host's own client: connected in-process.
                var peer = new Peer { connection = new Connection(0), local = true };
                _peers[peer.connection] = peer;
                _localPeer = peer;
                ClientBeginAuthentication();
                return;
            }
            _activeTransport = t;
            if (!t.StartClientInternal(this))
                ClientTornDown(DisconnectReason.ClientRequest, true);
        }

        public void StopServer()
        {
            if (serverState == ConnectionState.Disconnected) return;
            if (_localPeer != null) StopClient();
            foreach (var peer in new List<Peer>(_peers.Values))
            {
                _activeTransport?.ServerDisconnect(peer.connection, DisconnectReason.ServerRequest);
                ServerRemovePeer(peer, DisconnectReason.ServerRequest);
            }
            _peers.Clear();
            _replicated.Clear();
            DespawnAll();
            SetServerState(ConnectionState.Disconnected);
            _activeTransport?.StopServerInternal();
            if (clientState == ConnectionState.Disconnected) _activeTransport = null;
            playerModule._players.Clear();
            playerModule._connections.Clear();
            sceneModule.Reset();
            _nextPlayerId = 1;
        }

        public void StopClient()
        {
            if (clientState == ConnectionState.Disconnected) return;
            if (_localPeer != null)
            {
                var peer = _localPeer;
                _localPeer = null;
                ServerRemovePeer(peer, DisconnectReason.ClientRequest);
                ClientTornDown(DisconnectReason.ClientRequest, false);
                return;
            }
            _activeTransport?.StopClientInternal();
            ClientTornDown(DisconnectReason.ClientRequest, true);
        }

        private GenericTransport ResolveTransport()
        {
            if (_transport) return _transport;
            _transport = GetComponent<GenericTransport>();
            if (!_transport) Debug.LogError("NetworkManager has no transport.");
            return _transport;
        }

        private void PrepareStart()
        {
            PackingStartup.EnsureRegistered();
            if (!_authenticator) _authenticator = GetComponent<AuthenticationLayer>();
            if (!_authenticator) _authenticator = FindFirstObjectByType<AuthenticationLayer>(FindObjectsInactive.Include);
            if (isOffline) _tickModule = new TickManager(_tickRate);
        }

        private void SetServerState(ConnectionState state)
        {
            if (serverState == state) return;
            serverState = state;
        }

        private void SetClientState(ConnectionState state)
        {
            if (clientState == state) return;
            clientState = state;
            try { onClientConnectionState?.Invoke(state); }
            catch (Exception e) { Debug.LogException(e); }
        }

        private void RaisePlayerJoined(PlayerID player, bool asServer)
        {
            try { onPlayerJoined?.Invoke(player, false, asServer); }
            catch (Exception e) { Debug.LogException(e); }
        }

        private void RaisePlayerLeft(PlayerID player, bool asServer)
        {
            try { onPlayerLeft?.Invoke(player, asServer); }
            catch (Exception e) { Debug.LogException(e); }
        }

        // ---------------------------------------------------------------- server side

        private sealed class Peer
        {
            public Connection connection;
            public bool local;
            public PlayerID? player;
        }

        private readonly Dictionary<Connection, Peer> _peers = new();
        private Peer _localPeer;
        private ulong _nextPlayerId = 1;
        private float _tickBroadcastTimer;

        internal void TransportServerConnected(Connection connection)
        {
            if (!isServer) return;
            _peers[connection] = new Peer { connection = connection };
        }

        internal void TransportServerDisconnected(Connection connection, DisconnectReason reason)
        {
            if (_peers.TryGetValue(connection, out var peer)) ServerRemovePeer(peer, reason);
        }

        internal void TransportServerData(Connection connection, byte[] data)
        {
            if (!_peers.TryGetValue(connection, out var peer)) return;
            try
            {
                var reader = new BinaryReader(new MemoryStream(data));
                var type = (Msg)reader.ReadByte();
                if (type == Msg.Auth && !peer.player.HasValue)
                {
                    int length = reader.ReadInt32();
                    byte[] payload = reader.ReadBytes(length);
                    object request = null;
                    if (_authenticator && length > 0) request = _authenticator.DecodeRequest(payload);
                    ServerAuthenticate(peer, request);
                }
                else if (type == Msg.Rpc) ServerReceiveRpc(peer, reader);
                else if (type == Msg.Transform && peer.player.HasValue &&
                         _spawned.TryGetValue(new NetworkID(reader.ReadUInt64()), out var moved) && moved)
                    ReceiveTransform(moved, reader, peer.player);
            }
            catch (Exception e)
            {
                Debug.LogWarning("Dropped a malformed message from " + connection + ": " + e.Message);
            }
        }

        private async void ServerAuthenticate(Peer peer, object request)
        {
            bool accepted = true;
            object denial = null;
            if (_authenticator)
            {
                try
                {
                    (accepted, denial) = request == null ? (false, null) : await _authenticator.ServerValidate(peer.connection, request);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    accepted = false;
                }
            }
            if (!isServer || !_peers.TryGetValue(peer.connection, out var current) || current != peer) return;
            if (accepted) ServerAccept(peer);
            else ServerDeny(peer, denial);
        }

        private void ServerAccept(Peer peer)
        {
            var player = new PlayerID(_nextPlayerId++, false);
            peer.player = player;
            var others = new List<PlayerID>(playerModule._players);
            playerModule._players.Add(player);
            playerModule._connections[player] = peer.connection;

            if (peer.local)
            {
                ClientAccepted(player, tickModule.localTick);
                foreach (var other in others) ClientPlayerJoined(other);
            }
            else
            {
                Send(peer, Msg.Accept, w => { w.Write(player.id); w.Write(tickModule.localTick); });
                foreach (var scene in sceneModule.networkScenes) Send(peer, Msg.SceneLoad, w => WriteScene(w, scene));
                foreach (var other in others) Send(peer, Msg.PlayerJoined, w => w.Write(other.id));
                foreach (var spawn in _replicated.Values) SendSpawn(peer, spawn);
                foreach (var identity in _spawned.Values) if (identity) SendSnapshot(peer, identity);
                foreach (var buffered in _buffered.Values) Send(peer, Msg.Rpc, buffered.body, buffered.reliable);
            }

            RaisePlayerJoined(player, true);
            if (!_peers.ContainsKey(peer.connection)) return; // kicked by a handler
            foreach (var other in new List<Peer>(_peers.Values))
            {
                if (other == peer || !other.player.HasValue) continue;
                if (other.local) ClientPlayerJoined(player);
                else Send(other, Msg.PlayerJoined, w => w.Write(player.id));
            }
            if (peer.local) ClientPlayerJoined(player);
            else Send(peer, Msg.PlayerJoined, w => w.Write(player.id));
        }

        private void ServerDeny(Peer peer, object denial)
        {
            if (peer.local)
            {
                _peers.Remove(peer.connection);
                _localPeer = null;
                ClientDenied(denial);
                ClientTornDown(DisconnectReason.ServerRequest, false);
                return;
            }
            byte[] bytes = _authenticator ? _authenticator.EncodeDenial(denial) : Array.Empty<byte>();
            Send(peer, Msg.Deny, w => { w.Write(bytes.Length); w.Write(bytes); });
            _activeTransport?.ServerDisconnect(peer.connection, DisconnectReason.ServerRequest);
            ServerRemovePeer(peer, DisconnectReason.ServerRequest);
        }

        internal void ServerKick(PlayerID player)
        {
            Peer peer = null;
            foreach (var p in _peers.Values)
                if (p.player == player) { peer = p; break; }
            if (peer == null) return;
            if (peer.local)
            {
                _localPeer = null;
                ServerRemovePeer(peer, DisconnectReason.ServerRequest);
                ClientTornDown(DisconnectReason.ServerRequest, false);
                return;
            }
            _activeTransport?.ServerDisconnect(peer.connection, DisconnectReason.ServerRequest);
            ServerRemovePeer(peer, DisconnectReason.ServerRequest);
        }

        private void ServerRemovePeer(Peer peer, DisconnectReason reason)
        {
            if (!_peers.Remove(peer.connection)) return;
            if (peer.player is { } player)
            {
                playerModule._players.Remove(player);
                playerModule._connections.Remove(player);
                foreach (var other in _peers.Values)
                {
                    if (!other.player.HasValue) continue;
                    if (other.local) ClientPlayerLeft(player);
                    else Send(other, Msg.PlayerLeft, w => w.Write(player.id));
                }
                RaisePlayerLeft(player, true);
                // The player's own objects (from a PlayerSpawner) go; anything else it owned loses its owner.
                foreach (var id in new List<NetworkID>(_replicated.Keys))
                    if (_replicated[id].owner == player && _spawned.TryGetValue(id, out var root) && root) Despawn(root.gameObject);
                foreach (var identity in new List<NetworkIdentity>(_spawned.Values))
                    if (identity && identity._owner == player) SetOwner(identity, null);
            }
            try { if (_authenticator) _authenticator.ServerForget(peer.connection); }
            catch (Exception e) { Debug.LogException(e); }
            if (!peer.local && _activeTransport) _activeTransport.RaiseDisconnected(peer.connection, reason, true);
        }

        private void ServerUpdate()
        {
            _tickBroadcastTimer += Time.unscaledDeltaTime;
            if (_tickBroadcastTimer < 1f) return;
            _tickBroadcastTimer = 0;
            foreach (var peer in _peers.Values)
                if (!peer.local && peer.player.HasValue) Send(peer, Msg.Tick, w => w.Write(tickModule.localTick));
        }

        internal void BroadcastSceneLoad(SceneState scene)
        {
            foreach (var peer in _peers.Values)
                if (!peer.local && peer.player.HasValue) Send(peer, Msg.SceneLoad, w => WriteScene(w, scene));
        }

        internal void BroadcastSceneUnload(SceneState scene)
        {
            foreach (var peer in _peers.Values)
                if (!peer.local && peer.player.HasValue) Send(peer, Msg.SceneUnload, w => w.Write(scene.id.id));
        }

        private static void WriteScene(BinaryWriter w, SceneState scene)
        {
            w.Write(scene.id.id);
            w.Write(scene.scene.name ?? "");
            w.Write((byte)scene.mode);
        }

        private void Send(Peer peer, Msg type, Action<BinaryWriter> body, bool reliable = true)
        {
            if (_activeTransport) _activeTransport.ServerSend(peer.connection, Message(type, body), reliable);
        }

        // One message: its type byte, then what body writes.
        private static byte[] Message(Msg type, Action<BinaryWriter> body)
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write((byte)type);
            body(writer);
            writer.Flush();
            return stream.ToArray();
        }

        // ---------------------------------------------------------------- client side

        private readonly List<SpawnInfo> _pendingSpawns = new();

        private async void ClientBeginAuthentication()
        {
            object payload = null;
            if (_authenticator)
            {
                try { payload = await _authenticator.ClientPayload(); }
                catch (Exception e) { Debug.LogException(e); }
            }
            if (clientState != ConnectionState.Connecting) return;
            if (_localPeer != null)
            {
                ServerAuthenticate(_localPeer, payload);
                return;
            }
            byte[] bytes = payload != null && _authenticator ? _authenticator.EncodeRequest(payload) : Array.Empty<byte>();
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write((byte)Msg.Auth);
            writer.Write(bytes.Length);
            writer.Write(bytes);
            writer.Flush();
            _activeTransport?.ClientSend(stream.ToArray(), true);
        }

        internal void TransportClientConnected() => ClientBeginAuthentication();

        internal void TransportClientDisconnected(DisconnectReason reason) => ClientTornDown(reason, true);

        internal void TransportClientData(byte[] data)
        {
            try
            {
                var r = new BinaryReader(new MemoryStream(data));
                var type = (Msg)r.ReadByte();
                switch (type)
                {
                    case Msg.Rpc:
                    case Msg.Sync:
                    case Msg.Owner:
                    case Msg.Transform:
                        ClientReceiveObjectMessage(type, data, r);
                        break;
                    case Msg.Accept:
                        ClientAccepted(new PlayerID(r.ReadUInt64(), false), r.ReadUInt32());
                        break;
                    case Msg.Deny:
                        int length = r.ReadInt32();
                        byte[] bytes = r.ReadBytes(length);
                        ClientDenied(_authenticator ? _authenticator.DecodeDenial(bytes) : null);
                        break;
                    case Msg.PlayerJoined:
                        ClientPlayerJoined(new PlayerID(r.ReadUInt64(), false));
                        break;
                    case Msg.PlayerLeft:
                        ClientPlayerLeft(new PlayerID(r.ReadUInt64(), false));
                        break;
                    case Msg.Spawn:
                        _pendingSpawns.Add(SpawnInfo.Read(r));
                        ClientProcessSpawns();
                        break;
                    case Msg.Despawn:
                        ClientDespawn(new NetworkID(r.ReadUInt64()));
                        break;
                    case Msg.SceneLoad:
                        sceneModule.ClientSceneLoad(new SceneID(r.ReadUInt16()), r.ReadString(), (LoadSceneMode)r.ReadByte());
                        break;
                    case Msg.SceneUnload:
                        sceneModule.ClientSceneUnload(new SceneID(r.ReadUInt16()));
                        break;
                    case Msg.Tick:
                        uint tick = r.ReadUInt32();
                        if (Math.Abs((long)tick - tickModule.localTick) > 2) tickModule.SetTick(tick);
                        break;
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("Dropped a malformed message from the server: " + e.Message);
            }
        }

        private void ClientAccepted(PlayerID player, uint tick)
        {
            localPlayer = player;
            if (!isServer) tickModule.SetTick(tick);
            SetClientState(ConnectionState.Connected);
            if (!isServer) SpawnSceneObjects();
        }

        private void ClientDenied(object denial)
        {
            try { if (_authenticator) _authenticator.ClientDenied(DenialKind.Denied, denial); }
            catch (Exception e) { Debug.LogException(e); }
        }

        private void ClientPlayerJoined(PlayerID player)
        {
            if (!isServer && !playerModule._players.Contains(player)) playerModule._players.Add(player);
            RaisePlayerJoined(player, false);
        }

        private void ClientPlayerLeft(PlayerID player)
        {
            if (!isServer) playerModule._players.Remove(player);
            RaisePlayerLeft(player, false);
        }

        /// <summary>Ends the client side: state, players, and (for a remote client) its spawned objects.</summary>
        private void ClientTornDown(DisconnectReason reason, bool remote)
        {
            if (clientState == ConnectionState.Disconnected) return;
            _pendingSpawns.Clear();
            _waiting.Clear();
            if (remote)
            {
                foreach (var player in new List<PlayerID>(playerModule._players)) RaisePlayerLeft(player, false);
                playerModule._players.Clear();
                DespawnAll();
                sceneModule.Reset();
            }
            localPlayer = default;
            var t = _activeTransport;
            if (!isServer) _activeTransport = null;
            // The transport tells why before the state turns Disconnected, so state handlers can read the reason.
            if (remote && t) t.RaiseDisconnected(new Connection(0), reason, false);
            SetClientState(ConnectionState.Disconnected);
        }

        private void ClientUpdate()
        {
            if (_pendingSpawns.Count > 0) ClientProcessSpawns();
            ClientRetryWaiting();
        }

        private enum Msg : byte
        {
            Accept = 10, Deny, PlayerJoined, PlayerLeft, Spawn, Despawn, SceneLoad, SceneUnload, Tick,
            Auth = 20,
            Rpc = 30, Sync, Owner, Transform,
        }
    }
}
