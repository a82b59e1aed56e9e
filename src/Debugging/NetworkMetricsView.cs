/*
 * Shows frame timing and network status in a label that F3 toggles. Update counts frames and keeps
 * the largest unscaled frame time on every frame. When the label is visible and the refresh time
 * has passed, it turns the count into an average FPS over the elapsed window and rebuilds the text
 * through Compose. Compose finds the session and statistics objects lazily, then formats each
 * value through the static Format and ResolveRttMilliseconds helpers.
 */
using System.Text;
using PurrNet;
using PurrNet.Modules;
using Session;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Debugging
{
    /// <summary>
    /// Read-only developer overlay: frame rate plus PurrNet's round-trip time
    /// (read from StatisticsManager) and tick rate. It samples existing state
    /// and never gates gameplay.
    /// </summary>
    public sealed class NetworkMetricsView : MonoBehaviour
    {
        [Tooltip("Start visible. F3 toggles at runtime either way.")]
        [SerializeField] private bool visibleByDefault;
        [Tooltip("Seconds between refreshes. The frame counter averages over this window.")]
        [SerializeField, Min(0.05f)] private float refreshInterval = 0.25f;
        [SerializeField] private TMP_Text label;

        /// <summary>
        /// Reused for every refresh instead of building a new string each time.
        /// </summary>
        private readonly StringBuilder builder = new StringBuilder(256);
        private GameSession session;
        private StatisticsManager statistics;
        /// <summary>
        /// Starts at zero, so the first visible frame refreshes at once.
        /// </summary>
        private float nextRefresh;
        private int framesSinceRefresh;
        private float windowStart;
        private float displayedFps;
        private float worstFrameMs;

        private void Awake()
        {
            // Falls back to a child label, including inactive ones, when none is assigned.
            if (!label) label = GetComponentInChildren<TMP_Text>(true);
            SetVisible(visibleByDefault);
            windowStart = Time.unscaledTime;
        }

        private void Update()
        {
            if (Keyboard.current?.f3Key.wasPressedThisFrame ?? false)
                SetVisible(!label || !label.enabled);

            // Frames and the worst frame keep counting while hidden. The first refresh after
            // showing the label therefore averages over the whole hidden span.
            framesSinceRefresh++;
            worstFrameMs = Mathf.Max(worstFrameMs, Time.unscaledDeltaTime * 1000f);
            if (!label || !label.enabled || Time.unscaledTime < nextRefresh) return;

            // The small floor prevents division by zero. For example, 15 frames over 0.25 s gives
            // 60 FPS.
            var elapsed = Mathf.Max(.0001f, Time.unscaledTime - windowStart);
            displayedFps = framesSinceRefresh / elapsed;
            framesSinceRefresh = 0;
            windowStart = Time.unscaledTime;
            nextRefresh = Time.unscaledTime + refreshInterval;
            label.text = Compose();
            // The worst frame is cleared only after it is printed, so each printed value covers
            // one window.
            worstFrameMs = 0f;
        }

        private void SetVisible(bool value)
        {
            if (label) label.enabled = value;
        }

        /// <summary>Pure formatting seam: unavailable or invalid values show an em dash, not zero.</summary>
        public static string Format(string name, float value, string unit, bool available) =>
            available ? $"{name} {value:0.#}{unit}" : $"{name} —";

        /// <summary>
        /// Pure policy seam. A server-local player's path is 0 ms by definition;
        /// a client uses StatisticsManager's nonnegative ping. Reports
        /// "not connected" as a negative measurement, never as zero.
        /// </summary>
        public static float ResolveRttMilliseconds(bool connected, bool isServer, int pingMilliseconds)
        {
            // Not connected gives -1, a server gives 0, and a client ping of 42 gives 42. A
            // negative ping gives -1, which prints as a dash.
            if (!connected) return -1f;
            if (isServer) return 0f;
            return pingMilliseconds < 0 ? -1f : pingMilliseconds;
        }

        private string Compose()
        {
            if (!session) session = FindFirstObjectByType<GameSession>();
            if (!statistics) statistics = FindFirstObjectByType<StatisticsManager>();
            var network = NetworkManager.main;
            var ticks = network ? network.tickModule : null;
            var connected = network && (network.isServer || network.isClient);
            builder.Clear();
            builder.Append(Format("FPS", displayedFps, string.Empty, true));
            builder.Append("   ").Append(Format("worst", worstFrameMs, "ms", worstFrameMs > 0f));
            if (!connected) { builder.Append("   offline"); return builder.ToString(); }

            var serverLocal = network.isServer;
            // Uses -1 when no statistics manager is found or it reports no connected client, so
            // the ping prints as a dash.
            var ping = ResolveRttMilliseconds(true, serverLocal,
                statistics && statistics.connectedClient ? statistics.ping : -1);
            builder.Append('\n').Append(Format("ping", ping, "ms", ping >= 0f));
            // With no tick module the rate prints as a dash instead of 0 Hz.
            builder.Append("   ").Append(Format("tick", ticks?.tickRate ?? 0, "Hz", ticks != null));
            // Server and client together print host, server alone prints server, and anything else
            // prints client.
            builder.Append("   ").Append(serverLocal ? network.isClient ? "host" : "server" : "client");
            if (session)
            {
                builder.Append("\nplayers ").Append(session.ActivePlayers.Count).Append('/')
                    .Append(GameSession.MaxPlayers).Append("   spectators ")
                    .Append(session.Spectators.Count).Append("   ").Append(session.State);
            }
            return builder.ToString();
        }
    }
}
