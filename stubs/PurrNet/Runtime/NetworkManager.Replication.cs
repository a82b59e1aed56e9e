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
            if (!_activeTransport) return;
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write((byte)type);
            body(writer);
            writer.Flush();
            _activeTransport.ClientSend(stream.ToArray(), reliable);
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
            if (_waiting.Count == 0) return;
            var waiting = new List<(ulong id, byte[] data, float at)>(_waiting);
            _waiting.Clear();
            float now = Time.unscaledTime;
            foreach (var entry in waiting)
            {
                if (now - entry.at > WaitSeconds) continue;
                if (_spawned.ContainsKey(new NetworkID(entry.id))) TransportClientData(entry.data);
                else _waiting.Add(entry);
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
            var path = new StringBuilder(identity.gameObject.scene.name);
            var chain = new List<Transform>();
            for (var t = identity.transform; t; t = t.parent) chain.Insert(0, t);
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
            var all = identity.GetComponents<NetworkIdentity>();
            path.Append('#').Append(Array.IndexOf(all, identity));
            ulong hash = 14695981039346656037UL;
            foreach (char c in path.ToString())
            {
                hash ^= c;
                hash *= 1099511628211UL;
            }
            return new NetworkID(hash | (1UL << 63));
        }
    }
}
