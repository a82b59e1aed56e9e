using System.Collections.Generic;
using Mosaic.Audios.Runtime;
using Mosaic.Audios.Runtime.Core.Channels.Abstractions;
using Mosaic.Audios.Runtime.Core.Handles.Abstractions;
using Mosaic.Audios.Runtime.Core.Requests.Abstractions;
using Mosaic.Audios.Runtime.Core.Requests.Builders;
using Mosaic.Audios.Runtime.ScriptableObjects;
using UnityEngine;

namespace DwarfInn
{
    /// <summary>
    /// Every DwarfInn sound event is requested through the Mosaic Audio System
    /// by its asset key. Clips, volumes and mixer routing all live on the
    /// shared AudioAssets, so retuning a sound is editing one asset, not a
    /// script constant.
    ///
    /// Assets are referenced by Resources.Load on purpose: every sound asset
    /// carries a Resources folder, and this keeps the gameplay assembly free of
    /// any dependency edge into the audio asset assemblies.
    /// </summary>
    public static class InnSounds
    {
        /// <summary>Mixer routing for every game sound on the default
        /// channel.</summary>
        public const string Channel = "SFX";
        public const string MusicChannel = "Music";
        public const string LibraryRoot = "Mosaic/Audios/Library/Sounds/";

        /// <summary>
        /// These caches live for the whole session and are never cleared. Misses are stored as
        /// null, so a missing sound is looked up only once.
        /// </summary>
        private static readonly Dictionary<string, AudioClip> Clips =
            new Dictionary<string, AudioClip>();
        private static readonly Dictionary<string, AudioAsset> Assets =
            new Dictionary<string, AudioAsset>();
        private static readonly Dictionary<string, int> LastVariants =
            new Dictionary<string, int>();

        public static AudioAsset Asset(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            if (!Assets.TryGetValue(id, out AudioAsset asset))
            {
                // Looks in the library root first, then in its "useless/" subfolder.
                asset = Resources.Load<AudioAsset>(LibraryRoot + id);
                if (!asset)
                    asset = Resources.Load<AudioAsset>(LibraryRoot + "useless/" + id);
                Assets[id] = asset;
            }
            return asset;
        }

        public static AudioClip Clip(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            if (!Clips.TryGetValue(id, out AudioClip clip))
            {
                AudioAsset asset = Asset(id);
                // With no asset, falls back to a bare clip under Resources/Sounds.
                clip = asset ? asset.Clip : Resources.Load<AudioClip>("Sounds/" + id);
                Clips[id] = clip; // caches failures too
            }
            return clip;
        }

        /// <summary>Picks one of a contiguous takes with no immediate repeat;
        /// numbers from 0 by default.</summary>
        public static string Variant(string prefix, int count) =>
            Variant(prefix, count, 0);

        /// <summary>Picks one of a contiguous numbered set starting at
        /// firstNumber.</summary>
        public static string Variant(string prefix, int count, int firstNumber)
        {
            // The last pick is stored per prefix, so each sound family avoids repeating its own
            // previous take.
            int last = LastVariants.TryGetValue(prefix, out int previous) ? previous : -1;
            int next = NextVariant(last, count, Random.value);
            LastVariants[prefix] = next;
            return prefix + (firstNumber + next);
        }

        public static int NextVariant(int last, int count, float random01)
        {
            // With zero or one take, the answer is always 0.
            if (count <= 1) return 0;
            float value = Mathf.Clamp01(random01);
            // A last value of -1 or out of range means there is no history, so the pick is uniform
            // over all takes. The Min stops a random value of exactly 1 from going past the end.
            if (last < 0 || last >= count)
                return Mathf.Min(count - 1, Mathf.FloorToInt(value * count));

            // Picks from count-1 slots and skips over the last take. Example: count 4 and last 1
            // give slot 0, 1 or 2, which become take 0, 2 or 3.
            int nonRepeating = Mathf.Min(count - 2, Mathf.FloorToInt(value * (count - 1)));
            return nonRepeating >= last ? nonRepeating + 1 : nonRepeating;
        }

        /// <summary>
        /// Plays a clip as a one-shot at a spatial position, multiplying the
        /// asset's own base volume. Null when no Mosaic service is up, the
        /// clip cannot be played or the position is out of hearing range.
        /// </summary>
        public static IAudioHandle PlayAt(string id, Vector3 position,
                                          float volumeMultiplier = 1f,
                                          float pitchJitter = 0.06f,
                                          float pitchMultiplier = 1f)
        {
            AudioAsset asset = Asset(id);
            AudioClip clip = Clip(id);
            // An asset without a clip is not played. A volume of zero or less gives null instead
            // of a silent source.
            if (!clip || AudioSystem.Service == null || volumeMultiplier <= 0f) return null;

            AudioRequest request = asset ? RequestFrom(asset) : new AudioRequest
            {
                ChannelKey = Channel
            };
            request.Key = id;
            request.Clip = clip;
            // An asset that names no channel is sent to SFX.
            if (string.IsNullOrEmpty(request.ChannelKey)) request.ChannelKey = Channel;

            // Changes the request's own SourceData. RequestFrom builds a fresh request on each
            // call, so the asset itself is not changed.
            AudioSourceData data = request.SourceData ??= new AudioSourceData();
            Camera viewCamera = Player.NetworkPlayer.LocalViewCamera;
            // Only spatial sounds are culled. A sound farther from the local camera than
            // MaxDistance is not played. With no camera, nothing is culled.
            if (data.SpatialBlend > 0f && viewCamera
                && (viewCamera.transform.position - position).sqrMagnitude
                   > data.MaxDistance * data.MaxDistance)
            {
                return null;
            }
            data.Position = position;
            data.BaseVolume = Mathf.Clamp01(data.BaseVolume * volumeMultiplier);
            // The floor of 0.01 keeps the pitch positive even with large jitter or a small
            // multiplier.
            data.Pitch = Mathf.Max(0.01f, data.Pitch * pitchMultiplier
                                          * (1f + UnityEngine.Random.Range(-pitchJitter, pitchJitter)));
            return AudioSystem.Service.Play(request);
        }

        private static AudioRequest RequestFrom(AudioAsset asset)
        {
            // The builder is used only when both option blocks are set. Otherwise the fields are
            // copied by hand into new data and tag objects.
            if (asset.Options != null && asset.BehaviorOptions != null)
                return new AudioRequestBuilder().FromAsset(asset).Build();

            return new AudioRequest
            {
                Key = asset.Key,
                ChannelKey = asset.ChannelKey,
                Clip = asset.Clip,
                MixerGroup = asset.MixerGroup,
                SourceData = new AudioSourceData(asset.SourceData),
                Tags = new AudioTags(asset.Tags)
            };
        }

        /// <summary>
        /// Rescales a looping handle's volume using the asset's base volume
        /// as the baseline.
        /// </summary>
        public static void SetVolume(IAudioHandle handle, string id, float runtimeVolume)
        {
            if (!IsLiveHandle(handle)) return;

            AudioAsset asset = Asset(id);
            // runtimeVolume multiplies the asset's base volume rather than replacing it. Example:
            // a base of 0.5 and a runtime volume of 0.6 give 0.3.
            float baseline = asset ? asset.SourceData.BaseVolume : 1f;
            handle.Request.SourceData.BaseVolume = Mathf.Clamp01(baseline * runtimeVolume);
            handle.UpdateVolume();
        }

        /// <summary>
        /// A handle Mosaic has let go of is inactive, detached or unpooled.
        /// Treating it as alive makes every later volume or stop call a stale
        /// pooled-source error.
        /// </summary>
        public static bool IsLiveHandle(IAudioHandle handle)
        {
            if (handle == null || !handle.IsActive || handle.Emitter == null
                || !handle.Emitter.Agent)
            {
                return false;
            }
            IAudioChannel channel = handle.Emitter.Channel;
            // The handle must still be among its channel's active handles. A handle the pool has
            // given to another sound fails this check.
            return channel != null && channel.Agent
                   && System.Array.IndexOf(channel.GetActiveHandles(), handle) >= 0;
        }

        public static void StopLoop(ref IAudioHandle handle)
        {
            if (IsLiveHandle(handle) && !handle.StopRequested) handle.Stop();
            // The caller's reference is always cleared, even when the handle was already dead.
            handle = null;
        }
    }
}
