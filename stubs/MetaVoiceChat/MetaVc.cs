// Stand-in for MetaVoiceChat: the MetaVc component that captures 20 ms frames (the mic input's file, else silence), runs them through the
// VcInputFilter components beside it and hands them to the network provider; received frames are accepted and not played.
//
// The provider contract, MetaVoiceChat.NetProviders.INetProvider, is the project's own file (src/), and this assembly
// cannot see src/ without a reference cycle. So StartClient takes the provider as an object and binds its two
// INetProvider members (IsLocalPlayerDeafened, RelayFrame(int, double, ReadOnlySpan<byte>)) by name into delegates.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using MetaVoiceChat.Input;
using MetaVoiceChat.Input.Mic;
using MetaVoiceChat.Utils;
using UnityEngine;

namespace MetaVoiceChat.Utils
{
    // A value box the code reads and writes through Value.
    public sealed class ReactiveProperty<T>
    {
        T value;

        public ReactiveProperty(T value = default) => this.value = value;

        public event Action<T> OnValueChanged;

        public T Value
        {
            get => value;
            set
            {
                if (Equals(this.value, value)) return;
                this.value = value;
                OnValueChanged?.Invoke(value);
            }
        }
    }
}

namespace MetaVoiceChat
{
    [DisallowMultipleComponent]
    public sealed class MetaVc : MonoBehaviour
    {
        public const int SamplesPerSecond = 16000;
        public const float FrameSeconds = 0.02f;
        const int SamplesPerFrame = (int)(SamplesPerSecond * FrameSeconds);

        delegate void RelayFrameHandler(int index, double timestamp, ReadOnlySpan<byte> data);

        public readonly ReactiveProperty<bool> isDeafened = new();
        public readonly ReactiveProperty<bool> isInputMuted = new();

        RelayFrameHandler relay;
        Func<bool> localPlayerDeafened;
        bool running, isLocalPlayer;
        int maxDataBytes, nextIndex;
        float pending;
        double startTime;

        public void StartClient(object provider, bool isLocalPlayer, int maxDataBytesPerPacket)
        {
            if (provider == null) throw new ArgumentNullException(nameof(provider));
            relay = (RelayFrameHandler)Bind(provider, "RelayFrame", typeof(RelayFrameHandler));
            var deafenedGetter = Bind(provider, "get_IsLocalPlayerDeafened", typeof(Func<bool>));
            localPlayerDeafened = deafenedGetter as Func<bool>;
            this.isLocalPlayer = isLocalPlayer;
            maxDataBytes = Mathf.Max(0, maxDataBytesPerPacket);
            nextIndex = 0;
            pending = 0f;
            startTime = Time.realtimeSinceStartupAsDouble;
            running = true;
        }

        public void StopClient()
        {
            running = false;
            relay = null;
            localPlayerDeafened = null;
        }

        // Accepted and dropped: there is no playback.
        public void ReceiveFrame(int index, double timestamp, float additionalLatency, byte[] data)
        {
        }

        void Update()
        {
            if (!running || !isLocalPlayer || relay == null) return;
            pending += Time.unscaledDeltaTime;
            // At most a few frames per update, so a long hitch does not flood the provider.
            int frames = Mathf.Min((int)(pending / FrameSeconds), 5);
            pending = Mathf.Min(pending - frames * FrameSeconds, FrameSeconds * 5);
            for (int i = 0; i < frames && running; i++) SendFrame();
        }

        void SendFrame()
        {
            int index = nextIndex++;
            double timestamp = startTime + index * FrameSeconds;
            var mic = GetComponent<VcMicAudioInput>();
            float[] samples = mic ? mic.Capture(SamplesPerFrame, SamplesPerSecond) : new float[SamplesPerFrame];
            foreach (var filter in GetComponents<VcInputFilter>())
                if (filter && filter.enabled && samples != null) filter.Run(index, ref samples);
            // A muted input or a filter that dropped the samples sends an empty frame.
            if (isInputMuted.Value || samples == null)
            {
                relay(index, timestamp, ReadOnlySpan<byte>.Empty);
                return;
            }
            int count = Mathf.Min(samples.Length, maxDataBytes / 2);
            var data = new byte[count * 2];
            for (int i = 0; i < count; i++)
            {
                short pcm = (short)(Mathf.Clamp(samples[i], -1f, 1f) * short.MaxValue);
                data[2 * i] = (byte)pcm;
                data[2 * i + 1] = (byte)(pcm >> 8);
            }
            relay(index, timestamp, data);
        }

        // The member as the provider implements it (explicitly or not) for the interface it comes from.
        static Delegate Bind(object provider, string name, Type delegateType)
        {
            var type = provider.GetType();
            var method = type.GetInterfaces()
                .Where(i => i.FullName == "MetaVoiceChat.NetProviders.INetProvider")
                .Select(i => i.GetMethod(name))
                .FirstOrDefault(m => m != null)
                ?? type.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method == null) throw new ArgumentException(type.Name + " has no " + name + " (INetProvider).");
            return Delegate.CreateDelegate(delegateType, provider, method);
        }
    }
}

namespace MetaVoiceChat.Input
{
    // A step between capture and sending: it may change the samples in place or replace them (null drops the frame's audio).
    public abstract class VcInputFilter : MonoBehaviour
    {
        protected abstract void Filter(int index, ref float[] samples);

        internal void Run(int index, ref float[] samples) => Filter(index, ref samples);
    }
}

namespace MetaVoiceChat.Input.Mic
{
    // Microphone input: the chosen device is kept; the stand-in microphone is the 16-bit mono PCM WAV file that the setting
    // PROJECTS_MICROPHONE names, played in a loop at its own rate (without it, silence).
    public sealed class VcMicAudioInput : MonoBehaviour
    {
        short[] wav;
        int wavRate;
        double position;

        public string SelectedDevice { get; private set; }

        public void SetSelectedDevice(string device) => SelectedDevice = device;

        // One frame of samples at the given rate, read on from where the last frame ended.
        internal float[] Capture(int count, int rate)
        {
            var samples = new float[count];
            wav ??= Load(Environment.GetEnvironmentVariable("PROJECTS_MICROPHONE"), out wavRate);
            for (int i = 0; i < count && wav.Length > 0; i++)
            {
                samples[i] = wav[(int)position] / 32768f;
                position = (position + (double)wavRate / rate) % wav.Length;
            }
            return samples;
        }

        // The file's chunks after its 12-byte RIFF header: "fmt " holds the rate, "data" the samples.
        static short[] Load(string file, out int rate)
        {
            rate = 0;
            if (!File.Exists(file)) return Array.Empty<short>();
            var bytes = File.ReadAllBytes(file);
            for (int at = 12; at + 8 <= bytes.Length;)
            {
                string id = Encoding.ASCII.GetString(bytes, at, 4);
                int size = Math.Min(BitConverter.ToInt32(bytes, at + 4), bytes.Length - at - 8);
                if (id == "fmt ") rate = BitConverter.ToInt32(bytes, at + 12);
                if (id == "data")
                {
                    var samples = new short[size / 2];
                    Buffer.BlockCopy(bytes, at + 8, samples, 0, samples.Length * 2);
                    return samples;
                }
                at += 8 + size + (size & 1);
            }
            return Array.Empty<short>();
        }
    }
}
