/*
 * Holds one shared profiler marker per inn NPC subsystem, each named with an "Inn." prefix so
 * their samples group together in the Unity Profiler.
 */
using Unity.Profiling;

namespace Actors
{
    // Profiler markers for the inn's NPC systems.
    internal static class InnProfiling
    {
        /// <summary>
        /// As static readonly fields, each marker is created once and shared by every caller.
        /// </summary>
        internal static readonly ProfilerMarker GuestDecision = new("Inn.GuestDecision");
        internal static readonly ProfilerMarker Navigation = new("Inn.Navigation");
        internal static readonly ProfilerMarker HitboxHistory = new("Inn.HitboxHistory");
        internal static readonly ProfilerMarker RagdollPose = new("Inn.RagdollPose");
        internal static readonly ProfilerMarker Animation = new("Inn.Animation");
        internal static readonly ProfilerMarker Hud = new("Inn.Hud");
        internal static readonly ProfilerMarker LimbTint = new("Inn.LimbTint");
        internal static readonly ProfilerMarker Interaction = new("Inn.Interaction");
    }
}
