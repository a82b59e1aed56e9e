// Replacement for PurrNet: the network manager's modules (ticks, scenes, players, rollback).
using System;
using System.Collections.Generic;
using PurrNet.Transports;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PurrNet.Modules
{
    /// <summary>Counts network ticks from the frame loop at the manager's tick rate.</summary>
    public sealed class TickManager
    {
        private double _accumulator;

        internal TickManager(int tickRate) => this.tickRate = Math.Max(1, tickRate);

        public int tickRate { get; }
        public float tickDelta => 1f / tickRate;
        public double tickDeltaDouble => 1.0 / tickRate;
        public uint localTick { get; private set; }
        public double syncedPreciseTick => localTick + _accumulator * tickRate;

        internal void Advance(double deltaTime)
        {
            _accumulator += deltaTime;
            double step = tickDeltaDouble;
            while (_accumulator >= step)
            {
                _accumulator -= step;
                localTick++;
            }
        }

        internal void SetTick(uint tick, double fraction = 0)
        {
            localTick = tick;
            _accumulator = fraction * tickDeltaDouble;
        }
    }

    /// <summary>The name of a network scene; the scene itself may not be loaded yet on a client.</summary>
    public readonly struct SceneReference
    {
        public readonly string name;
        public SceneReference(string name) => this.name = name;
        public bool isLoaded => SceneManager.GetSceneByName(name).isLoaded;
        public override string ToString() => name;
    }

    public sealed class SceneState
    {
        public SceneID id;
        public SceneReference scene;
        public LoadSceneMode mode;
    }

    /// <summary>
    /// Network scene loads. On the server, LoadSceneAsync loads through SceneManager and tells the
    /// clients; a remote client records the state, raises onPreSceneLoaded and loads the scene the
    /// same way through SceneManager (unloads likewise).
    /// </summary>
    public sealed class ScenesModule
    {
        private readonly NetworkManager _manager;
        private readonly List<SceneState> _networkScenes = new();
        private readonly Dictionary<int, SceneID> _sceneIds = new();
        private ushort _nextId = 1;

        internal ScenesModule(NetworkManager manager) => _manager = manager;

        public event Action<SceneID, bool> onPreSceneLoaded;

        internal IReadOnlyList<SceneState> networkScenes => _networkScenes;

        public AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            if (!_manager.isServer)
            {
                Debug.LogError("Only the server can load network scenes.");
                return null;
            }
            if (mode == LoadSceneMode.Single) _networkScenes.Clear();
            var state = new SceneState { id = new SceneID(_nextId++), scene = new SceneReference(sceneName), mode = mode };
            _networkScenes.Add(state);
            RaisePreLoaded(state.id, true);
            _manager.BroadcastSceneLoad(state);
            if (_manager.isClient) RaisePreLoaded(state.id, false);
            return SceneManager.LoadSceneAsync(sceneName, mode);
        }

        public AsyncOperation UnloadSceneAsync(string sceneName)
        {
            if (!_manager.isServer)
            {
                Debug.LogError("Only the server can unload network scenes.");
                return null;
            }
            int index = _networkScenes.FindIndex(s => s.scene.name == sceneName);
            if (index >= 0)
            {
                var state = _networkScenes[index];
                _networkScenes.RemoveAt(index);
                _manager.BroadcastSceneUnload(state);
            }
            return SceneManager.UnloadSceneAsync(sceneName);
        }

        public bool TryGetSceneState(SceneID scene, out SceneState state)
        {
            state = _networkScenes.Find(s => s.id == scene);
            return state != null;
        }

        /// <summary>The network id of a loaded scene; scenes not loaded through the module get a local id.</summary>
        public SceneID GetSceneID(Scene scene)
        {
            if (!scene.IsValid()) return default;
            if (_sceneIds.TryGetValue(scene.handle, out var id)) return id;
            var state = _networkScenes.Find(s => s.scene.name == scene.name);
            id = state != null ? state.id : new SceneID(_nextId++);
            _sceneIds[scene.handle] = id;
            return id;
        }

        // ---- client side ----
        internal void ClientSceneLoad(SceneID id, string sceneName, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single) _networkScenes.Clear();
            _networkScenes.RemoveAll(s => s.id == id);
            _networkScenes.Add(new SceneState { id = id, scene = new SceneReference(sceneName), mode = mode });
            if (_nextId <= id.id) _nextId = (ushort)(id.id + 1);
            RaisePreLoaded(id, false);
            SceneManager.LoadSceneAsync(sceneName, mode);
        }

        internal void ClientSceneUnload(SceneID id)
        {
            var state = _networkScenes.Find(s => s.id == id);
            if (state == null) return;
            _networkScenes.Remove(state);
            if (state.scene.isLoaded) SceneManager.UnloadSceneAsync(state.scene.name);
        }

        internal void OnUnitySceneUnloaded(Scene scene) => _sceneIds.Remove(scene.handle);

        internal void Reset()
        {
            _networkScenes.Clear();
        }

        private void RaisePreLoaded(SceneID id, bool asServer) => Raise(onPreSceneLoaded, id, asServer);

        private static void Raise(Action<SceneID, bool> handler, SceneID id, bool asServer)
        {
            try { handler?.Invoke(id, asServer); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }

    /// <summary>The players known to this process, and the server's player/connection map.</summary>
    public sealed class PlayersManager
    {
        private readonly NetworkManager _manager;
        internal readonly List<PlayerID> _players = new();
        internal readonly Dictionary<PlayerID, Connection> _connections = new();

        internal PlayersManager(NetworkManager manager) => _manager = manager;

        public IReadOnlyList<PlayerID> players => _players;

        public bool TryGetConnection(PlayerID player, out Connection connection) => _connections.TryGetValue(player, out connection);

        public void KickPlayer(PlayerID player)
        {
            if (_manager.isServer) _manager.ServerKick(player);
        }
    }

    /// <summary>No history is kept: casts test the present physics state.</summary>
    public sealed class RollbackModule
    {
        /// <summary>
        /// The preciseTick argument is ignored here, so the cast always tests the present physics
        /// state. In PurrNet, the cast runs against colliders rewound to that tick.
        /// </summary>
        public int SphereCast(double preciseTick, Ray ray, float radius, RaycastHit[] hits, float maxDistance,
            LayerMask layerMask, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Physics.SphereCastNonAlloc(ray, radius, hits, maxDistance, layerMask, queryTriggerInteraction);
    }
}
