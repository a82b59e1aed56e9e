// Replacement for PurrNet: the RPC manifest table (Manifest) and RPC signatures (RPCSignature).
using System;
using System.Collections.Generic;
using PurrNet.Transports;

namespace PurrNet
{
    public enum RPCType
    {
        ServerRPC,
        ObserversRPC,
        TargetRPC,
        ServerRpc = ServerRPC,
        ObserversRpc = ObserversRPC,
        TargetRpc = TargetRPC,
    }

    public enum CompressionLevel
    {
        None,
    }

    /// <summary>What the generator recorded about one RPC method.</summary>
    public struct RPCSignature
    {
        public RPCType type;
        public Channel channel;
        public bool runLocally;
        public bool requireOwnership;
        public bool bufferLast;
        public bool requireServer;
        public bool excludeOwner;
        // Not in the generator's forms: taken from the attribute (see RpcMethod).
        public bool excludeServer;
        public bool asyncRunImmediately;
        public string rpcName;
        public bool hasCancellationToken;
        public float cancelAfterSeconds;
        public CompressionLevel compressionLevel;
        public bool gatherMetrics;
        public bool debugInternals;
        public MTUBehaviour mtuBehaviour;
        public bool errorOnSkippingOptimization;
        public bool containsCustomData;
        public bool isStatic;
        public bool containsSavedState;

        public static RPCSignature Make(RPCType type, Channel channel, bool runLocally, bool requireOwnership, bool bufferLast,
            bool requireServer, bool asyncRunImmediately, string name, bool hasCancellationToken, float cancelAfterSeconds,
            CompressionLevel compression, bool gatherMetrics, bool debugInternals, MTUBehaviour mtuBehaviour,
            bool errorOnSkippingOptimization) => new()
        {
            type = type, channel = channel, runLocally = runLocally, requireOwnership = requireOwnership,
            bufferLast = bufferLast, requireServer = requireServer, asyncRunImmediately = asyncRunImmediately,
            rpcName = name, hasCancellationToken = hasCancellationToken, cancelAfterSeconds = cancelAfterSeconds,
            compressionLevel = compression, gatherMetrics = gatherMetrics, debugInternals = debugInternals,
            mtuBehaviour = mtuBehaviour, errorOnSkippingOptimization = errorOnSkippingOptimization,
        };

        /// <summary>
        /// The other generator form (Lorrenix manifest): its named arguments sit in other positions. The
        /// trailing optional parameter only gives it a parameter list of its own; positional calls bind to
        /// the overload above.
        /// </summary>
        public static RPCSignature Make(RPCType type, Channel channel, bool requireServer, bool bufferLast, bool excludeOwner,
            bool requireOwner, bool asyncFunction, string name, bool runLocally, float cancelAfterSeconds,
            CompressionLevel compression, bool containsCustomData, bool isStatic, MTUBehaviour mtuBehaviour,
            bool containsSavedState, bool ownerNamedForm = true) => new()
        {
            type = type, channel = channel, requireServer = requireServer, bufferLast = bufferLast,
            excludeOwner = excludeOwner, requireOwnership = requireOwner, asyncRunImmediately = asyncFunction,
            rpcName = name, runLocally = runLocally, cancelAfterSeconds = cancelAfterSeconds,
            compressionLevel = compression, containsCustomData = containsCustomData, isStatic = isStatic,
            mtuBehaviour = mtuBehaviour, containsSavedState = containsSavedState,
        };

        public override string ToString() => $"{type} {rpcName} ({channel})";
    }

    /// <summary>The (type, rpc id) → signature table filled by the generated manifests.</summary>
    public static class Manifest
    {
        private static readonly Dictionary<(Type, int), RPCSignature> Rpcs = new();

        public static void RegisterRPC(Type type, int id, RPCSignature signature)
        {
            lock (Rpcs) Rpcs[(type, id)] = signature;
        }

        internal static bool TryFind(Type type, string rpcName, out int id, out RPCSignature signature)
        {
            lock (Rpcs)
                foreach (var pair in Rpcs)
                    if (pair.Key.Item1 == type && pair.Value.rpcName == rpcName)
                    {
                        id = pair.Key.Item2;
                        signature = pair.Value;
                        return true;
                    }
            id = -1;
            signature = default;
            return false;
        }
    }
}

namespace PurrNet.Transports
{
    public enum Channel
    {
        ReliableOrdered,
        ReliableSequenced,
        Unreliable,
        UnreliableUnordered,
    }

    public enum MTUBehaviour
    {
        Kick,
        Fragment,
        None,
    }
}
