// Replacement for PurrNet: where an RPC runs. The weaver (stubs/PurrNet.Weaver) makes each RPC method call Route first.
using System;
using System.Collections.Generic;
using System.Reflection;
using PurrNet.Packing;
using PurrNet.Transports;
using UnityEngine;

namespace PurrNet
{
    public static class RpcRouter
    {
        /// <summary>
        /// Called by a woven RPC method with its arguments. Sends the call where its attribute (or the
        /// type's manifest) says, and answers whether the body runs here now. Offline or unspawned, it runs.
        /// </summary>
        public static bool Route(object self, string name, object[] args)
        {
            if (self is not NetworkIdentity identity) return true;
            var manager = identity._manager;
            if (!identity.isSpawned || !manager || manager.isOffline) return true;
            var rpc = RpcMethod.Find(identity.GetType(), name);
            if (rpc == null) return true;
            var sig = rpc.signature;
            switch (sig.type)
            {
                case RPCType.ServerRPC:
                    if (manager.isServer || !manager.isClient) return true;
                    manager.SendRpc(identity, rpc, args, null, toServer: true);
                    return false;
                case RPCType.ObserversRPC:
                    if (!manager.isServer) return sig.runLocally;
                    manager.SendRpc(identity, rpc, args, null, toServer: false);
                    // excludeServer leaves out a server without a client of its own; a host's client is an observer.
                    if (!manager.isClient) return sig.runLocally && !sig.excludeServer;
                    return !(sig.excludeOwner && identity.owner == manager.localPlayer);
                default:
                    if (!manager.isServer) return sig.runLocally;
                    var target = args.Length > 0 && args[0] is PlayerID player ? player : default;
                    if (manager.isClient && target == manager.localPlayer) return true;
                    manager.SendRpc(identity, rpc, args, target, toServer: false);
                    return sig.runLocally;
            }
        }
    }

    /// <summary>
    /// One RPC method of a network type: its id (the manifest's where one registers it, else the next free
    /// one in declaration order), signature, body and argument packers. Level is the declaring type's
    /// distance from the object's own type, so base and derived ids do not meet.
    /// </summary>
    internal sealed class RpcMethod
    {
        internal const string BodySuffix = "__RpcBody";
        private const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public |
                                              BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        public byte level;
        public ushort id;
        public RPCSignature signature;
        public MethodInfo body;
        public ParameterInfo[] parameters;
        public Action<BitPacker, object>[] writers;
        public Func<BitPacker, object, object>[] readers;

        private static readonly Dictionary<Type, List<RpcMethod>> Tables = new();

        public static RpcMethod Find(Type type, string name)
        {
            foreach (var rpc in Table(type))
                if (rpc.signature.rpcName == name) return rpc;
            return null;
        }

        public static RpcMethod Find(Type type, byte level, ushort id)
        {
            foreach (var rpc in Table(type))
                if (rpc.level == level && rpc.id == id) return rpc;
            return null;
        }

        private static List<RpcMethod> Table(Type type)
        {
            lock (Tables)
            {
                if (Tables.TryGetValue(type, out var table)) return table;
                table = new List<RpcMethod>();
                byte level = 0;
                for (var t = type; t != null && t != typeof(NetworkIdentity); t = t.BaseType, level++)
                {
                    var methods = new List<MethodInfo>();
                    foreach (var method in t.GetMethods(Declared))
                        if (Attribute(method) != null) methods.Add(method);
                    methods.Sort((a, b) => a.MetadataToken.CompareTo(b.MetadataToken));
                    int next = 0;
                    foreach (var method in methods)
                        if (Manifest.TryFind(t, method.Name, out int registered, out _)) next = Math.Max(next, registered + 1);
                    foreach (var method in methods)
                    {
                        var body = t.GetMethod(method.Name + BodySuffix, Declared);
                        if (body == null) continue; // not woven
                        var rpc = new RpcMethod { level = level, body = body, parameters = method.GetParameters() };
                        var attribute = Attribute(method);
                        rpc.signature = FromAttribute(attribute, method.Name);
                        if (Manifest.TryFind(t, method.Name, out int id, out var manifest))
                        {
                            manifest.excludeServer = rpc.signature.excludeServer;
                            rpc.signature = manifest;
                        }
                        else id = next++;
                        rpc.id = (ushort)id;
                        rpc.writers = new Action<BitPacker, object>[rpc.parameters.Length];
                        rpc.readers = new Func<BitPacker, object, object>[rpc.parameters.Length];
                        for (int i = 0; i < rpc.parameters.Length; i++)
                        {
                            var p = rpc.parameters[i].ParameterType;
                            if (p == typeof(RPCInfo)) continue;
                            var packer = typeof(Packer<>).MakeGenericType(p);
                            rpc.writers[i] = packer.GetMethod("WriteBoxed", BindingFlags.Static | BindingFlags.NonPublic)!
                                .CreateDelegate<Action<BitPacker, object>>();
                            rpc.readers[i] = packer.GetMethod("ReadBoxed", BindingFlags.Static | BindingFlags.NonPublic)!
                                .CreateDelegate<Func<BitPacker, object, object>>();
                        }
                        table.Add(rpc);
                    }
                }
                Tables[type] = table;
                return table;
            }
        }

        private static Attribute Attribute(MethodInfo method)
        {
            foreach (var a in method.GetCustomAttributes(false))
                if (a is ServerRpcAttribute or ObserversRpcAttribute or TargetRpcAttribute) return (Attribute)a;
            return null;
        }

        private static RPCSignature FromAttribute(Attribute attribute, string name) => attribute switch
        {
            ServerRpcAttribute s => new RPCSignature
                { type = RPCType.ServerRPC, channel = s.channel, requireOwnership = s.requireOwnership, rpcName = name },
            ObserversRpcAttribute o => new RPCSignature
            {
                type = RPCType.ObserversRPC, channel = o.channel, runLocally = o.runLocally, bufferLast = o.bufferLast,
                requireServer = o.requireServer, excludeOwner = o.excludeOwner, excludeServer = o.excludeServer, rpcName = name,
            },
            TargetRpcAttribute t => new RPCSignature
            {
                type = RPCType.TargetRPC, channel = t.channel, runLocally = t.runLocally, bufferLast = t.bufferLast,
                requireServer = t.requireServer, rpcName = name,
            },
            _ => default,
        };

        public byte[] Pack(object[] args)
        {
            var packer = new BitPacker();
            for (int i = 0; i < args.Length; i++) writers[i]?.Invoke(packer, args[i]);
            return packer.ToArray();
        }

        /// <summary>Runs the body with the packed arguments; an RPCInfo parameter gets the sender.</summary>
        public void Invoke(NetworkIdentity target, byte[] data, RPCInfo info)
        {
            var packer = new BitPacker();
            packer.CopyFrom(data);
            var args = new object[parameters.Length];
            for (int i = 0; i < args.Length; i++)
                args[i] = readers[i] != null ? readers[i](packer, null) : info;
            try { body.Invoke(body.IsStatic ? null : target, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, target); }
        }
    }
}
