// Replacement for PurrNet: NetworkManager spawning (scene objects, Spawn/Despawn, ownership, replicated player objects).
using System;
using System.Collections.Generic;
using System.IO;
using PurrNet.Transports;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PurrNet
{
    public sealed partial class NetworkManager
    {
        private readonly Dictionary<NetworkID, NetworkIdentity> _spawned = new();
        private readonly Dictionary<NetworkID, SpawnInfo> _replicated = new();
        private readonly List<NetworkIdentity> _spawnBuffer = new();
        private ulong _nextObjectId = 1;
        // A remote client numbers its own (scene) objects apart from the ids the server sends.
        private ulong _nextClientObjectId = 1UL << 40;

        internal readonly struct SpawnInfo
        {
            public readonly NetworkID id;
            public readonly PlayerID? owner;
            public readonly string prefab, scene;
            public readonly Vector3 position;
            public readonly Quaternion rotation;

            public SpawnInfo(NetworkID id, PlayerID? owner, string prefab, string scene, Vector3 position, Quaternion rotation)
            {
                this.id = id;
                this.owner = owner;
                this.prefab = prefab;
                this.scene = scene;
                this.position = position;
                this.rotation = rotation;
            }

            public void Write(BinaryWriter w)
            {
                w.Write(id.id);
                w.Write(owner.HasValue);
                w.Write(owner?.id ?? 0);
                w.Write(prefab ?? "");
                w.Write(scene ?? "");
                w.Write(position.x); w.Write(position.y); w.Write(position.z);
                w.Write(rotation.x); w.Write(rotation.y); w.Write(rotation.z); w.Write(rotation.w);
            }

            public static SpawnInfo Read(BinaryReader r)
            {
                var id = new NetworkID(r.ReadUInt64());
                bool hasOwner = r.ReadBoolean();
                ulong owner = r.ReadUInt64();
                string prefab = r.ReadString(), scene = r.ReadString();
                var position = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                var rotation = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                return new SpawnInfo(id, hasOwner ? new PlayerID(owner, false) : null, prefab, scene, position, rotation);
            }
        }

        /// <summary>Spawns every network object under the GameObject, without an owner.</summary>
        public void Spawn(GameObject instance)
        {
            if (!instance) return;
            if (isOffline)
            {
                Debug.LogWarning($"Spawn({instance.name}) ignored: the network is not running.");
                return;
            }
            foreach (var identity in instance.GetComponentsInChildren<NetworkIdentity>(true))
            {
                if (identity._spawned) continue;
                identity._sceneObject = false;
                identity._replicationKey = null;
            }
            // The server's objects made from a prefab (or a copy of a scene object) travel to its clients.
            if (isServer && SourceKey(instance) is { } key) SpawnReplicated(instance, key, null);
            else SpawnTree(instance, null, null, false);
        }

        /// <summary>Despawns every network object under the GameObject and destroys it.</summary>
        public void Despawn(GameObject instance)
        {
            if (!instance) return;
            foreach (var identity in instance.GetComponentsInChildren<NetworkIdentity>(true))
                if (identity._spawned) DespawnIdentity(identity);
            Destroy(instance);
        }

        internal void SetOwner(NetworkIdentity identity, PlayerID? owner)
        {
            var old = identity._owner;
            if (old == owner) return;
            identity._owner = owner;
            if (!identity._spawned) return;
            if (isServer) SendOwner(identity);
            if (isServer) identity.InvokeOwnerChanged(old, owner, true);
            if (isClient) identity.InvokeOwnerChanged(old, owner, false);
        }

        private void SpawnTree(GameObject root, PlayerID? owner, NetworkID? rootId, bool sceneObjects)
        {
            _spawnBuffer.Clear();
            root.GetComponentsInChildren(true, _spawnBuffer);
            var batch = new List<NetworkIdentity>();
            foreach (var identity in _spawnBuffer)
            {
                if (!identity || identity._spawned) continue;
                if (sceneObjects && identity._replicationKey != null) continue;
                NetworkID id;
                if (rootId.HasValue)
                {
                    // The objects of one replicated tree take consecutive ids from its root's, in every program.
                    id = new NetworkID(rootId.Value.id + (ulong)batch.Count);
                    if (isServer) _nextObjectId = Math.Max(_nextObjectId, id.id + 1);
                }
                else if (sceneObjects) id = SceneObjectId(identity);
                else if (isServer) id = new NetworkID(_nextObjectId++);
                else id = new NetworkID(_nextClientObjectId++);
                identity._manager = this;
                identity._id = id;
                identity._owner = owner;
                identity._spawned = true;
                identity.BindSyncs();
                _spawned[id] = identity;
                _spawnedSinceRetry = true;
                batch.Add(identity);
            }
            foreach (var identity in batch)
                if (identity && identity._spawned) identity.InvokeSpawned();
            if (isServer)
            {
                foreach (var identity in batch)
                    if (identity && identity._spawned) SendSnapshot(null, identity);
            }
            // Messages that waited for these objects come before any later one.
            else ClientRetryWaiting();
        }

        private void DespawnIdentity(NetworkIdentity identity)
        {
            if (!identity._spawned) return;
            identity._spawned = false;
            if (identity._id is { } id && _spawned.TryGetValue(id, out var current) && ReferenceEquals(current, identity))
            {
                _spawned.Remove(id);
                _sentTransforms.Remove(id);
                foreach (var key in new List<(NetworkID, byte, ushort)>(_buffered.Keys))
                    if (key.Item1 == id) _buffered.Remove(key);
                if (_replicated.Remove(id))
                    foreach (var peer in _peers.Values)
                        if (!peer.local && peer.player.HasValue) Send(peer, Msg.Despawn, w => w.Write(id.id));
            }
            identity.InvokeDespawned();
        }

        internal void OnIdentityDestroyed(NetworkIdentity identity) => DespawnIdentity(identity);

        /// <summary>Catches objects destroyed without the base OnDestroy running (a hiding OnDestroy).</summary>
        private void SweepDestroyed()
        {
            List<NetworkIdentity> dead = null;
            foreach (var identity in _spawned.Values)
                if (!identity) (dead ??= new List<NetworkIdentity>()).Add(identity);
            if (dead == null) return;
            foreach (var identity in dead) DespawnIdentity(identity);
        }

        /// <summary>Despawns everything; objects created at run time are destroyed, scene objects stay.</summary>
        private void DespawnAll()
        {
            var all = new List<NetworkIdentity>(_spawned.Values);
            foreach (var identity in all)
            {
                bool runtime = identity._replicationKey != null || !identity._sceneObject;
                DespawnIdentity(identity);
                if (runtime && identity) Destroy(identity.gameObject);
            }
            _spawned.Clear();
            _replicated.Clear();
            _buffered.Clear();
        }

        private void SpawnSceneObjects()
        {
            for (int i = 0; i < SceneManager.sceneCount; i++)
                SpawnSceneObjects(SceneManager.GetSceneAt(i));
        }

        private void SpawnSceneObjects(Scene scene)
        {
            if (!scene.IsValid() || !scene.isLoaded) return;
            foreach (var root in scene.GetRootGameObjects())
            {
                foreach (var identity in root.GetComponentsInChildren<NetworkIdentity>(true))
                    if (!identity._spawned && identity._replicationKey == null) identity._sceneObject = true;
                SpawnTree(root, null, null, true);
            }
        }

        private void OnUnitySceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (isOffline) return;
            if (isServer || isClient) SpawnSceneObjects(scene);
            if (isClientOnly) ClientProcessSpawns();
        }

        private void OnUnitySceneUnloaded(Scene scene)
        {
            if (isOffline) return;
            SweepDestroyed();
            sceneModule.OnUnitySceneUnloaded(scene);
        }

        // ---- objects created by a PlayerSpawner or spawned from a prefab: these travel to remote clients ----

        internal void SpawnReplicated(GameObject instance, string prefabKey, PlayerID? owner)
        {
            var identities = instance.GetComponentsInChildren<NetworkIdentity>(true);
            foreach (var identity in identities) identity._replicationKey = prefabKey;
            var id = new NetworkID(_nextObjectId++);
            var info = new SpawnInfo(id, owner, prefabKey, instance.scene.name, instance.transform.position, instance.transform.rotation);
            _replicated[id] = info;
            foreach (var peer in _peers.Values)
                if (!peer.local && peer.player.HasValue) SendSpawn(peer, info);
            SpawnTree(instance, owner, id, false);
        }

        private void SendSpawn(Peer peer, SpawnInfo info)
        {
            SpawnInfo current = info;
            if (_spawned.TryGetValue(info.id, out var identity) && identity)
                current = new SpawnInfo(info.id, identity._owner, info.prefab, identity.gameObject.scene.name,
                    identity.transform.position, identity.transform.rotation);
            Send(peer, Msg.Spawn, current.Write);
        }

        /// <summary>Creates the pending objects whose prefab is known here and whose scene is loaded.</summary>
        private void ClientProcessSpawns()
        {
            if (_pendingSpawns.Count == 0) return;
            PlayerSpawner[] spawners = null;
            for (int i = 0; i < _pendingSpawns.Count; i++)
            {
                var info = _pendingSpawns[i];
                var scene = SceneManager.GetSceneByName(info.scene);
                if (!scene.IsValid() || !scene.isLoaded) continue;
                GameObject prefab = FindSource(info.prefab);
                if (!prefab && info.prefab.Length > 0 && info.prefab[0] is not ('#' or '@'))
                {
                    spawners ??= FindObjectsByType<PlayerSpawner>(FindObjectsInactive.Include, FindObjectsSortMode.None);
                    foreach (var spawner in spawners)
                        if (spawner.playerPrefab && spawner.playerPrefab.name == info.prefab) { prefab = spawner.playerPrefab; break; }
                }
                if (!prefab) continue;
                _pendingSpawns.RemoveAt(i--);
                if (_spawned.ContainsKey(info.id)) continue;
                var instance = Instantiate(prefab, info.position, info.rotation);
                if (instance.scene != scene) SceneManager.MoveGameObjectToScene(instance, scene);
                foreach (var identity in instance.GetComponentsInChildren<NetworkIdentity>(true)) identity._replicationKey = info.prefab;
                SpawnTree(instance, info.owner, info.id, false);
            }
        }

        private void ClientDespawn(NetworkID id)
        {
            _pendingSpawns.RemoveAll(s => s.id == id);
            if (_spawned.TryGetValue(id, out var identity))
            {
                if (identity) Despawn(identity.gameObject);
                else DespawnIdentity(identity);
            }
        }
    }
}
