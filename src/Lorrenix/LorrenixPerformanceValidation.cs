#if DEVELOPMENT_BUILD || UNITY_EDITOR
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using PurrNet;
using PurrNet.Transports;
using Unity.Profiling;
using UnityEngine;

namespace Lorrenix
{
    /// <summary>
    /// Development-only instrumentation that samples frame, memory, network and scene
    /// statistics for a fixed window and logs a summary.
    /// </summary>
    internal static class LorrenixPerformanceValidation
    {
        static bool measuring;

        public static async UniTaskVoid Record()
        {
            if (measuring) { Debug.LogError("LORRENIX PROFILE already running"); return; }
            measuring = true;
            LorrenixSessionState session = LorrenixSessionState.Current;
            if (!session) { measuring = false; Debug.LogError("LORRENIX PROFILE missing session"); return; }
            List<float> frames = new List<float>(16000);
            List<double> gpuFrames = new List<double>(16000);
            List<double> mainCpuFrames = new List<double>(16000);
            FrameTiming[] timings = new FrameTiming[1];
            ulong latestFrameTimestamp = 0;
            bool nativeTimingEnabled = FrameTimingManager.IsFeatureEnabled();
            int invalidGpuSamples = 0, invalidMainCpuSamples = 0;
            double largestInvalidGpuMs = 0, largestInvalidMainCpuMs = 0;
            UDPTransport udp = UnityEngine.Object.FindFirstObjectByType<UDPTransport>();
            LiteNetLib.LiteNetManager network = udp
                ? typeof(UDPTransport).GetField(session.isServer ? "_server" : "_client", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.GetValue(udp) as LiteNetLib.LiteNetManager
                : null;
            bool statistics = network != null && network.EnableStatistics;
            if (network != null) network.EnableStatistics = true;
            long bytesSent = network?.Statistics.BytesSent ?? 0, bytesReceived = network?.Statistics.BytesReceived ?? 0;
            ProfilerRecorder gcBytes = ProfilerRecorder.StartNew(ProfilerCategory.Memory, "GC Allocated In Frame", 1, ProfilerRecorderOptions.Default);
            ProfilerRecorder gcMemory = ProfilerRecorder.StartNew(ProfilerCategory.Memory, "GC Used Memory", 1, ProfilerRecorderOptions.Default);
            ProfilerRecorder mainThread = ProfilerRecorder.StartNew(ProfilerCategory.Internal, "Main Thread", 1, ProfilerRecorderOptions.Default);
            try
            {
                await UniTask.NextFrame(PlayerLoopTiming.LastPostLateUpdate);
                long gcTotal = 0, gcPeak = 0, memoryStart = gcMemory.Valid ? gcMemory.LastValue : -1;
                double cpuTotal = 0; long cpuPeak = 0; int maximumParticles = 0, maximumActors = 0, maximumShips = 0, maximumItems = 0;
                float maximumFixedClockLagMs = 0f, nextSampleAt = 0f;
                double measurementStart = Time.realtimeSinceStartup;
                string weatherStart = LorrenixWeather.Current ? LorrenixWeather.Current.kind.value.ToString() : "Unavailable";
                LorrenixPhase phaseStart = session.phase.value;
                int transitionStart = session.transitionId.value;
                bool phaseChanged = false;
                while (session && Time.realtimeSinceStartup - measurementStart < 30f)
                {
                    frames.Add(Time.unscaledDeltaTime * 1000f);
                    if (nativeTimingEnabled)
                    {
                        FrameTimingManager.CaptureFrameTimings();
                        if (FrameTimingManager.GetLatestTimings(1, timings) > 0 && timings[0].frameStartTimestamp != latestFrameTimestamp)
                        {
                            latestFrameTimestamp = timings[0].frameStartTimestamp;
                            double gpuMs = timings[0].gpuFrameTime;
                            double mainCpuMs = timings[0].cpuMainThreadFrameTime - timings[0].cpuMainThreadPresentWaitTime;
                            if (double.IsFinite(gpuMs) && gpuMs > 0.0 && gpuMs <= 1000.0) gpuFrames.Add(gpuMs);
                            else if (gpuMs != 0.0) { ++invalidGpuSamples; if (double.IsFinite(gpuMs)) largestInvalidGpuMs = Math.Max(largestInvalidGpuMs, Math.Abs(gpuMs)); }
                            if (double.IsFinite(mainCpuMs) && mainCpuMs > 0.0 && mainCpuMs <= 1000.0) mainCpuFrames.Add(mainCpuMs);
                            else if (mainCpuMs != 0.0) { ++invalidMainCpuSamples; if (double.IsFinite(mainCpuMs)) largestInvalidMainCpuMs = Math.Max(largestInvalidMainCpuMs, Math.Abs(mainCpuMs)); }
                        }
                    }
                    phaseChanged |= session.phase.value != phaseStart || session.transitionId.value != transitionStart;
                    if (gcBytes.Valid) { long v = Math.Max(0, gcBytes.LastValue); gcTotal += v; gcPeak = Math.Max(gcPeak, v); }
                    if (mainThread.Valid) { cpuTotal += Math.Max(0, mainThread.LastValue); cpuPeak = Math.Max(cpuPeak, mainThread.LastValue); }
                    maximumFixedClockLagMs = Mathf.Max(maximumFixedClockLagMs, Mathf.Max(0f, Time.time - Time.fixedTime) * 1000f);
                    if (Time.realtimeSinceStartup >= nextSampleAt)
                    {
                        nextSampleAt = Time.realtimeSinceStartup + 1f;
                        maximumParticles = Math.Max(maximumParticles, UnityEngine.Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None).Sum(p => p.particleCount));
                        maximumActors = Math.Max(maximumActors, UnityEngine.Object.FindObjectsByType<LorrenixEnemyActor>(FindObjectsSortMode.None).Length);
                        maximumShips = Math.Max(maximumShips, LorrenixShip.Live.Count);
                        maximumItems = Math.Max(maximumItems, LorrenixItem.Live.Count);
                    }
                    await UniTask.Yield(PlayerLoopTiming.LastPostLateUpdate);
                }
                if (!session || frames.Count == 0) return;
                frames.Sort();
                float duration = (float)(Time.realtimeSinceStartup - measurementStart);
                string weatherEnd = LorrenixWeather.Current ? LorrenixWeather.Current.kind.value.ToString() : "Unavailable";
                unchecked {
                Debug.LogFormat(LogType.Log, LogOption.NoStacktrace, null,
                    "LORRENIX PERFORMANCE peer={0} authority={1} development=True resolution={2}x{3} cpu={4} gpu={5} duration={6:F2} frames={7} medianMs={8:F2} p95Ms={9:F2} maxMs={10:F2} gcValid={11} gcMeanBytes={12:F0} gcMaxBytes={13} gcMemoryStart={14} gcMemoryEnd={15} cpuValid={16} cpuMeanMs={17:F2} cpuMaxMs={18:F2} socketStats={19} sentBytesPerSecond={20:F0} receivedBytesPerSecond={21:F0} maxParticles={22} maxActors={23} maxShips={24} maxItems={25} maxFixedClockLagMs={26:F2} weather={27}->{28} phase={29}->{30} phaseChanged={31}",
                    Player.NetworkPlayer.Local ? Player.NetworkPlayer.Local.Username : "none",
                    session.isServer ? "server" : "client",
                    Screen.width, Screen.height, SystemInfo.processorType, SystemInfo.graphicsDeviceName,
                    duration, frames.Count, frames[frames.Count / 2], frames[Mathf.Min(frames.Count - 1, Mathf.FloorToInt(frames.Count * 0.95f))], frames[frames.Count - 1],
                    gcBytes.Valid, gcBytes.Valid ? (double)gcTotal / frames.Count : -1, gcPeak, memoryStart, gcMemory.Valid ? gcMemory.LastValue : -1,
                    mainThread.Valid, mainThread.Valid ? cpuTotal / frames.Count / 1000000.0 : -1, cpuPeak / 1000000.0,
                    network != null, network != null ? (network.Statistics.BytesSent - bytesSent) / duration : -1, network != null ? (network.Statistics.BytesReceived - bytesReceived) / duration : -1,
                    maximumParticles, maximumActors, maximumShips, maximumItems, maximumFixedClockLagMs, weatherStart, weatherEnd, phaseStart, session.phase.value, phaseChanged);
                }
                gpuFrames.Sort(); mainCpuFrames.Sort();
                Debug.LogFormat(LogType.Log, LogOption.NoStacktrace, null,
                    "LORRENIX NATIVE TIMING peer={0} enabled={1} gpuSamples={2} gpuMedianMs={3:F2} gpuP95Ms={4:F2} gpuMaxMs={5:F2} activeCpuSamples={6} activeCpuMedianMs={7:F2} activeCpuP95Ms={8:F2} invalidGpuSamples={9} largestRejectedGpuMs={10:F2} invalidCpuSamples={11} largestRejectedCpuMs={12:F2} timingLimitMs=1000",
                    Player.NetworkPlayer.Local ? Player.NetworkPlayer.Local.Username : "none", nativeTimingEnabled,
                    gpuFrames.Count, Percentile(gpuFrames, .5f), Percentile(gpuFrames, .95f), gpuFrames.Count == 0 ? -1 : gpuFrames[gpuFrames.Count - 1],
                    mainCpuFrames.Count, Percentile(mainCpuFrames, .5f), Percentile(mainCpuFrames, .95f), invalidGpuSamples, largestInvalidGpuMs, invalidMainCpuSamples, largestInvalidMainCpuMs);
            }
            finally
            {
                gcBytes.Dispose(); gcMemory.Dispose(); mainThread.Dispose();
                if (network != null) network.EnableStatistics = statistics;
                measuring = false;
            }
        }

        static double Percentile(List<double> sorted, float percentile) =>
            sorted.Count > 0 ? sorted[Math.Min(sorted.Count - 1, (int)(sorted.Count * percentile))] : -1;
    }
}
#endif
