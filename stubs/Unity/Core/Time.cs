// Stand-in for the Unity engine (UnityEngine core): Time, driven by the frame loop from a real clock.
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        static readonly Stopwatch s_Clock = Stopwatch.StartNew();
        internal static double s_Time, s_UnscaledTime, s_FixedTime, s_FixedUnscaledTime, s_LevelLoadTime;
        internal static float s_DeltaTime, s_UnscaledDeltaTime, s_SmoothDeltaTime;
        internal static int s_FrameCount;
        /// <summary>
        /// Unlike Unity, this flag has no public inFixedTimeStep property here; it only switches
        /// time, deltaTime and unscaled values to their fixed-step counterparts.
        /// </summary>
        internal static bool s_InFixedStep;
        internal static double s_LastFrameReal = -1;

        public static float time => (float)(s_InFixedStep ? s_FixedTime : s_Time);
        public static double timeAsDouble => s_InFixedStep ? s_FixedTime : s_Time;
        public static float deltaTime => s_InFixedStep ? fixedDeltaTime : s_DeltaTime;
        public static float unscaledTime => (float)(s_InFixedStep ? s_FixedUnscaledTime : s_UnscaledTime);
        public static float unscaledDeltaTime => s_InFixedStep ? fixedUnscaledDeltaTime : s_UnscaledDeltaTime;
        public static float fixedTime => (float)s_FixedTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedUnscaledDeltaTime => timeScale > 0f ? fixedDeltaTime / timeScale : fixedDeltaTime;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount => s_FrameCount;
        public static float timeSinceLevelLoad => (float)(s_Time - s_LevelLoadTime);
        public static float realtimeSinceStartup => (float)s_Clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => s_Clock.Elapsed.TotalSeconds;

        internal static void Reset()
        {
            s_Time = s_UnscaledTime = s_FixedTime = s_FixedUnscaledTime = s_LevelLoadTime = 0;
            s_DeltaTime = s_UnscaledDeltaTime = s_SmoothDeltaTime = 0f;
            s_FrameCount = 0;
            s_InFixedStep = false;
            s_LastFrameReal = realtimeSinceStartupAsDouble;
            fixedDeltaTime = 0.02f; maximumDeltaTime = 1f / 3f; timeScale = 1f;
        }

        // Frame start: measure the real time since the previous frame.
        internal static void BeginFrame()
        {
            double now = realtimeSinceStartupAsDouble;
            double real = s_LastFrameReal < 0 ? 0 : now - s_LastFrameReal;
            s_LastFrameReal = now;
            float dt = (float)System.Math.Min(real, maximumDeltaTime);
            if (s_FrameCount == 0 && dt <= 0f) dt = 0f;
            s_UnscaledDeltaTime = dt;
            s_DeltaTime = dt * timeScale;
            s_UnscaledTime += dt;
            s_Time += s_DeltaTime;
            s_SmoothDeltaTime = s_FrameCount == 0 ? s_DeltaTime : s_SmoothDeltaTime + (s_DeltaTime - s_SmoothDeltaTime) * 0.2f;
            s_FrameCount++;
        }

        // One fixed step if simulation time is due; returns false when caught up.
        internal static bool NextFixedStep()
        {
            if (fixedDeltaTime <= 0f || s_FixedTime + fixedDeltaTime > s_Time + 1e-9) return false;
            s_FixedTime += fixedDeltaTime;
            s_FixedUnscaledTime += fixedUnscaledDeltaTime;
            return true;
        }
    }
}
