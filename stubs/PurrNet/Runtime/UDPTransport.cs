// Replacement for PurrNet: UDPTransport, a real UDP link between processes (connect/accept, acked resends, keepalive, timeout, disconnect).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Random = System.Random;

namespace PurrNet.Transports
{
    /// <summary>
    /// Packets: CONNECT/ACCEPT/REFUSE open a connection, DATA carries one message with a sequence
    /// number and is resent until ACKed and delivered in order, PING/PONG keep it alive and measure
    /// the round trip, DISCONNECT closes it with a reason. UNRELIABLE carries one message once, unordered. A peer silent for TimeoutSeconds times out.
    /// </summary>
    public sealed class UDPTransport : GenericTransport
    {
        /// <summary>
        /// This stub sends its own packet format over a bare socket. PurrNet's UDPTransport runs on
        /// LiteNetLib instead, so a peer using this stub cannot connect to one using PurrNet's
        /// transport.
        /// </summary>
        public const int MaxPayload = 1200;
        private const double TimeoutSeconds = 5, ConnectTimeoutSeconds = 5, PingInterval = 0.5, ResendInterval = 0.2, CloseFlushSeconds = 1;

        [SerializeField] private string _address = "127.0.0.1";
        [SerializeField] private ushort _serverPort = 5000;
        [SerializeField] private int _maxConnections = 100;
        [SerializeField] private NetworkSimulation _networkSimulation = new();

        public string address { get => _address; set => _address = value; }
        public ushort serverPort { get => _serverPort; set => _serverPort = value; }
        public int maxConnections { get => _maxConnections; set => _maxConnections = value; }
        public NetworkSimulation networkSimulation { get => _networkSimulation; set => _networkSimulation = value ?? new NetworkSimulation(); }

        internal int ClientPing => _serverLink?.stats?.Ping ?? 0;
        internal long BytesSent { get; private set; }
        internal long BytesReceived { get; private set; }

        // Diagnostics read by reflection (round trip of the first peer).
        private LiteNetLib.LiteNetManager _server, _client;

        private enum Packet : byte { Connect = 1, Accept, Refuse, Disconnect, Ping, Pong, Data, Ack, Unreliable }

        private sealed class Link
        {
            public IPEndPoint endPoint;
            public Connection connection;
            public uint nonce;
            public uint nextSend, nextReceive;
            public readonly SortedDictionary<uint, (byte[] packet, double sentAt)> unacked = new();
            public readonly Dictionary<uint, byte[]> early = new();
            public double lastHeard, lastPing;
            public bool closing;
            public DisconnectReason closeReason;
            public double closeDeadline;
            public LiteNetLib.NetPeer stats;
        }

        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static double Now => Clock.Elapsed.TotalSeconds;

        private readonly Random _random = new();
        private readonly List<(double due, byte[] data, IPEndPoint to)> _delayed = new();
        private UdpClient _socket;
        private NetworkManager _manager;
        private bool _isServer, _clientConnected;
        private readonly Dictionary<IPEndPoint, Link> _links = new();
        private readonly Dictionary<int, Link> _byConnection = new();
        private int _nextConnectionId = 1;
        private Link _serverLink;
        private double _connectStarted, _lastConnectSent;
        // A close that came right behind a delivered message is handled on the next poll.
        private DisconnectReason? _closeNextPoll;
        private bool _deliveredThisPoll;

        // ---------------------------------------------------------------- server

        internal override bool StartServerInternal(NetworkManager manager)
        {
            CloseSocket();
            try
            {
                _socket = new UdpClient(new IPEndPoint(IPAddress.Any, _serverPort));
            }
            catch (SocketException e)
            {
                Debug.LogError($"UDPTransport: cannot listen on port {_serverPort}: {e.Message}");
                return false;
            }
            _manager = manager;
            _isServer = true;
            _server = new LiteNetLib.LiteNetManager();
            return true;
        }

        internal override void StopServerInternal()
        {
            if (!_isServer) return;
            foreach (var link in _links.Values)
                SendDisconnect(link.endPoint, link.closing ? link.closeReason : DisconnectReason.ServerRequest);
            FlushDelayed(true);
            _links.Clear();
            _byConnection.Clear();
            _isServer = false;
            _server = null;
            CloseSocket();
        }

        internal override void ServerSend(Connection connection, byte[] data, bool reliable)
        {
            if (_byConnection.TryGetValue(connection.connectionId, out var link) && !link.closing) Send(link, data, reliable);
        }

        internal override void ServerDisconnect(Connection connection, DisconnectReason reason)
        {
            if (!_byConnection.TryGetValue(connection.connectionId, out var link) || link.closing) return;
            // Messages already queued (such as a denial) are flushed before the disconnect goes out.
            link.closing = true;
            link.closeReason = reason;
            link.closeDeadline = Now + CloseFlushSeconds;
        }

        // ---------------------------------------------------------------- client

        internal override bool StartClientInternal(NetworkManager manager)
        {
            CloseSocket();
            IPAddress ip = Resolve(_address);
            if (ip == null)
            {
                Debug.LogError($"UDPTransport: cannot resolve '{_address}'.");
                return false;
            }
            try
            {
                _socket = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
            }
            catch (SocketException e)
            {
                Debug.LogError("UDPTransport: cannot open a socket: " + e.Message);
                return false;
            }
            _manager = manager;
            _clientConnected = false;
            _closeNextPoll = null;
            _serverLink = new Link
            {
                endPoint = new IPEndPoint(ip, _serverPort),
                nonce = (uint)_random.Next(1, int.MaxValue),
                lastHeard = Now,
            };
            _connectStarted = Now;
            _lastConnectSent = double.NegativeInfinity;
            _client = new LiteNetLib.LiteNetManager();
            return true;
        }

        internal override void StopClientInternal()
        {
            if (_serverLink == null) return;
            if (_socket != null) SendDisconnect(_serverLink.endPoint, DisconnectReason.ClientRequest);
            FlushDelayed(true);
            _serverLink = null;
            _clientConnected = false;
            _client = null;
            if (!_isServer) CloseSocket();
        }

        internal override void ClientSend(byte[] data, bool reliable)
        {
            if (_serverLink != null && _clientConnected) Send(_serverLink, data, reliable);
        }

        // ---------------------------------------------------------------- loop

        internal override void Poll()
        {
            if (_socket == null) return;
            if (_closeNextPoll is { } close && _serverLink != null) ClientLost(close);
            if (_socket == null) return;
            _deliveredThisPoll = false;
            Receive();
            if (_socket == null) return;
            double now = Now;
            if (_isServer) PollServer(now);
            if (_serverLink != null) PollClient(now);
            FlushDelayed(false);
        }

        private void PollServer(double now)
        {
            foreach (var link in new List<Link>(_links.Values))
            {
                if (link.closing)
                {
                    if (link.unacked.Count == 0 || now >= link.closeDeadline)
                    {
                        SendDisconnect(link.endPoint, link.closeReason);
                        RemoveLink(link);
                    }
                    else Resend(link, now);
                    continue;
                }
                if (now - link.lastHeard > TimeoutSeconds)
                {
                    RemoveLink(link);
                    _manager.TransportServerDisconnected(link.connection, DisconnectReason.Timeout);
                    continue;
                }
                Resend(link, now);
                KeepAlive(link, now);
            }
        }

        private void PollClient(double now)
        {
            var link = _serverLink;
            if (!_clientConnected)
            {
                if (now - _connectStarted > ConnectTimeoutSeconds)
                {
                    ClientLost(DisconnectReason.Timeout);
                    return;
                }
                if (now - _lastConnectSent >= 0.25)
                {
                    _lastConnectSent = now;
                    SendRaw(link.endPoint, w => { w.Write((byte)Packet.Connect); w.Write(link.nonce); });
                }
                return;
            }
            if (now - link.lastHeard > TimeoutSeconds)
            {
                ClientLost(DisconnectReason.Timeout);
                return;
            }
            Resend(link, now);
            KeepAlive(link, now);
        }

        private void ClientLost(DisconnectReason reason)
        {
            _closeNextPoll = null;
            _serverLink = null;
            _clientConnected = false;
            _client = null;
            if (!_isServer) CloseSocket();
            _manager.TransportClientDisconnected(reason);
        }

        private void Receive()
        {
            while (_socket != null)
            {
                byte[] data;
                IPEndPoint from = null;
                try
                {
                    if (_socket.Available <= 0) return;
                    data = _socket.Receive(ref from);
                }
                catch (SocketException) { return; }
                catch (ObjectDisposedException) { return; }
                if (data.Length == 0) continue;
                CountReceived(data.Length);
                try
                {
                    if (_isServer) ServerPacket(from, data);
                    else if (_serverLink != null && from.Equals(_serverLink.endPoint)) ClientPacket(data);
                }
                catch (Exception e) when (e is EndOfStreamException or IOException)
                {
                    // a truncated packet: ignore
                }
            }
        }

        private void ServerPacket(IPEndPoint from, byte[] data)
        {
            var r = new BinaryReader(new MemoryStream(data));
            var type = (Packet)r.ReadByte();
            _links.TryGetValue(from, out var link);
            if (type == Packet.Connect)
            {
                uint nonce = r.ReadUInt32();
                if (link != null && link.nonce == nonce && !link.closing)
                {
                    link.lastHeard = Now;
                    SendRaw(from, w => { w.Write((byte)Packet.Accept); w.Write(nonce); w.Write(link.connection.connectionId); });
                    return;
                }
                if (link != null) return; // an old connection from the same port is still closing
                int open = 0;
                foreach (var l in _links.Values) if (!l.closing) open++;
                if (open >= _maxConnections)
                {
                    SendRaw(from, w => { w.Write((byte)Packet.Refuse); w.Write(nonce); });
                    return;
                }
                link = new Link { endPoint = from, nonce = nonce, connection = new Connection(_nextConnectionId++), lastHeard = Now };
                link.stats = new LiteNetLib.NetPeer();
                _links[from] = link;
                _byConnection[link.connection.connectionId] = link;
                if (_server != null && _server.FirstPeer == null) _server.FirstPeer = link.stats;
                SendRaw(from, w => { w.Write((byte)Packet.Accept); w.Write(nonce); w.Write(link.connection.connectionId); });
                _manager.TransportServerConnected(link.connection);
                return;
            }
            if (link == null) return;
            link.lastHeard = Now;
            if (type == Packet.Disconnect)
            {
                var reason = (DisconnectReason)r.ReadByte();
                bool wasClosing = link.closing;
                RemoveLink(link);
                if (!wasClosing) _manager.TransportServerDisconnected(link.connection, reason);
                return;
            }
            if (link.closing && type == Packet.Data) return;
            Common(link, type, r, data, msg => _manager.TransportServerData(link.connection, msg));
        }

        private void ClientPacket(byte[] data)
        {
            var link = _serverLink;
            var r = new BinaryReader(new MemoryStream(data));
            var type = (Packet)r.ReadByte();
            switch (type)
            {
                case Packet.Accept:
                    if (r.ReadUInt32() != link.nonce || _clientConnected) return;
                    link.connection = new Connection(r.ReadInt32());
                    link.lastHeard = Now;
                    link.stats = new LiteNetLib.NetPeer();
                    if (_client != null) _client.FirstPeer = link.stats;
                    _clientConnected = true;
                    _manager.TransportClientConnected();
                    return;
                case Packet.Refuse:
                    if (r.ReadUInt32() != link.nonce || _clientConnected) return;
                    ClientLost(DisconnectReason.ServerRequest);
                    return;
                case Packet.Disconnect:
                    if (!_clientConnected) return;
                    // So the game shows what a message just did (a denial) for a frame before the close.
                    var reason = (DisconnectReason)r.ReadByte();
                    if (_deliveredThisPoll) _closeNextPoll ??= reason;
                    else ClientLost(reason);
                    return;
            }
            if (!_clientConnected) return;
            link.lastHeard = Now;
            Common(link, type, r, data, msg => { _deliveredThisPoll = true; _manager.TransportClientData(msg); });
        }

        private void Common(Link link, Packet type, BinaryReader r, byte[] data, Action<byte[]> deliver)
        {
            switch (type)
            {
                case Packet.Ping:
                {
                    double stamp = r.ReadDouble();
                    SendRaw(link.endPoint, w => { w.Write((byte)Packet.Pong); w.Write(stamp); });
                    break;
                }
                case Packet.Pong:
                {
                    double rtt = Now - r.ReadDouble();
                    if (link.stats != null) link.stats.Ping = (int)Math.Round(rtt * 500); // half the round trip, in ms
                    break;
                }
                case Packet.Ack:
                    link.unacked.Remove(r.ReadUInt32());
                    break;
                case Packet.Unreliable:
                {
                    byte[] message = new byte[data.Length - 1];
                    Buffer.BlockCopy(data, 1, message, 0, message.Length);
                    deliver(message);
                    break;
                }
                case Packet.Data:
                {
                    uint seq = r.ReadUInt32();
                    SendRaw(link.endPoint, w => { w.Write((byte)Packet.Ack); w.Write(seq); });
                    if (seq < link.nextReceive) return;
                    byte[] message = new byte[data.Length - 5];
                    Buffer.BlockCopy(data, 5, message, 0, message.Length);
                    if (seq > link.nextReceive)
                    {
                        link.early[seq] = message;
                        return;
                    }
                    link.nextReceive++;
                    deliver(message);
                    while (link.early.Remove(link.nextReceive, out var next))
                    {
                        link.nextReceive++;
                        deliver(next);
                    }
                    break;
                }
            }
        }

        // ---------------------------------------------------------------- sending

        private void Send(Link link, byte[] message, bool reliable)
        {
            if (reliable)
            {
                SendReliable(link, message);
                return;
            }
            byte[] packet = new byte[message.Length + 1];
            packet[0] = (byte)Packet.Unreliable;
            Buffer.BlockCopy(message, 0, packet, 1, message.Length);
            Transmit(link.endPoint, packet);
        }

        private void SendReliable(Link link, byte[] message)
        {
            uint seq = link.nextSend++;
            byte[] packet = new byte[message.Length + 5];
            packet[0] = (byte)Packet.Data;
            BitConverter.TryWriteBytes(new Span<byte>(packet, 1, 4), seq);
            Buffer.BlockCopy(message, 0, packet, 5, message.Length);
            link.unacked[seq] = (packet, Now);
            Transmit(link.endPoint, packet);
        }

        private void Resend(Link link, double now)
        {
            if (link.unacked.Count == 0) return;
            List<uint> due = null;
            foreach (var pair in link.unacked)
                if (now - pair.Value.sentAt >= ResendInterval) (due ??= new List<uint>()).Add(pair.Key);
            if (due == null) return;
            foreach (uint seq in due)
            {
                var packet = link.unacked[seq].packet;
                link.unacked[seq] = (packet, now);
                Transmit(link.endPoint, packet);
            }
        }

        private void KeepAlive(Link link, double now)
        {
            if (now - link.lastPing < PingInterval) return;
            link.lastPing = now;
            SendRaw(link.endPoint, w => { w.Write((byte)Packet.Ping); w.Write(now); });
        }

        private void SendDisconnect(IPEndPoint to, DisconnectReason reason)
        {
            for (int i = 0; i < 3; i++)
                SendRaw(to, w => { w.Write((byte)Packet.Disconnect); w.Write((byte)reason); }, simulate: false);
        }

        private void SendRaw(IPEndPoint to, Action<BinaryWriter> body, bool simulate = true)
        {
            var stream = new MemoryStream();
            var w = new BinaryWriter(stream);
            body(w);
            w.Flush();
            Transmit(to, stream.ToArray(), simulate);
        }

        private void Transmit(IPEndPoint to, byte[] packet, bool simulate = true)
        {
            var sim = _networkSimulation;
            if (simulate && sim != null && sim.ShouldApply())
            {
                if (sim.simulatePacketLoss && _random.NextDouble() * 100 < sim.packetLossChance) return;
                if (sim.simulateLatency && sim.maxLatency > 0)
                {
                    double ms = sim.minLatency + _random.NextDouble() * Math.Max(0, sim.maxLatency - sim.minLatency);
                    _delayed.Add((Now + ms / 1000.0, packet, to));
                    return;
                }
            }
            Put(packet, to);
        }

        private void Put(byte[] packet, IPEndPoint to)
        {
            if (_socket == null) return;
            try
            {
                _socket.Send(packet, packet.Length, to);
                BytesSent += packet.Length;
                var manager = _isServer ? _server : _client;
                if (manager != null && manager.EnableStatistics) manager.Statistics.BytesSent += packet.Length;
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        private void CountReceived(int length)
        {
            BytesReceived += length;
            var manager = _isServer ? _server : _client;
            if (manager != null && manager.EnableStatistics) manager.Statistics.BytesReceived += length;
        }

        private void FlushDelayed(bool all)
        {
            if (_delayed.Count == 0) return;
            double now = Now;
            for (int i = 0; i < _delayed.Count; i++)
            {
                if (!all && _delayed[i].due > now) continue;
                var (_, data, to) = _delayed[i];
                _delayed.RemoveAt(i--);
                Put(data, to);
            }
        }

        private void RemoveLink(Link link)
        {
            _links.Remove(link.endPoint);
            _byConnection.Remove(link.connection.connectionId);
            if (_server != null && ReferenceEquals(_server.FirstPeer, link.stats))
            {
                _server.FirstPeer = null;
                foreach (var other in _links.Values) { _server.FirstPeer = other.stats; break; }
            }
        }

        private void CloseSocket()
        {
            _delayed.Clear();
            try { _socket?.Close(); }
            catch (Exception) { }
            _socket = null;
        }

        private static IPAddress Resolve(string host)
        {
            if (string.IsNullOrWhiteSpace(host)) return null;
            if (host == "localhost") return IPAddress.Loopback;
            if (IPAddress.TryParse(host, out var ip)) return ip;
            try
            {
                foreach (var candidate in Dns.GetHostAddresses(host))
                    if (candidate.AddressFamily == AddressFamily.InterNetwork) return candidate;
            }
            catch (SocketException) { }
            return null;
        }

        private void OnDestroy()
        {
            StopClientInternal();
            StopServerInternal();
            CloseSocket();
        }
    }
}

namespace LiteNetLib
{
    /// <summary>Replacement for the UDP library PurrNet bundles: only the diagnostics src reads.</summary>
    public sealed class LiteNetManager
    {
        public NetPeer FirstPeer { get; internal set; }
        public bool EnableStatistics { get; set; }
        public NetStatistics Statistics { get; } = new();
    }

    public sealed class NetStatistics
    {
        public long BytesSent { get; internal set; }
        public long BytesReceived { get; internal set; }
    }

    public sealed class NetPeer
    {
        /// <summary>Half the measured round trip, in milliseconds.</summary>
        public int Ping { get; internal set; }
    }
}
