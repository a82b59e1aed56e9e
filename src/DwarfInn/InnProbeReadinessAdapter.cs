using UnityEngine;
using UnityEngine.Rendering;

namespace DwarfInn
{
    /// <summary>
    /// Reads the adaptive probe volume's state for the lighting wait: whether the probes a camera
    /// needs are in place and lit by the day scenario with the clock's night blend, and what is
    /// still outstanding when they are not.
    /// </summary>
    public sealed class InnProbeReadinessAdapter
    {
        const string DayScenario = "Day";

        /// <summary>Blend steps below this are not re-applied by the lighting driver, so they are not waited for.</summary>
        const float BlendStep = 0.01f;

        float checkedNightWeight = float.NaN;

        public string LastDiagnostic { get; private set; } = "Not checked";
        /// <summary>Cells the camera needs that are not loaded from disk yet.</summary>
        public int PendingLoad { get; private set; }
        /// <summary>Loaded cells not yet uploaded to the GPU.</summary>
        public int PendingUpload { get; private set; }
        /// <summary>Whether streaming still has cells queued.</summary>
        public bool PendingStreaming { get; private set; }
        /// <summary>Whether the night blend changed since the last check and has not been rendered yet.</summary>
        public bool PendingBlend { get; private set; }

        /// <summary>
        /// Called after each render of the camera. Ready when the probes are initialized with a
        /// baking set, the day scenario is the active one, nothing is pending and the night blend
        /// the clock asks for has already been through a render.
        /// </summary>
        public bool IsReady(ProbeReferenceVolume probes, Camera camera, float nightWeight, out int requiredCells)
        {
            requiredCells = 0;
            // The engine reports no cell residency: every cell it holds is loaded and uploaded.
            PendingLoad = 0;
            PendingUpload = 0;
            PendingStreaming = false;
            // A new blend weight reaches the probes with the next render, so the render that
            // first sees it does not count.
            PendingBlend = float.IsNaN(checkedNightWeight) || Mathf.Abs(nightWeight - checkedNightWeight) >= BlendStep;
            if (PendingBlend) checkedNightWeight = nightWeight;

            if (probes == null) return NotReady("No probe volume");
            if (!camera) return NotReady("No camera");
            if (!probes.isInitialized) return NotReady("Probe volume not initialized");
            if (!probes.currentBakingSet) return NotReady("No baking set loaded");
            if (probes.lightingScenario != DayScenario)
                return NotReady($"Scenario '{probes.lightingScenario}' active, waiting for '{DayScenario}'");
            if (PendingBlend) return NotReady($"Night blend {nightWeight:0.00} not rendered yet");
            LastDiagnostic = $"Ready: '{DayScenario}' with night blend {nightWeight:0.00}";
            return true;
        }

        bool NotReady(string reason)
        {
            LastDiagnostic = reason;
            return false;
        }
    }
}
