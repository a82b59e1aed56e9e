/*
 * Finds and announces game sessions on the local network over UDP. In scanning mode a socket on a
 * system-chosen port broadcasts a discovery request each interval from Tick. In advertising mode a
 * socket bound to the discovery port answers requests with the current advertisement bytes. In
 * both modes a background receive loop queues parsed replies, and Tick drains them into an
 * endpoint-keyed table whose entries expire unless refreshed, so SessionsChanged is raised only
 * from Tick, Refresh and Stop. Each Start method runs Stop first, so only one socket and one mode
 * exist at a time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Session
{
    public sealed class LanDiscovery : IDisposable
    {
        /// <summary>
        /// Pairs a discovered session with the time, on the same clock as Tick's realtime argument,
        /// at which it is dropped unless a newer reply arrives.
        /// </summary>
        public readonly struct Entry
        {
            public Entry(LanSessionInfo session, float expiresAt)
            {
                Session = session;
                ExpiresAt = expiresAt;
            }

            public LanSessionInfo Session { get; }
            public float ExpiresAt { get; }
        }

        public const ushort DiscoveryPort = 47777;
        private const float BroadcastInterval = 1f;
        /// <summary>
        /// With one-second broadcasts, a reply seen at realtime 10 expires at 13, so replies to the
        /// requests sent in between keep it alive; the first Tick at or after 13 with no newer
        /// reply removes it.
        /// </summary>
        private const float SessionLifetime = 3f;

        /// <summary>
        /// Written by the background receive loop and read by Tick and Stop, so the sessions
        /// dictionary is only touched by whoever calls the public methods.
        /// </summary>
        private readonly ConcurrentQueue<LanSessionInfo> received = new();
        private readonly Dictionary<string, Entry> sessions = new();
        private UdpClient socket;
        private CancellationTokenSource cancellation;
        private byte[] advertisement;
        private float nextBroadcast;
        private bool scanning;

        public event Action SessionsChanged;

        /// <summary>
        /// Builds a new array on every read, sorted by host name ignoring case, so callers hold a
        /// snapshot that later Ticks do not change.
        /// </summary>
        public IReadOnlyList<LanSessionInfo> Sessions =>
            sessions.Values.Select(entry => entry.Session).OrderBy(session => session.HostUsername, StringComparer.OrdinalIgnoreCase).ToArray();

        public void StartScanning()
        {
            Stop();
            scanning = true;
            // Port 0 lets the system pick a free local port that replies come back to, so several
            // scanners can run on one machine while only an advertiser binds the discovery port.
            socket = new UdpClient(0) { EnableBroadcast = true };
            StartReceiveLoop();
            // Zero makes the first Tick after starting send a request at once.
            nextBroadcast = 0f;
        }

        public void StartAdvertising(LanSessionInfo session)
        {
            Stop();
            advertisement = LanDiscoveryProtocol.CreateResponse(session);
            // Binding the fixed port is what lets broadcast requests reach this host;
            // advertisement is already set, so the first request gets an answer.
            socket = new UdpClient(DiscoveryPort);
            StartReceiveLoop();
        }

        /// <summary>
        /// The receive loop reads the field for each request, so the next reply carries the new
        /// state without restarting the socket.
        /// </summary>
        public void UpdateAdvertisement(LanSessionInfo session)
        {
            advertisement = LanDiscoveryProtocol.CreateResponse(session);
        }

        /// <summary>
        /// Stale hosts disappear immediately and a request goes out without waiting for the
        /// interval; nextBroadcast is left untouched, so the periodic schedule continues.
        /// </summary>
        public void Refresh()
        {
            if (!scanning)
                StartScanning();
            sessions.Clear();
            SessionsChanged?.Invoke();
            SendDiscovery();
        }

        public void Tick(float realtime)
        {
            bool changed = false;
            while (received.TryDequeue(out LanSessionInfo session))
            {
                // Keying by endpoint makes a repeated reply from the same host replace its entry
                // and push its expiry forward instead of adding a duplicate.
                sessions[session.Endpoint] = new Entry(session, realtime + SessionLifetime);
                changed = true;
            }

            // Keys are copied to an array first because removing entries while enumerating the
            // dictionary would throw.
            foreach (string key in sessions.Where(pair => pair.Value.ExpiresAt <= realtime).Select(pair => pair.Key).ToArray())
            {
                sessions.Remove(key);
                changed = true;
            }

            if (scanning && realtime >= nextBroadcast)
            {
                nextBroadcast = realtime + BroadcastInterval;
                SendDiscovery();
            }

            if (changed)
                SessionsChanged?.Invoke();
        }

        /// <summary>
        /// Cancelling before closing means a socket error raised by the close reaches the loop with
        /// the token already cancelled, ending it quietly. Queued replies are dropped so a later
        /// start shows none from this run, and listeners hear only if visible sessions actually
        /// went away.
        /// </summary>
        public void Stop()
        {
            scanning = false;
            cancellation?.Cancel();
            socket?.Close();
            cancellation?.Dispose();
            cancellation = null;
            socket = null;
            advertisement = null;
            while (received.TryDequeue(out _)) { }
            if (sessions.Count == 0)
                return;
            sessions.Clear();
            SessionsChanged?.Invoke();
        }

        public void Dispose()
        {
            Stop();
        }

        private void StartReceiveLoop()
        {
            cancellation = new CancellationTokenSource();
            // The socket is passed in, so this loop keeps reading only the socket it started with
            // and ends when that one is closed, even after a newer socket replaces the field.
            _ = ReceiveLoopAsync(socket, cancellation.Token);
        }

        private async Task ReceiveLoopAsync(UdpClient receiver, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    UdpReceiveResult packet = await receiver.ReceiveAsync();
                    // Requests are answered only while advertising, because advertisement is null
                    // in scanning mode; any other packet that parses as a response becomes a
                    // session addressed by the sender's IP.
                    if (LanDiscoveryProtocol.IsRequest(packet.Buffer) && advertisement != null)
                        await receiver.SendAsync(advertisement, advertisement.Length, packet.RemoteEndPoint);
                    else if (LanDiscoveryProtocol.TryParseResponse(packet.Buffer, packet.RemoteEndPoint.Address.ToString(), out LanSessionInfo session))
                        received.Enqueue(session);
                }
                catch (ObjectDisposedException)
                {
                    // Closing the socket in Stop ends a pending receive this way.
                    return;
                }
                catch (SocketException) when (token.IsCancellationRequested)
                {
                    return;
                }
                catch (SocketException)
                {
                    // A reset reported for an earlier reply does not end the loop; keep receiving.
                }
            }
        }

        private void SendDiscovery()
        {
            try
            {
                byte[] request = LanDiscoveryProtocol.CreateRequest();
                // Errors from the broadcast are swallowed; the next interval tries again. The setting
                // PROJECTS_LAN_BROADCAST points the broadcast elsewhere (127.255.255.255: this machine only).
                IPAddress target = IPAddress.TryParse(Environment.GetEnvironmentVariable("PROJECTS_LAN_BROADCAST"), out IPAddress set) ? set : IPAddress.Broadcast;
                socket?.Send(request, request.Length, new IPEndPoint(target, DiscoveryPort));
            }
            catch (SocketException) { }
        }
    }
}
