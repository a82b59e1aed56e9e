// Replacement for PurrNet: the transport base, the in-process LocalTransport and the network simulation settings.
using System;
using UnityEngine;

namespace PurrNet.Transports
{
    public abstract class GenericTransport : MonoBehaviour
    {
        public event Action<Connection, DisconnectReason, bool> onDisconnected;

        internal abstract bool StartServerInternal(NetworkManager manager);
        internal abstract void StopServerInternal();
        internal abstract bool StartClientInternal(NetworkManager manager);
        internal abstract void StopClientInternal();
        internal abstract void ServerSend(Connection connection, byte[] data, bool reliable);
        internal abstract void ServerDisconnect(Connection connection, DisconnectReason reason);
        internal abstract void ClientSend(byte[] data, bool reliable);
        internal virtual void Poll() { }

        internal void RaiseDisconnected(Connection connection, DisconnectReason reason, bool asServer)
        {
            try { onDisconnected?.Invoke(connection, reason, asServer); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }

    /// <summary>In-process only: the server and the host's own client live in the same NetworkManager.</summary>
    public sealed class LocalTransport : GenericTransport
    {
        internal override bool StartServerInternal(NetworkManager manager) => true;
        internal override void StopServerInternal() { }

        internal override bool StartClientInternal(NetworkManager manager)
        {
            Debug.LogError("LocalTransport: a client can only connect to a server running in the same NetworkManager.");
            return false;
        }

        internal override void StopClientInternal() { }
        internal override void ServerSend(Connection connection, byte[] data, bool reliable) { }
        internal override void ServerDisconnect(Connection connection, DisconnectReason reason) { }
        internal override void ClientSend(byte[] data, bool reliable) { }
    }

    /// <summary>Latency (ms) and packet loss (percent) applied to the packets this process sends.</summary>
    [Serializable]
    public class NetworkSimulation
    {
        public bool includeInBuild;
        public bool simulateLatency;
        public float minLatency;
        public float maxLatency;
        public bool simulatePacketLoss;
        public float packetLossChance;

        public bool ShouldApply() => includeInBuild && (simulateLatency || simulatePacketLoss);
    }
}
