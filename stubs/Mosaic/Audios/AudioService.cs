// Replacement for Mosaic Audios: the audio service with its master, channels, emitters and handles. It keeps every
// request and its handle's state (active until the clip's length has passed, or until stopped for loops) and sets up
// a pooled AudioSource per emitter (clip, loop, pitch, volume, 3D settings, playing clock), but produces no sound.
using System.Collections.Generic;
using Mosaic.Audios.Runtime.Core.Channels;
using Mosaic.Audios.Runtime.Core.Channels.Abstractions;
using Mosaic.Audios.Runtime.Core.Emission;
using Mosaic.Audios.Runtime.Core.Handles;
using Mosaic.Audios.Runtime.Core.Handles.Abstractions;
using Mosaic.Audios.Runtime.Core.Requests.Abstractions;
using UnityEngine;

namespace Mosaic.Audios.Runtime
{
    public static class AudioSystem
    {
        static AudioService service;

        // Started on first use; a new service (a new identity) replaces one whose object was destroyed.
        public static AudioService Service
        {
            get
            {
                if (service == null || !service.Agent) service = new AudioService();
                return service;
            }
        }
    }

    public sealed class AudioService
    {
        public const string DefaultChannelKey = "SFX";

        internal readonly GameObject Agent;
        readonly List<AudioHandle> active = new();

        public AudioMaster Master { get; }

        internal AudioService()
        {
            Agent = new GameObject("Mosaic Audio");
            Object.DontDestroyOnLoad(Agent);
            Agent.AddComponent<AudioServiceRunner>().Service = this;
            Master = new AudioMaster(this);
            AddChannel(new AudioChannel(new AudioChannelData { Key = DefaultChannelKey }));
        }

        public void AddChannel(AudioChannel channel)
        {
            if (channel == null || Master.ChannelHandler.TryGetChannel(channel.Key, out _)) return;
            channel.Attach(this);
            Master.ChannelHandler.Add(channel);
        }

        // A channel key nobody added gets a channel of its own, so every request yields a handle.
        public IAudioHandle Play(AudioRequest request)
        {
            if (request == null) return null;
            request.SourceData ??= new AudioSourceData();
            string key = string.IsNullOrEmpty(request.ChannelKey) ? DefaultChannelKey : request.ChannelKey;
            if (!Master.ChannelHandler.TryGetChannel(key, out var found))
            {
                var created = new AudioChannel(new AudioChannelData { Key = key });
                AddChannel(created);
                found = created;
            }
            var channel = (AudioChannel)found;
            var handle = new AudioHandle(request, channel.Rent(), channel);
            channel.Track(handle);
            active.Add(handle);
            handle.Start();
            return handle;
        }

        internal void UpdateVolumes()
        {
            foreach (var handle in active) handle.UpdateVolume();
        }

        internal void Release(AudioHandle handle) => active.Remove(handle);

        internal void Tick(float unscaledDeltaTime)
        {
            foreach (var handle in active.ToArray()) handle.Advance(unscaledDeltaTime);
        }
    }

    public sealed class AudioMaster
    {
        readonly AudioService service;
        float volume = 1f;

        internal AudioMaster(AudioService service) => this.service = service;

        public AudioChannelHandler ChannelHandler { get; } = new();

        public float Volume
        {
            get => volume;
            set
            {
                volume = Mathf.Clamp01(value);
                service.UpdateVolumes();
            }
        }
    }

    // Drives handle lifetimes on the frame loop, in real (unscaled) time like audio playback.
    internal sealed class AudioServiceRunner : MonoBehaviour
    {
        internal AudioService Service;

        void Update() => Service?.Tick(Time.unscaledDeltaTime);
    }
}

namespace Mosaic.Audios.Runtime.Core.Channels.Abstractions
{
    public interface IAudioChannel
    {
        string Key { get; }
        Object Agent { get; }
        float Volume { get; set; }
        IAudioHandle[] GetActiveHandles();
    }

    public sealed class AudioChannelData
    {
        public string Key { get; set; }
        public AudioEmitterPoolingData PoolingData { get; set; } = new();
    }

    public sealed class AudioEmitterPoolingData
    {
        public int DefaultCapacity { get; set; } = 4;
        public int MaxPoolSize { get; set; } = 16;
    }
}

namespace Mosaic.Audios.Runtime.Core.Channels
{
    public sealed class AudioChannelHandler
    {
        readonly Dictionary<string, IAudioChannel> channels = new();

        public bool TryGetChannel(string key, out IAudioChannel channel)
        {
            channel = null;
            return key != null && channels.TryGetValue(key, out channel);
        }

        internal void Add(IAudioChannel channel) => channels[channel.Key] = channel;
    }

    public sealed class AudioChannel : IAudioChannel
    {
        readonly AudioChannelData data;
        readonly List<AudioHandle> handles = new();
        readonly Stack<AudioEmitter> pool = new();
        AudioService service;
        GameObject agent;
        float volume = 1f;

        public AudioChannel(AudioChannelData data) => this.data = data ?? new AudioChannelData();

        public string Key => data.Key;
        public Object Agent => agent;

        public float Volume
        {
            get => volume;
            set
            {
                volume = Mathf.Clamp01(value);
                foreach (var handle in handles) handle.UpdateVolume();
            }
        }

        internal float MasterVolume => service != null ? service.Master.Volume : 1f;

        public IAudioHandle[] GetActiveHandles() => handles.ToArray();

        internal void Attach(AudioService owner)
        {
            service = owner;
            agent = new GameObject("Channel " + Key);
            agent.transform.SetParent(owner.Agent.transform, false);
        }

        internal AudioEmitter Rent()
        {
            while (pool.Count > 0)
            {
                var pooled = pool.Pop();
                if (pooled.Agent) return pooled;
            }
            var emitterObject = new GameObject("Emitter " + Key);
            if (agent) emitterObject.transform.SetParent(agent.transform, false);
            var source = emitterObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            return new AudioEmitter(emitterObject, source, this);
        }

        internal void Track(AudioHandle handle) => handles.Add(handle);

        internal void Return(AudioHandle handle)
        {
            handles.Remove(handle);
            service?.Release(handle);
            var emitter = handle.Emitter;
            if (emitter != null && emitter.Agent && pool.Count < Mathf.Max(1, data.PoolingData?.MaxPoolSize ?? 16)) pool.Push(emitter);
            else if (emitter != null && emitter.Agent) Object.Destroy(emitter.Agent);
        }
    }
}

namespace Mosaic.Audios.Runtime.Core.Emission
{
    // A pooled AudioSource on its own object; a handle owns it while active.
    public sealed class AudioEmitter
    {
        internal AudioEmitter(GameObject agent, AudioSource source, IAudioChannel channel)
        {
            Agent = agent;
            AudioSource = source;
            Channel = channel;
        }

        public GameObject Agent { get; }
        public AudioSource AudioSource { get; }
        public IAudioChannel Channel { get; }
    }
}

namespace Mosaic.Audios.Runtime.Core.Handles.Abstractions
{
    public interface IAudioHandle
    {
        AudioRequest Request { get; }
        AudioEmitter Emitter { get; }
        bool IsActive { get; }
        bool StopRequested { get; }
        void Stop();
        void UpdateVolume();
    }
}

namespace Mosaic.Audios.Runtime.Core.Handles
{
    public sealed class AudioHandle : IAudioHandle
    {
        readonly AudioChannel channel;
        float elapsed, duration;

        internal AudioHandle(AudioRequest request, AudioEmitter emitter, AudioChannel channel)
        {
            Request = request;
            Emitter = emitter;
            this.channel = channel;
        }

        public AudioRequest Request { get; }
        public AudioEmitter Emitter { get; private set; }
        public bool IsActive { get; private set; }
        public bool StopRequested { get; private set; }

        internal void Start()
        {
            var data = Request.SourceData;
            var source = Emitter.AudioSource;
            if (source)
            {
                source.transform.position = data.Position;
                source.spatialBlend = data.SpatialBlend;
                source.minDistance = data.MinDistance;
                source.maxDistance = data.MaxDistance;
                source.dopplerLevel = data.DopplerLevel;
                source.pitch = data.Pitch;
                source.clip = Request.Clip;
                source.loop = data.Loop;
                source.Play();
            }
            float pitch = Mathf.Abs(data.Pitch);
            duration = Request.Clip && pitch > 0f ? Request.Clip.length / pitch : 0f;
            IsActive = true;
            UpdateVolume();
        }

        public void UpdateVolume()
        {
            if (!IsActive || Emitter?.AudioSource == null || !Emitter.AudioSource) return;
            Emitter.AudioSource.volume = Mathf.Clamp01(Request.SourceData.BaseVolume) * channel.Volume * channel.MasterVolume;
        }

        public void Stop()
        {
            StopRequested = true;
            Finish();
        }

        // A one-shot ends once its clip has played; a loop runs until stopped or until its emitter object is gone.
        internal void Advance(float deltaTime)
        {
            if (!IsActive) return;
            if (!Emitter.Agent) { Finish(); return; }
            if (Request.SourceData.Loop) return;
            elapsed += deltaTime;
            if (elapsed >= duration) Finish();
        }

        void Finish()
        {
            if (!IsActive) return;
            IsActive = false;
            if (Emitter.AudioSource) Emitter.AudioSource.Stop();
            channel.Return(this);
        }
    }
}
