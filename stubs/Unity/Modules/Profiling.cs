// Stand-in for Unity.Profiling and UnityEngine.Profiling: markers that measure nothing, recorders of the frame's counts.
using System;

namespace Unity.Profiling
{
    public readonly struct ProfilerCategory
    {
        readonly string name;
        public ProfilerCategory(string name) { this.name = name; }
        public static ProfilerCategory Render => new("Render");
        public static ProfilerCategory Scripts => new("Scripts");
        public static ProfilerCategory Physics => new("Physics");
        public static ProfilerCategory Memory => new("Memory");
        public static ProfilerCategory Internal => new("Internal");
        public override string ToString() => name;
    }

    [Flags]
    public enum ProfilerRecorderOptions
    {
        None = 0, StartImmediately = 1, KeepAliveDuringDomainReload = 2, CollectOnlyOnCurrentThread = 4,
        WrapAroundWhenCapacityReached = 8, SumAllSamplesInFrame = 16, GpuRecorder = 64,
        Default = WrapAroundWhenCapacityReached | SumAllSamplesInFrame
    }

    public readonly struct ProfilerMarker
    {
        readonly string name;
        public ProfilerMarker(string name) { this.name = name; }
        public AutoScope Auto() => default;

        public readonly struct AutoScope : IDisposable
        {
            public void Dispose() { }
        }
    }

    // A recorder reads the frame's count of its statistic (FrameStats), valid until disposed; what is not counted reads 0.
    public struct ProfilerRecorder : IDisposable
    {
        bool valid;
        string statName;
        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default)
        {
            UnityEngine.FrameStats.Listen();
            return new ProfilerRecorder { valid = true, statName = statName };
        }
        public bool Valid => valid;
        public long LastValue => valid ? UnityEngine.FrameStats.Read(statName) : 0;
        public void Dispose() { valid = false; }
    }
}

namespace UnityEngine.Profiling
{
    public enum ProfilerArea { CPU = 0, GPU, Rendering, Memory, Audio, Video, Physics, Physics2D, NetworkMessages, NetworkOperations, UI, UIDetails, GlobalIllumination, VirtualTexturing }

    public static class Profiler
    {
        public static bool enabled { get; set; }
        public static string logFile { get; set; } = "";
        public static bool enableBinaryLog { get; set; }
        public static void SetAreaEnabled(ProfilerArea area, bool enabled) { }
        /// <summary>
        /// This counts only the managed heap, whereas Unity reports memory taken by its own native
        /// allocators.
        /// </summary>
        public static long GetTotalAllocatedMemoryLong() => GC.GetTotalMemory(false);
    }

    public sealed class Recorder
    {
        public static Recorder Get(string samplerName) => new Recorder();
        public bool enabled { get; set; }
        /// <summary>
        /// Always 0 here, even when enabled, while Unity reports the GPU time measured for the
        /// sampler.
        /// </summary>
        public long gpuElapsedNanoseconds => 0;
        public int gpuSampleBlockCount => 0;
    }
}
