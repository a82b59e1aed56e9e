// Replacement for PurrNet: NetworkManager replication between programs (RPCs, sync values, ownership, scene-object ids).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using PurrNet.Packing;
using PurrNet.Transports;
using UnityEngine;

namespace PurrNet
{
    public sealed partial class NetworkManager
    {
        // Messages for objects this client has not spawned yet (its scene is still loading): kept a while, in order.
        private readonly List<(ulong id, byte[] data, float at)> _waiting = new();
        private const float WaitSeconds = 30;
        private const int WaitLimit = 4096;
        private bool _spawnedSinceRetry, _retrying;
        private readonly Dictionary<(NetworkID, byte, ushort), (Action<BinaryWriter> body, bool reliable)> _buffered = new();

        internal bool TryGetSpawned(NetworkID id, out NetworkIdentity identity) =>
            _spawned.TryGetValue(id, out identity) && identity;

        // ---------------------------------------------------------------- sending

        /// <summary>A woven RPC call leaving this program: to the server, to one player, or to every observer.</summary>
        internal void SendRpc(NetworkIdentity identity, RpcMethod rpc, object[] args, PlayerID? target, bool toServer)
        {
            if (!_activeTransport || identity._id is not { } id) return;
            byte[] payload = rpc.Pack(args);
            bool reliable = rpc.signature.channel is Channel.ReliableOrdered or Channel.ReliableSequenced;
            Action<BinaryWriter> body = w =>
            {
                w.Write(id.id);
                w.Write(rpc.level);
                w.Write(rpc.id);
                w.Write(payload.Length);
                w.Write(payload);
            };
            if (toServer)
            {
                ClientSendMessage(Msg.Rpc, body, reliable);
                return;
            }
            // The last bufferLast call of each object's RPC also goes to the clients that join later.
            if (!target.HasValue && rpc.signature.bufferLast) _buffered[(id, rpc.level, rpc.id)] = (body, reliable);
            foreach (var peer in _peers.Values)
            {
                if (peer.local || !peer.player.HasValue) continue;
                if (target.HasValue && peer.player != target) continue;
                if (!target.HasValue && rpc.signature.excludeOwner && peer.player == identity.owner) continue;
                Send(peer, Msg.Rpc, body, reliable);
            }
        }

        /// <summary>A server-side change of a sync field, to every remote client.</summary>
        internal void SendSync(NetworkIdentity identity, SyncType sync, Action<BitPacker> write)
        {
            if (!_activeTransport || identity._id is not { } id) return;
            byte[] payload = null;
            foreach (var peer in _peers.Values)
            {
                if (peer.local || !peer.player.HasValue) continue;
                payload ??= Pack(write);
                Send(peer, Msg.Sync, w => WriteSync(w, id, sync._index, payload));
            }
        }

        private static byte[] Pack(Action<BitPacker> write)
        {
            var packer = new BitPacker();
            write(packer);
            return packer.ToArray();
        }

        private static void WriteSync(BinaryWriter w, NetworkID id, int index, byte[] payload)
        {
            w.Write(id.id);
            w.Write((ushort)index);
            w.Write(payload.Length);
            w.Write(payload);
        }

        /// <summary>Every sync value of the object, to one client (it joined) or to all (the object spawned).</summary>
        private void SendSnapshot(Peer only, NetworkIdentity identity)
        {
            if (identity._syncs == null || identity._id is not { } id) return;
            foreach (var peer in only != null ? new List<Peer> { only } : new List<Peer>(_peers.Values))
            {
                if (peer.local || !peer.player.HasValue) continue;
                foreach (var sync in identity._syncs)
                    if (sync != null) Send(peer, Msg.Sync, w => WriteSync(w, id, sync._index, Pack(sync.WriteState)));
            }
        }

        private void SendOwner(NetworkIdentity identity)
        {
            if (identity._id is not { } id) return;
            foreach (var peer in _peers.Values)
                if (!peer.local && peer.player.HasValue)
                    Send(peer, Msg.Owner, w => { w.Write(id.id); w.Write(identity._owner.HasValue); w.Write(identity._owner?.id ?? 0); });
        }

        private void ClientSendMessage(Msg type, Action<BinaryWriter> body, bool reliable = true)
        {
            if (_activeTransport) _activeTransport.ClientSend(Message(type, body), reliable);
        }

        // ---------------------------------------------------------------- receiving

        /// <summary>A ServerRpc from a client: runs here with the sender, unless it needs ownership the sender lacks.</summary>
        private void ServerReceiveRpc(Peer peer, BinaryReader r)
        {
            if (!peer.player.HasValue) return;
            ulong id = r.ReadUInt64();
            byte level = r.ReadByte();
            ushort rpcId = r.ReadUInt16();
            byte[] payload = r.ReadBytes(r.ReadInt32());
            if (!_spawned.TryGetValue(new NetworkID(id), out var identity) || !identity) return;
            var rpc = RpcMethod.Find(identity.GetType(), level, rpcId);
            if (rpc == null || rpc.signature.type != RPCType.ServerRPC) return;
            if (rpc.signature.requireOwnership && identity.owner != peer.player)
            {
                Debug.LogWarning($"{rpc.signature.rpcName} on {identity.name} refused: {peer.player} does not own it.");
                return;
            }
            rpc.Invoke(identity, payload, new RPCInfo { sender = peer.player.Value, asServer = true, manager = this, compileTimeSignature = rpc.signature });
        }

        /// <summary>Rpc, Sync and Owner messages from the server; those for objects not spawned here yet wait.</summary>
        private void ClientReceiveObjectMessage(Msg type, byte[] data, BinaryReader r)
        {
            ulong id = r.ReadUInt64();
            if (!_spawned.TryGetValue(new NetworkID(id), out var identity) || !identity)
            {
                if (type == Msg.Transform) return;
                if (_waiting.Count >= WaitLimit) _waiting.RemoveAt(0);
                _waiting.Add((id, data, Time.unscaledTime));
                return;
            }
            switch (type)
            {
                case Msg.Rpc:
                {
                    byte level = r.ReadByte();
                    ushort rpcId = r.ReadUInt16();
                    byte[] payload = r.ReadBytes(r.ReadInt32());
                    var rpc = RpcMethod.Find(identity.GetType(), level, rpcId);
                    if (rpc == null || rpc.signature.type == RPCType.ServerRPC) return;
                    rpc.Invoke(identity, payload, new RPCInfo { sender = PlayerID.Server, asServer = false, manager = this, compileTimeSignature = rpc.signature });
                    break;
                }
                case Msg.Sync:
                {
                    int index = r.ReadUInt16();
                    byte[] payload = r.ReadBytes(r.ReadInt32());
                    if (identity._syncs == null || index >= identity._syncs.Length || identity._syncs[index] == null) return;
                    var packer = new BitPacker();
                    packer.CopyFrom(payload);
                    identity._syncs[index].ReadState(packer);
                    break;
                }
                case Msg.Transform:
                    ReceiveTransform(identity, r, null);
                    break;
                case Msg.Owner:
                {
                    bool has = r.ReadBoolean();
                    ulong owner = r.ReadUInt64();
                    SetOwner(identity, has ? new PlayerID(owner, false) : null);
                    break;
                }
            }
        }

        /// <summary>Hands the waiting messages whose objects now exist to the client side, in their order.</summary>
        private void ClientRetryWaiting()
        {
            if (_waiting.Count == 0 || !_spawnedSinceRetry || _retrying) return;
            _spawnedSinceRetry = false;
            _retrying = true;
            var waiting = new List<(ulong id, byte[] data, float at)>(_waiting);
            _waiting.Clear();
            float now = Time.unscaledTime;
            foreach (var entry in waiting)
            {
                if (now - entry.at > WaitSeconds) continue;
                if (_spawned.ContainsKey(new NetworkID(entry.id))) TransportClientData(entry.data);
                else _waiting.Add(entry);
            }
            _retrying = false;
        }

        // ---------------------------------------------------------------- transforms

        private const float TransformInterval = 0.05f;
        private float _transformTimer;
        private readonly Dictionary<NetworkID, (Vector3 position, Quaternion rotation)> _sentTransforms = new();

        /// <summary>
        /// NetworkTransform and NetworkRigidbody objects follow their controller (the owner where there is
        /// one, else the server): the controller sends position, rotation and velocity when they change.
        /// </summary>
        private void SendTransforms()
        {
            _transformTimer += Time.unscaledDeltaTime;
            if (_transformTimer < TransformInterval || !_activeTransport) return;
            _transformTimer = 0;
            foreach (var pair in _spawned)
            {
                var identity = pair.Value;
                if (identity is not (NetworkTransform or NetworkRigidbody) || !identity) continue;
                bool control = identity._owner.HasValue ? identity.isOwner : isServer;
                if (!control) continue;
                var t = identity.transform;
                var state = (t.position, t.rotation);
                if (_sentTransforms.TryGetValue(pair.Key, out var sent) && sent.position == state.position && sent.rotation.Equals(state.rotation)) continue;
                _sentTransforms[pair.Key] = state;
                var body = identity.GetComponent<Rigidbody>();
                Action<BinaryWriter> write = w =>
                {
                    w.Write(pair.Key.id);
                    WriteTransform(w, state.position, state.rotation, body ? body.linearVelocity : Vector3.zero);
                };
                if (isServer) SendTransform(write, identity._owner);
                else ClientSendMessage(Msg.Transform, write, false);
            }
        }

        private void SendTransform(Action<BinaryWriter> write, PlayerID? except)
        {
            foreach (var peer in _peers.Values)
                if (!peer.local && peer.player.HasValue && peer.player != except) Send(peer, Msg.Transform, write, false);
        }

        private static void WriteTransform(BinaryWriter w, Vector3 p, Quaternion r, Vector3 v)
        {
            w.Write(p.x); w.Write(p.y); w.Write(p.z);
            w.Write(r.x); w.Write(r.y); w.Write(r.z); w.Write(r.w);
            w.Write(v.x); w.Write(v.y); w.Write(v.z);
        }

        /// <summary>A controller's transform: applied here unless this program controls the object; the server passes an owner's on.</summary>
        private void ReceiveTransform(NetworkIdentity identity, BinaryReader r, PlayerID? sender)
        {
            var p = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            var q = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            var v = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            if (identity is not (NetworkTransform or NetworkRigidbody)) return;
            if (sender.HasValue && identity._owner != sender) return;
            if (identity._owner.HasValue ? identity.isOwner : isServer) return;
            // The received pose is applied at once, with no smoothing between updates, and scale
            // is never sent (SendTransforms writes only position, rotation and velocity, every
            // 0.05 seconds). PurrNet's own NetworkTransform, by contrast, interpolates between
            // updates and can sync scale.
            identity.transform.SetPositionAndRotation(p, q);
            var body = identity.GetComponent<Rigidbody>();
            if (body)
            {
                body.position = p;
                body.rotation = q;
                if (!body.isKinematic) body.linearVelocity = v;
            }
            if (sender.HasValue && identity._id is { } id)
            {
                _sentTransforms[id] = (p, q);
                SendTransform(w => { w.Write(id.id); WriteTransform(w, p, q, v); }, sender);
            }
        }

        // ---------------------------------------------------------------- scene objects

        /// <summary>
        /// A scene-placed object's id, the same in every program that composed the scene: from the scene's
        /// name, the names on the path to it (with the place among same-named siblings) and the component's
        /// place among the network objects on its GameObject.
        /// </summary>
        private static NetworkID SceneObjectId(NetworkIdentity identity)
        {
            var all = identity.GetComponents<NetworkIdentity>();
            return new NetworkID(Hash(ScenePath(identity.transform) + "#" + Array.IndexOf(all, identity)) | (1UL << 63));
        }

        private static string ScenePath(Transform transform)
        {
            var path = new StringBuilder(transform.gameObject.scene.name);
            var chain = new List<Transform>();
            for (var t = transform; t; t = t.parent) chain.Insert(0, t);
            foreach (var t in chain)
            {
                int same = 0;
                if (t.parent)
                {
                    for (int i = 0; i < t.parent.childCount; i++)
                    {
                        var sibling = t.parent.GetChild(i);
                        if (sibling == t) break;
                        if (sibling.name == t.name) same++;
                    }
                }
                else
                {
                    foreach (var root in t.gameObject.scene.GetRootGameObjects())
                    {
                        if (root.transform == t) break;
                        if (root.name == t.name) same++;
                    }
                }
                path.Append('/').Append(t.name).Append(':').Append(same);
            }
            return path.ToString();
        }

        private static ulong Hash(string text)
        {
            ulong hash = 14695981039346656037UL;
            foreach (char c in text)
            {
                hash ^= c;
                hash *= 1099511628211UL;
            }
            return hash;
        }

        // ---------------------------------------------------------------- spawn sources

        /// <summary>
        /// What a client makes a spawned object from: "#" and the shape of the prefab it was instantiated
        /// from (names and component types of its tree: the same prefab in every program), or "@" and the
        /// scene path of the scene object it copies. Null for an object built in code.
        /// </summary>
        private static string SourceKey(GameObject instance)
        {
            var source = instance.m_Source;
            if (source is null) return null;
            return source.m_IsAsset ? "#" + Shape(source).ToString("x16") : "@" + ScenePath(source.transform);
        }

        private static ulong Shape(GameObject prefab)
        {
            var text = new StringBuilder();
            void Walk(Transform t)
            {
                text.Append(t.name).Append('[');
                foreach (var component in t.GetComponents<Component>()) text.Append(component.GetType().FullName).Append(',');
                for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i));
                text.Append(']');
            }
            Walk(prefab.transform);
            return Hash(text.ToString());
        }

        private static GameObject FindSource(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            if (key[0] == '#')
            {
                List<GameObject> prefabs;
                lock (EngineHost.Prefabs) prefabs = new List<GameObject>(EngineHost.Prefabs);
                foreach (var prefab in prefabs)
                    if (prefab && "#" + Shape(prefab).ToString("x16") == key) return prefab;
                return null;
            }
            if (key[0] != '@') return null;
            for (int i = 0; i < UnityEngine.SceneManagement.SceneManager.sceneCount; i++)
            {
                var scene = UnityEngine.SceneManagement.SceneManager.GetSceneAt(i);
                if (!scene.isLoaded || !key.StartsWith("@" + scene.name + "/", StringComparison.Ordinal)) continue;
                foreach (var root in scene.GetRootGameObjects())
                foreach (var t in root.GetComponentsInChildren<Transform>(true))
                    if ("@" + ScenePath(t) == key) return t.gameObject;
            }
            return null;
        }
    }
}
