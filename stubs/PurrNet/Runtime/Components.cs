// Replacement for PurrNet: PlayerSpawner, UnityProxy, UnityLatestUpdate, StatisticsManager and the plain sync components.
using System;
using System.Collections.Generic;
using PurrNet.Transports;
using UnityEngine;
using UnityEngine.LowLevel;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace PurrNet
{
    /// <summary>
    /// On the server, spawns one playerPrefab for each joined player, owned by that player, at the
    /// next spawn point, in this component's scene; despawns it when the player leaves. On a remote
    /// client it only names the prefab that the server's player objects are created from.
    /// </summary>
    public class PlayerSpawner : MonoBehaviour
    {
        public GameObject playerPrefab;
        public List<Transform> spawnPoints = new();

        private readonly Dictionary<PlayerID, GameObject> _spawned = new();
        private readonly List<PlayerID> _gone = new();
        private int _nextPoint;

        private void Update()
        {
            var manager = NetworkManager.main;
            if (!manager || !manager.isServer || !playerPrefab)
            {
                _spawned.Clear();
                return;
            }
            var players = manager.playerModule._players;
            _gone.Clear();
            foreach (var pair in _spawned)
                if (!players.Contains(pair.Key) || !pair.Value) _gone.Add(pair.Key);
            foreach (var player in _gone)
            {
                if (_spawned[player] && !players.Contains(player)) manager.Despawn(_spawned[player]);
                _spawned.Remove(player);
            }
            for (int i = 0; i < players.Count; i++)
                if (!_spawned.ContainsKey(players[i])) SpawnFor(manager, players[i]);
        }

        private void SpawnFor(NetworkManager manager, PlayerID player)
        {
            Transform point = transform;
            for (int tries = 0; tries < spawnPoints.Count; tries++)
            {
                var candidate = spawnPoints[_nextPoint++ % spawnPoints.Count];
                if (candidate) { point = candidate; break; }
            }
            var instance = Instantiate(playerPrefab, point.position, point.rotation);
            if (instance.scene != gameObject.scene && gameObject.scene.IsValid())
                SceneManager.MoveGameObjectToScene(instance, gameObject.scene);
            _spawned[player] = instance;
            manager.SpawnReplicated(instance, playerPrefab.name, player);
        }
    }

    /// <summary>Forwards to UnityEngine.Object.</summary>
    public static class UnityProxy
    {
        /// <summary>
        /// These overloads only call Object.Instantiate here, so nothing is spawned over the
        /// network. In PurrNet, the same calls also spawn network prefabs for the other peers.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => Object.Instantiate(original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Object.Instantiate(original, parent);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => Object.Instantiate(original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Object.Instantiate(original, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => Object.Instantiate(original, position, rotation, parent);
        public static void Destroy(Object obj) => Object.Destroy(obj);
        public static void Destroy(Object obj, float delay) => Object.Destroy(obj, delay);
        public static void DontDestroyOnLoad(Object obj) => Object.DontDestroyOnLoad(obj);
    }

    /// <summary>onPostLatestUpdate fires every frame at the end of PostLateUpdate (a player loop system appended there).</summary>
    public static class UnityLatestUpdate
    {
        private struct PurrLatestUpdate { }

        private static Action _handlers;

        public static event Action onPostLatestUpdate
        {
            add
            {
                _handlers += value;
                EnsureInserted();
            }
            remove => _handlers -= value;
        }

        private static void Run() => _handlers?.Invoke();

        private static void EnsureInserted()
        {
            var root = PlayerLoop.GetCurrentPlayerLoop();
            if (root.subSystemList == null) return;
            for (int i = 0; i < root.subSystemList.Length; i++)
            {
                ref var group = ref root.subSystemList[i];
                if (group.type != typeof(UnityEngine.PlayerLoop.PostLateUpdate)) continue;
                var list = group.subSystemList ?? Array.Empty<PlayerLoopSystem>();
                foreach (var system in list)
                    if (system.type == typeof(PurrLatestUpdate)) return;
                var extended = new PlayerLoopSystem[list.Length + 1];
                Array.Copy(list, extended, list.Length);
                extended[list.Length] = new PlayerLoopSystem { type = typeof(PurrLatestUpdate), updateDelegate = Run };
                group.subSystemList = extended;
                PlayerLoop.SetPlayerLoop(root);
                return;
            }
        }
    }

    /// <summary>Connection figures: ping is half the UDP round trip (0 in-process); upload/download are the UDP KB/s over the last second.</summary>
    public class StatisticsManager : MonoBehaviour
    {
        public bool connectedClient { get; private set; }
        public int ping { get; private set; }
        public float upload { get; private set; }
        public float download { get; private set; }

        private long _sent, _received;
        private float _window;

        private void Update()
        {
            var manager = NetworkManager.main;
            connectedClient = manager && manager.isClient;
            var udp = manager && !manager.isOffline ? manager.currentTransport as UDPTransport : null;
            ping = connectedClient && !manager.isServer && udp ? udp.ClientPing : 0;
            _window += Time.unscaledDeltaTime;
            if (_window < 1f) return;
            long sent = udp ? udp.BytesSent : 0, received = udp ? udp.BytesReceived : 0;
            upload = Mathf.Max(0, sent - _sent) / 1024f / _window;
            download = Mathf.Max(0, received - _received) / 1024f / _window;
            _sent = sent;
            _received = received;
            _window = 0;
        }
    }

    public enum RigidbodyRotationCorrection { None, RequestOwner }

    /// <summary>Plain: the transform is not sent anywhere.</summary>
    public class NetworkTransform : NetworkBehaviour
    {
        public void ForceSync() { }
    }

    /// <summary>Plain: forwards to the Rigidbody on the same object.</summary>
    public class NetworkRigidbody : NetworkBehaviour
    {
        private Rigidbody _body;
        private Rigidbody body => _body ? _body : _body = GetComponent<Rigidbody>();

        public NetworkIdentity softParent { get; private set; }
        public RigidbodyRotationCorrection rotationCorrection { get; set; } = RigidbodyRotationCorrection.RequestOwner;
        public bool useParentFramePositionError { get; set; }

        public bool isKinematic
        {
            get => body && body.isKinematic;
            set { if (body) body.isKinematic = value; }
        }

        public void SetSoftParent(NetworkIdentity parent) => softParent = parent;

        public void TeleportTo(Vector3 position, Quaternion rotation)
        {
            transform.SetPositionAndRotation(position, rotation);
            if (!body) return;
            body.position = position;
            body.rotation = rotation;
        }

        public void ForceSyncFor(float seconds) { }
    }

    /// <summary>Plain: bones are not sent anywhere.</summary>
    public class NetworkBones : NetworkBehaviour { }

    /// <summary>Plain: no collider history is recorded (RollbackModule casts against the present).</summary>
    public class ColliderRollback : MonoBehaviour { }
}
