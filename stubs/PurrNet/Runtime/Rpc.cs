// Replacement for PurrNet: RPC attributes (the weaver routes each marked method through RpcRouter) and RPCInfo.
using System;
using PurrNet.Transports;

namespace PurrNet
{
    public enum TargetRPCSettings { None, DontBatch }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ServerRpcAttribute : Attribute
    {
        public Channel channel;
        public bool requireOwnership;

        public ServerRpcAttribute(Channel channel = Channel.ReliableOrdered, bool requireOwnership = true)
        {
            this.channel = channel;
            this.requireOwnership = requireOwnership;
        }

        public ServerRpcAttribute(bool requireOwnership) : this(Channel.ReliableOrdered, requireOwnership) { }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ObserversRpcAttribute : Attribute
    {
        public Channel channel;
        public bool runLocally, bufferLast, requireServer, excludeOwner, excludeServer;
        public bool RequireServer { get => requireServer; set => requireServer = value; }

        public ObserversRpcAttribute(Channel channel = Channel.ReliableOrdered, bool runLocally = false, bool bufferLast = false,
            bool requireServer = true, bool excludeOwner = false, bool excludeServer = false)
        {
            this.channel = channel;
            this.runLocally = runLocally;
            this.bufferLast = bufferLast;
            this.requireServer = requireServer;
            this.excludeOwner = excludeOwner;
            this.excludeServer = excludeServer;
        }

        public ObserversRpcAttribute(bool runLocally) : this(Channel.ReliableOrdered, runLocally) { }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class TargetRpcAttribute : Attribute
    {
        public Channel channel;
        public bool runLocally, bufferLast, requireServer;
        public TargetRPCSettings settings;

        public TargetRpcAttribute(Channel channel = Channel.ReliableOrdered, bool runLocally = false, bool bufferLast = false,
            bool requireServer = true, TargetRPCSettings settings = TargetRPCSettings.None)
        {
            this.channel = channel;
            this.runLocally = runLocally;
            this.bufferLast = bufferLast;
            this.requireServer = requireServer;
            this.settings = settings;
        }

        public TargetRpcAttribute(TargetRPCSettings settings) : this(Channel.ReliableOrdered, settings: settings) { }
    }

    /// <summary>
    /// Describes an RPC call. A call received from another program carries its sender; a call whose
    /// body runs where it is made keeps the default RPCInfo (the trailing `RPCInfo info = default`
    /// parameter), which reports the local player of this process as its sender.
    /// </summary>
    public struct RPCInfo
    {
        private PlayerID _sender;
        private bool _senderSet;

        public PlayerID sender
        {
            get
            {
                if (_senderSet) return _sender;
                var main = NetworkManager.main;
                return main ? main.localPlayer : default;
            }
            set
            {
                _sender = value;
                _senderSet = true;
            }
        }

        public bool asServer { get; set; }
        public NetworkManager manager { get; set; }
        public RPCSignature compileTimeSignature { get; set; }
    }
}
