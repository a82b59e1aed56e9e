/*
 * Holds startup back until the inn's probe lighting is streamed in and passes the adapter's
 * readiness check for the startup camera, or fails startup. WaitUntilReadyAsync hooks the render
 * pipeline's end-of-camera callback, which counts back-to-back renders that pass and resets the
 * count on any render that fails. Meanwhile a per-frame loop validates each newly current baking
 * set, reapplies the day/night clock, pumps pending probe operations and logs progress once a
 * second. The wait ends after two passing renders in a row, on cancellation, or with a timeout
 * after ten seconds. The static Last* properties keep the figures of the most recent wait for
 * later diagnostics.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;

namespace DwarfInn
{
    /// <summary>
    /// Startup may reveal the stage only after the camera has twice in a row
    /// finished a render for which the probe readiness check passes. Failure
    /// is startup failure, not a dimmer image.
    /// </summary>
    public static class InnLightingReadiness
    {
        public static void ValidateScenarios(ProbeVolumeBakingSet set)
        {
            // Both scenarios must be baked, and a null set fails the same way as missing data.
            if (!set || !set.HasBakedData("Day") || !set.HasBakedData("Night"))
                throw new InvalidOperationException("Dwarf Inn Day/Night probe data is missing.");
        }

        public static async UniTask WaitUntilReadyAsync(Camera camera, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // A destroyed camera, or one outside the DwarfInn scene, returns at once without
            // waiting, so other scenes skip this gate.
            if (!camera || camera.gameObject.scene.name != "DwarfInn") return;
            // The day/night driver is required, because its clock is applied once for each baking
            // set below.
            var driver = UnityEngine.Object.FindFirstObjectByType<DayNightLight>();
            if (!driver)
                throw new InvalidOperationException("Dwarf Inn lighting controller is missing.");

            var adapter = new InnProbeReadinessAdapter();
            var probes = ProbeReferenceVolume.instance;
            // Remembered so the finally block can put max-cell streaming back the way it found it.
            bool previousMaxStreaming = probes.loadMaxCellsPerFrame;
            float started = Time.realtimeSinceStartup;
            float deadline = started + 10f;
            int completeRenders = 0;
            int required = 0;
            ProbeVolumeBakingSet validatedSet = null;

            // Runs after every camera render, but only the startup camera counts. A passing render
            // extends the streak and a failing one resets it, so pass, fail, pass, pass reaches
            // two only on the fourth render. It also writes the latest required cell count into
            // required.
            void OnEndCamera(ScriptableRenderContext context, Camera rendered)
            {
                if (rendered != camera) return;
                if (adapter.IsReady(probes, camera, DayNightLight.NightWeight, out required))
                    completeRenders++;
                else
                    completeRenders = 0;
            }

            // Starting at the start time makes the first pass of the loop log a diagnostic at
            // once.
            float nextDiagnostic = started;
            LastDiagnostic = "Waiting for camera render";
            RenderPipelineManager.endCameraRendering += OnEndCamera;
            probes.EnableMaxCellStreaming(true);
            LastCompletedRenders = 0;
            try
            {
                while (completeRenders < 2)
                {
                    token.ThrowIfCancellationRequested();
                    // A destroyed camera or driver ends the wait as a cancellation rather than as
                    // a timeout.
                    if (!camera || !driver)
                        throw new OperationCanceledException("Lighting view was destroyed.");
                    if (probes.isInitialized && probes.currentBakingSet)
                    {
                        var set = probes.currentBakingSet;
                        // Validation and the clock run once for each distinct baking set, so a set
                        // that changes during the wait is validated too.
                        if (validatedSet != set)
                        {
                            using var _ = Creator.StartupTiming.Measure("probe-scenario-initialize");
                            ValidateScenarios(set);
                            driver.ApplyCurrentClock();
                            validatedSet = set;
                        }

                        probes.PerformPendingOperations();
                    }

                    if (Time.realtimeSinceStartup >= nextDiagnostic)
                    {
                        LastDiagnostic =
                            $"{adapter.LastDiagnostic}; cells={required}, load={adapter.PendingLoad}, upload={adapter.PendingUpload}, streaming={adapter.PendingStreaming}, blend={adapter.PendingBlend}, renders={completeRenders}";
                        Debug.Log("STARTUP_APV " + LastDiagnostic);
                        nextDiagnostic = Time.realtimeSinceStartup + 1f;
                    }
                    if (Time.realtimeSinceStartup >= deadline)
                        throw new TimeoutException("Dwarf Inn lighting did not become ready within 10 seconds. " + LastDiagnostic);
                    // Yields to the next Update so renders happen between checks; the token also
                    // cancels the yield.
                    await UniTask.Yield(PlayerLoopTiming.Update, token);
                }
            }
            finally
            {
                // Runs on success, timeout, cancellation and validation failure alike, so the
                // callback is unhooked and streaming is restored in every case, and the Last*
                // values describe how the wait ended.
                RenderPipelineManager.endCameraRendering -= OnEndCamera;
                probes.EnableMaxCellStreaming(previousMaxStreaming);
                LastDurationSeconds = Time.realtimeSinceStartup - started;
                LastRequiredCells = required;
                LastCompletedRenders = completeRenders;
                LastDiagnostic =
                    $"{adapter.LastDiagnostic}; cells={required}, load={adapter.PendingLoad}, upload={adapter.PendingUpload}, streaming={adapter.PendingStreaming}, blend={adapter.PendingBlend}, renders={completeRenders}";
            }
        }

        public static float LastDurationSeconds { get; private set; }
        public static int LastRequiredCells { get; private set; }
        public static int LastCompletedRenders { get; private set; }
        public static string LastDiagnostic { get; private set; }
    }
}
