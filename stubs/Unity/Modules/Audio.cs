// Stand-in for the Unity engine (Audio module): sources, clips, listener and microphone keep their state; nothing is heard (the microphone is the WAV file that PROJECTS_MICROPHONE names, else none).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }
    public enum AudioSourceCurveType { CustomRolloff = 0, SpatialBlend = 1, ReverbZoneMix = 2, Spread = 3 }

    public sealed class AudioClip : Object
    {
        [SerializeField] float[] data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            var clip = new AudioClip { samples = lengthSamples, channels = channels, frequency = frequency };
            clip.name = name;
            clip.data = new float[Math.Max(0, lengthSamples * channels)];
            return clip;
        }

        // offsetSamples counts sample frames; data wraps around the clip end like Unity's.
        public bool SetData(float[] source, int offsetSamples)
        {
            if (source == null || data.Length == 0) return false;
            int start = offsetSamples * channels;
            for (int i = 0; i < source.Length; i++) data[(start + i) % data.Length] = source[i];
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public float pitch = 1f;
        public bool loop;
        public bool mute;
        public bool playOnAwake = true;
        public float spatialBlend;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        public float dopplerLevel = 1f;
        public AudioRolloffMode rolloffMode;
        readonly Dictionary<AudioSourceCurveType, AnimationCurve> curves = new();

        // Playback is a clock: started at a real time, from an offset, at the pitch.
        bool playing, paused;
        float startedAt, offset;

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => curves[type] = curve;

        float Elapsed => paused ? offset : offset + (Time.unscaledTime - startedAt) * Mathf.Abs(pitch);

        public float time
        {
            get
            {
                if (!playing || !clip || clip.length <= 0f) return 0f;
                var t = Elapsed;
                return loop ? t % clip.length : Mathf.Min(t, clip.length);
            }
            set { offset = value; startedAt = Time.unscaledTime; }
        }

        void OnEnable() { if (playOnAwake && clip) Play(); }
        void OnDisable() => Stop();

        public void Play() { playing = true; paused = false; offset = 0f; startedAt = Time.unscaledTime; }
        public void Stop() { playing = false; paused = false; offset = 0f; }
    }

    public class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
    }

    // The one capture device is the WAV file that the setting PROJECTS_MICROPHONE names (the voice chat's mic input reads it);
    // without it there is none.
    public static class Microphone
    {
        public static string[] devices => Environment.GetEnvironmentVariable("PROJECTS_MICROPHONE") is { } file && System.IO.File.Exists(file)
            ? new[] { System.IO.Path.GetFileName(file) }
            : new string[0];
    }
}
