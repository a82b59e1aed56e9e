/*
 * Connects a MetaVc voice component on a networked player object to PurrNet. On spawn it collects
 * the child AudioSources, records their authored volumes and gives each one a VoicePlaybackGain.
 * TryStart then starts the MetaVc client once an owner is known and the parent NetworkPlayer
 * identity is ready, retrying on owner change and every Update. RelayFrame sends outgoing frames
 * through the server to every observer except the owner, and each receiver hands them to MetaVc
 * and refreshes a timed speaking flag. For remote copies, Update recomputes volume, spatial blend
 * and mute each frame from player settings and VoiceService.
 */
using MetaVoiceChat.NetProviders;
using Mosaic.Feather.Runtime.DependencyInjection.Extensions;
using Player;
using PurrNet;
using PurrNet.Transports;
using Settings;
using System;
using UnityEngine;
using UnityEngine.Scripting;

namespace Voice
{
    [RequireComponent(typeof(MetaVoiceChat.MetaVc))]
    [Preserve]
    public sealed class PurrNetVoiceProvider : NetworkBehaviour, INetProvider
    {
        /// <summary>
        /// Set in TryStart for the local player's instance and cleared in OnDespawned only while it
        /// still points at that instance.
        /// </summary>
        static PurrNetVoiceProvider _local;
        /// <summary>
        /// Seconds a received speaking frame keeps the remote speaking flag alive; a gap longer
        /// than this reads as silence.
        /// </summary>
        [SerializeField, Min(0.05f)] float remoteActivityTimeout = 0.3f;
        bool started, initialized, localPlayer, remoteSpeaking;
        float remoteSpeakingUntil;
        float playbackVolume = 1f;
        NetworkPlayer participant;
        AudioSource[] playbackSources;
        [SerializeField] VoiceActivityInputFilter activityFilter;
        public const float DefaultPlaybackGain = 2f;
        /// <summary>
        /// Volumes as authored, kept across respawns while the source count matches, so the volumes
        /// Update has written are never recaptured as authored ones.
        /// </summary>
        float[] authoredVolumes;
        VoicePlaybackGain[] playbackGains;
        [Mosaic.Feather.Runtime.DependencyInjection.Attributes.Injection.Inject]
        VoiceService voiceService;
        public MetaVoiceChat.MetaVc MetaVc { get; private set; }
        public string DisplayName => participant ? participant.Username : "Player";
        public bool IsPlaybackLocal => localPlayer;
        public float PlaybackVolume
        {
            get => playbackVolume;
            // Non-finite input resets to 1 instead of being clamped into the 0 to 2 range.
            set => playbackVolume = float.IsFinite(value) ? Mathf.Clamp(value, 0f, 2f) : 1f;
        }
        public bool PlaybackMuted { get; set; }
        /// <summary>
        /// The local copy reads the mic filter's post-gain activity; remote copies need a speaking
        /// frame received within remoteActivityTimeout.
        /// </summary>
        public bool IsSpeaking => localPlayer
            ? activityFilter && activityFilter.IsActuallySpeaking
            : IsRemoteSpeechActive(remoteSpeaking, remoteSpeakingUntil, Time.unscaledTime);
        public float InputLevelDb => localPlayer && activityFilter
            ? activityFilter.InputLevelDb
            : VoiceActivityInputFilter.SilentLevelDb;
        /// <summary>
        /// Reads the static local instance, so any provider reports the local player's deafen
        /// state, not its own.
        /// </summary>
        public bool IsLocalPlayerDeafened => _local && _local.MetaVc
            && _local.MetaVc.isDeafened.Value;
        protected override void OnSpawned()
        {
            this.Inject();
            MetaVc = GetComponent<MetaVoiceChat.MetaVc>();
            participant = GetComponentInParent<NetworkPlayer>();
            // Passing true includes inactive children, so disabled sources are configured too.
            playbackSources = GetComponentsInChildren<AudioSource>(true);
            foreach (var source in playbackSources) ConfigurePlaybackRange(source);
            if (authoredVolumes == null || authoredVolumes.Length != playbackSources.Length)
                authoredVolumes = Array.ConvertAll(playbackSources, source => source.volume);
            // One gain component per source, reused if already present; the array stays
            // index-aligned with playbackSources and authoredVolumes.
            playbackGains = Array.ConvertAll(playbackSources, source =>
            {
                var gain = source.GetComponent<VoicePlaybackGain>();
                if (!gain) gain = source.gameObject.AddComponent<VoicePlaybackGain>();
                return gain;
            });
            if (!activityFilter) activityFilter = GetComponent<VoiceActivityInputFilter>();
            initialized = true;
            // May return early; Update keeps retrying until start succeeds.
            TryStart(owner);
        }
        protected override void OnOwnerChanged(PlayerID? oldOwner, PlayerID? newOwner, bool asServer) => TryStart(newOwner);
        void TryStart(PlayerID? player)
        {
            // The started flag makes this run once per spawn; OnDespawned clears it and
            // initialized, so nothing starts again until the next OnSpawned.
            if (!initialized || started || !player.HasValue || !isSpawned
                || (participant && !participant.IdentityReady)) return;
            started = true;
            // The field shadows the base member, so base.localPlayer is needed to reach the
            // network's local player ID.
            localPlayer = player == base.localPlayer;
            // Remote copies, the local transport and a failed MTU query all keep 1000. Otherwise
            // the server MTU minus 128 is used, floored at 256: 1200 gives 1072, and 300 gives
            // 172, raised to 256.
            int mtu = 1000;
            if (localPlayer && networkManager.currentTransport is not global::PurrNet.Transports.LocalTransport)
            {
                try
                {
                    mtu = Mathf.Max(
                        256,
                        networkManager.GetMTU(PlayerID.Server,
                            global::PurrNet.Transports.Channel.Unreliable, false) - 128);
                }
                catch (Exception) { /* Use the safe production default. */ }
            }
            MetaVc.StartClient(this, localPlayer, mtu);
            if (localPlayer)
            {
                _local = this;
                voiceService?.RegisterLocal(this);
            }
        }
        protected override void OnDespawned()
        {
            if (_local == this)
            {
                _local = null;
                voiceService?.UnregisterLocal(this);
            }
            // StopClient is only called if StartClient ran.
            if (started) MetaVc?.StopClient();
            activityFilter?.ResetActivity();
            localPlayer = false;
            remoteSpeaking = false;
            remoteSpeakingUntil = 0f;
            started = false;
            initialized = false;
        }
        void Update()
        {
            if (!started) TryStart(owner);
            // Drops an expired flag so it does not linger until the next frame arrives.
            if (!localPlayer && remoteSpeaking && Time.unscaledTime > remoteSpeakingUntil)
                remoteSpeaking = false;
            // The local player's own sources are left untouched; only remote voices are mixed
            // here.
            if (localPlayer || playbackSources == null) return;
            // Global mode plays voices flat at any distance; otherwise they are fully 3D.
            float spatial = NetworkSpectator.Local
                && NetworkSpectator.Local.VoiceMode == SpectatorVoiceMode.Global ? 0f : 1f;
            for (int index = 0; index < playbackSources.Length; index++)
            {
                var source = playbackSources[index];
                if (!source) continue;
                source.spatialBlend = spatial;
                var settings = PlayerSettingsService.Instance;
                // Worked example: authored 0.8 × 2 × volume 1 × master 1 × voice 1 = 1.6, so
                // source.volume is 1 and the gain is 1.6. A request of 0.5 gives volume 0.5 and
                // gain 1, which VoicePlaybackGain skips.
                float requested = authoredVolumes[index] * DefaultPlaybackGain
                    * PlaybackVolume * settings.Current.master * settings.Current.voice;
                source.volume = Mathf.Min(requested, 1f);
                playbackGains[index].Gain = Mathf.Max(requested, 1f);
                // Deafen from VoiceService mutes every remote source; a per-player mute only mutes
                // this one.
                source.mute = PlaybackMuted || voiceService && voiceService.IsDeafened;
            }
        }
        internal void ConfigureActivity(float gain, float sensitivityDb)
            => activityFilter?.Configure(gain, sensitivityDb);
        public void RelayFrame(int index, double timestamp, ReadOnlySpan<byte> data)
        {
            // Frames are never relayed over the local transport.
            if (networkManager.currentTransport is global::PurrNet.Transports.LocalTransport) return;
            // The sender's frame time, clamped to 0 to 0.25 s, is sent along as the starting
            // latency estimate.
            float frameLatency = Mathf.Clamp(Time.deltaTime, 0f, 0.25f);
            byte[] frame = data.ToArray();
            // A frame only counts as speech if it carries data.
            bool speaking = data.Length > 0 && IsSpeaking;
            // A host calls the observers RPC directly; a client routes through the server RPC.
            if (isServer) ReceiveFrameObserversRpc(index, timestamp, frameLatency, frame, speaking);
            else RelayFrameServerRpc(index, timestamp, frameLatency, frame, speaking);
        }
        [ServerRpc(Channel.Unreliable, requireOwnership: true)]
        void RelayFrameServerRpc(int index, double timestamp,
            float senderFrameLatency, byte[] data, bool speaking)
        {
            // Non-finite latency from a client drops the whole frame.
            if (!float.IsFinite(senderFrameLatency)) return;
            // Adds the server's own clamped frame time, so the total stays within 0.5 s; for
            // example, 0.016 plus 0.02 gives 0.036.
            float latency = Mathf.Clamp(senderFrameLatency, 0f, 0.25f)
                + Mathf.Clamp(Time.deltaTime, 0f, 0.25f);
            ReceiveFrameObserversRpc(index, timestamp, latency, data, speaking && data.Length > 0);
        }
        /// <summary>
        /// excludeOwner keeps speakers from receiving their own voice, and the server still
        /// receives it.
        /// </summary>
        [ObserversRpc(Channel.Unreliable, excludeServer: false, excludeOwner: true)]
        void ReceiveFrameObserversRpc(int index, double timestamp, float latency, byte[] data, bool speaking)
        {
            if (!started || !MetaVc) return;
            // On the server one clamped local frame time is taken back off, and the result is
            // floored at zero below.
            if (isServer) latency -= Mathf.Clamp(Time.deltaTime, 0f, 0.25f);
            MetaVc?.ReceiveFrame(index, timestamp, Mathf.Max(0f, latency), data);
            remoteSpeaking = speaking;
            // A silent frame clears the deadline at once rather than waiting for the timeout.
            remoteSpeakingUntil = speaking ? Time.unscaledTime + remoteActivityTimeout : 0f;
        }
        public static bool IsRemoteSpeechActive(bool speaking, float activeUntil, float now)
            => speaking && now <= activeUntil;
        /// <summary>
        /// The curve's x axis is distance over maxDistance, so full volume holds to 15/40 = 0.375,
        /// which is 15 m. A tangent of -1.6, equal to 1/(1 - 0.375), makes the drop to zero at 40 m
        /// a straight line. Doppler is disabled.
        /// </summary>
        public static void ConfigurePlaybackRange(AudioSource source)
        {
            if (!source) return;
            source.minDistance = 15f;
            source.maxDistance = 40f;
            source.rolloffMode = AudioRolloffMode.Custom;
            source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, new AnimationCurve(
                new Keyframe(0f, 1f),
                new Keyframe(15f / 40f, 1f, 0f, -1.6f),
                new Keyframe(1f, 0f, -1.6f, 0f)));
            source.dopplerLevel = 0f;
        }
    }
}
