// Replacement for Mosaic Audios: audio requests, source settings, tags, the request builder and the audio asset.
using System.Collections.Generic;
using Mosaic.Audios.Runtime.Core.Requests.Abstractions;
using UnityEngine;

namespace Mosaic.Audios.Runtime.Core.Requests.Abstractions
{
    // What to play: a clip on a channel with source settings.
    public sealed class AudioRequest
    {
        public string Key { get; set; }
        public string ChannelKey { get; set; }
        public AudioClip Clip { get; set; }
        public Object MixerGroup { get; set; }
        public AudioSourceData SourceData { get; set; }
        public AudioTags Tags { get; set; }
    }

    // Source settings with Unity's AudioSource defaults.
    public sealed class AudioSourceData
    {
        public bool Loop { get; set; }
        public Vector3 Position { get; set; }
        public float SpatialBlend { get; set; }
        public float MinDistance { get; set; } = 1f;
        public float MaxDistance { get; set; } = 500f;
        public float DopplerLevel { get; set; } = 1f;
        public float Pitch { get; set; } = 1f;
        public float BaseVolume { get; set; } = 1f;

        public AudioSourceData()
        {
        }

        public AudioSourceData(AudioSourceData other)
        {
            if (other == null) return;
            Loop = other.Loop;
            Position = other.Position;
            SpatialBlend = other.SpatialBlend;
            MinDistance = other.MinDistance;
            MaxDistance = other.MaxDistance;
            DopplerLevel = other.DopplerLevel;
            Pitch = other.Pitch;
            BaseVolume = other.BaseVolume;
        }
    }

    public sealed class AudioTags
    {
        public List<string> Values { get; } = new();

        public AudioTags()
        {
        }

        public AudioTags(AudioTags other)
        {
            if (other != null) Values.AddRange(other.Values);
        }
    }
}

namespace Mosaic.Audios.Runtime.ScriptableObjects
{
    // Playback options of an asset (kept, not interpreted).
    [System.Serializable]
    public sealed class AudioPlaybackOptions
    {
    }

    [System.Serializable]
    public sealed class AudioBehaviorOptions
    {
    }

    // A sound definition loaded from Resources.
    public class AudioAsset : ScriptableObject
    {
        [SerializeField] string key;
        [SerializeField] string channelKey;
        [SerializeField] AudioClip clip;
        [SerializeField] Object mixerGroup;
        [SerializeField] AudioSourceData sourceData = new();
        [SerializeField] AudioTags tags = new();
        [SerializeField] AudioPlaybackOptions options;
        [SerializeField] AudioBehaviorOptions behaviorOptions;

        public string Key => key;
        public string ChannelKey => channelKey;
        public AudioClip Clip => clip;
        public Object MixerGroup => mixerGroup;
        public AudioSourceData SourceData => sourceData;
        public AudioTags Tags => tags;
        public AudioPlaybackOptions Options => options;
        public AudioBehaviorOptions BehaviorOptions => behaviorOptions;
    }
}

namespace Mosaic.Audios.Runtime.Core.Requests.Builders
{
    using Mosaic.Audios.Runtime.ScriptableObjects;

    public sealed class AudioRequestBuilder
    {
        AudioAsset asset;

        public AudioRequestBuilder FromAsset(AudioAsset asset)
        {
            this.asset = asset;
            return this;
        }

        // A fresh request: the asset's settings are copied, so changing the request leaves the asset alone.
        public AudioRequest Build() => asset == null
            ? new AudioRequest { SourceData = new AudioSourceData(), Tags = new AudioTags() }
            : new AudioRequest
            {
                Key = asset.Key,
                ChannelKey = asset.ChannelKey,
                Clip = asset.Clip,
                MixerGroup = asset.MixerGroup,
                SourceData = new AudioSourceData(asset.SourceData),
                Tags = new AudioTags(asset.Tags)
            };
    }
}
