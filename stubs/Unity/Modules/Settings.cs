// Stand-in for the Unity engine (UnityEngine core module): quality settings, system info and frame timing, recorded values only.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum AnisotropicFiltering { Disable = 0, Enable = 1, ForceEnable = 2 }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; }
        public static float lodBias { get; set; }
        public static AnisotropicFiltering anisotropicFiltering { get; set; }
        public static int globalTextureMipmapLimit { get; set; }
        public static RenderPipelineAsset renderPipeline { get; set; }

        static QualitySettings() => Reset();

        // The defaults a player starts with.
        internal static void Reset()
        {
            vSyncCount = 1; lodBias = 1f; anisotropicFiltering = AnisotropicFiltering.Enable;
            globalTextureMipmapLimit = 0; renderPipeline = null;
        }
    }

    public static class SystemInfo
    {
        public static string graphicsDeviceName => "Null Graphics Device";
        /// <summary>
        /// Fixed to the null device here, unlike Unity, which reports the graphics device in use.
        /// </summary>
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
        public static string operatingSystem => Environment.OSVersion.ToString();
        public static string processorType => Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? "CPU";
    }

    public struct FrameTiming
    {
        public ulong frameStartTimestamp;
        public double cpuMainThreadFrameTime;
        public double cpuMainThreadPresentWaitTime;
        public double gpuFrameTime;
    }

    // No GPU: the feature reports off and no timings are ever captured.
    public static class FrameTimingManager
    {
        public static bool IsFeatureEnabled() => false;
        public static void CaptureFrameTimings() { }
        public static uint GetLatestTimings(uint numFrames, FrameTiming[] timings) => 0;
    }

    public static class DynamicGI
    {
        /// <summary>
        /// Empty here; Unity updates the environment lighting.
        /// </summary>
        public static void UpdateEnvironment() { }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, Direct3D11 = 2, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21, Metal = 16 }
}
