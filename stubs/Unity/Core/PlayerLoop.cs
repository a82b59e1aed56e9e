// Stand-in for the Unity engine (UnityEngine.LowLevel / UnityEngine.PlayerLoop): the player loop that the frame runs.
using System;
using System.Collections.Generic;

namespace UnityEngine.LowLevel
{
    /// <summary>
    /// Imitates Unity's player loop: a tree of PlayerLoopSystem nodes whose default shape Build
    /// creates, with GetCurrentPlayerLoop and SetPlayerLoop passing deep copies of it. RunFrame
    /// walks the current tree once per frame. For each node it runs any engine work looked up by
    /// the node's type, then its updateDelegate, then its children, logging an exception and moving
    /// on. The FixedUpdate group repeats once per due fixed step, with a cap worked out from
    /// maximumDeltaTime over fixedDeltaTime.
    /// </summary>
    public struct PlayerLoopSystem
    {
        public delegate void UpdateFunction();
        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;
        public override string ToString() => type?.Name;
    }

    public class PlayerLoop
    {
        static PlayerLoopSystem? s_Current;

        public static PlayerLoopSystem GetDefaultPlayerLoop() => UnityEngine.PlayerLoopDefaults.Build();
        public static PlayerLoopSystem GetCurrentPlayerLoop() => Copy(s_Current ??= GetDefaultPlayerLoop());
        public static void SetPlayerLoop(PlayerLoopSystem loop) => s_Current = Copy(loop);

        internal static PlayerLoopSystem Current => s_Current ??= GetDefaultPlayerLoop();

        static PlayerLoopSystem Copy(PlayerLoopSystem s)
        {
            if (s.subSystemList is not null)
            {
                var list = new PlayerLoopSystem[s.subSystemList.Length];
                for (int i = 0; i < list.Length; i++) list[i] = Copy(s.subSystemList[i]);
                s.subSystemList = list;
            }
            return s;
        }
    }
}

namespace UnityEngine.PlayerLoop
{
    public struct TimeUpdate { public struct WaitForLastPresentationAndUpdateTime { } }
    public struct Initialization
    {
        public struct ProfilerStartFrame { }
        public struct UpdateCameraMotionVectors { }
        public struct DirectorSampleTime { }
        public struct AsyncUploadTimeSlicedUpdate { }
        public struct SynchronizeInputs { }
        public struct SynchronizeState { }
        public struct XREarlyUpdate { }
    }
    public struct EarlyUpdate
    {
        public struct PollPlayerConnection { }
        public struct GpuTimestamp { }
        public struct UpdateMainGameViewRect { }
        public struct UpdateInputManager { }
        public struct ProcessRemoteInput { }
        public struct ScriptRunDelayedStartupFrame { }
        public struct UpdatePreloading { }
        public struct UpdateAsyncReadbackManager { }
        public struct UpdateStreamingManager { }
        public struct ExecuteMainThreadJobs { }
        public struct ProcessMouseInWindow { }
        public struct ClearIntermediateRenderers { }
        public struct ClearLines { }
        public struct PresentBeforeUpdate { }
        public struct ResetFrameStatsAfterPresent { }
        public struct UpdateTextureStreamingManager { }
        public struct PhysicsResetInterpolatedTransformPosition { }
    }
    public struct FixedUpdate
    {
        public struct ClearLines { }
        public struct NewInputFixedUpdate { }
        public struct DirectorFixedSampleTime { }
        public struct AudioFixedUpdate { }
        public struct ScriptRunBehaviourFixedUpdate { }
        public struct DirectorFixedUpdate { }
        public struct LegacyFixedAnimationUpdate { }
        public struct XRFixedUpdate { }
        public struct PhysicsFixedUpdate { }
        public struct Physics2DFixedUpdate { }
        public struct PhysicsClothFixedUpdate { }
        public struct DirectorFixedUpdatePostPhysics { }
        public struct ScriptRunDelayedFixedFrameRate { }
    }
    public struct PreUpdate
    {
        public struct PhysicsUpdate { }
        public struct Physics2DUpdate { }
        public struct CheckTexFieldInput { }
        public struct IMGUISendQueuedEvents { }
        public struct NewInputUpdate { }
        public struct SendMouseEvents { }
        public struct AIUpdate { }
        public struct WindUpdate { }
        public struct UpdateVideo { }
    }
    public struct Update
    {
        public struct ScriptRunBehaviourUpdate { }
        public struct ScriptRunDelayedDynamicFrameRate { }
        public struct ScriptRunDelayedTasks { }
        public struct DirectorUpdate { }
    }
    public struct PreLateUpdate
    {
        public struct AIUpdatePostScript { }
        public struct DirectorUpdateAnimationBegin { }
        public struct LegacyAnimationUpdate { }
        public struct DirectorUpdateAnimationEnd { }
        public struct DirectorDeferredEvaluate { }
        public struct ConstraintManagerUpdate { }
        public struct ParticleSystemBeginUpdateAll { }
        public struct ScriptRunBehaviourLateUpdate { }
    }
    public struct PostLateUpdate
    {
        public struct PlayerSendFrameStarted { }
        public struct DirectorLateUpdate { }
        public struct ScriptRunDelayedDynamicFrameRate { }
        public struct PhysicsSkinnedClothBeginUpdate { }
        public struct UpdateRectTransform { }
        public struct PlayerUpdateCanvases { }
        public struct UpdateAudio { }
        public struct ParticleSystemEndUpdateAll { }
        public struct UpdateAllRenderers { }
        public struct PlayerEmitCanvasGeometry { }
        public struct FinishFrameRendering { }
        public struct BatchModeUpdate { }
        public struct PlayerSendFrameComplete { }
        public struct UpdateCaptureScreenshot { }
        public struct PresentAfterDraw { }
        public struct ClearImmediateRenderers { }
        public struct PlayerSendFramePostPresent { }
        public struct UpdateResolution { }
        public struct InputEndFrame { }
        public struct TriggerEndOfFrameCallbacks { }
        public struct ObjectDispatcherPostLateUpdate { }
        public struct ProfilerEndFrame { }
    }
}

namespace UnityEngine
{
    using UnityEngine.LowLevel;
    using PL = UnityEngine.PlayerLoop;

    // The default loop and the engine's own work at its native subsystems.
    internal static class PlayerLoopDefaults
    {
        /// <summary>
        /// Only these subsystem types do engine work in this stub. Every other type in the default
        /// loop is an empty step, unlike Unity, where each native subsystem runs its own engine
        /// code.
        /// </summary>
        static readonly Dictionary<Type, Action> s_Native = new Dictionary<Type, Action>
        {
            [typeof(PL.EarlyUpdate.UpdateInputManager)] = EngineHost.RaiseFrameStarted,
            [typeof(PL.EarlyUpdate.UpdatePreloading)] = SceneManagement.SceneRegistry.ProcessQueue,
            [typeof(PL.FixedUpdate.ScriptRunBehaviourFixedUpdate)] = () => Engine.RunMessage(t => t.FixedUpdate),
            [typeof(PL.FixedUpdate.PhysicsFixedUpdate)] = EngineHost.RaisePhysicsStep,
            [typeof(PL.FixedUpdate.ScriptRunDelayedFixedFrameRate)] = Coroutines.RunFixed,
            [typeof(PL.Update.ScriptRunBehaviourUpdate)] = () => Engine.RunMessage(t => t.Update),
            [typeof(PL.Update.ScriptRunDelayedDynamicFrameRate)] = Coroutines.RunDelayed,
            [typeof(PL.Update.ScriptRunDelayedTasks)] = UnitySynchronizationContext.ExecuteTasks,
            [typeof(PL.PreLateUpdate.ScriptRunBehaviourLateUpdate)] = () => Engine.RunMessage(t => t.LateUpdate),
            [typeof(PL.PostLateUpdate.UpdateAllRenderers)] = Rendering.RenderPipelineManager.RenderFrame,
            [typeof(PL.PostLateUpdate.FinishFrameRendering)] = Coroutines.RunEndOfFrame,
            [typeof(PL.PostLateUpdate.TriggerEndOfFrameCallbacks)] = Engine.ProcessDestroyQueue,
        };

        internal static bool TryNative(Type t, out Action a) { a = null; return t is not null && s_Native.TryGetValue(t, out a); }

        static PlayerLoopSystem Group(Type t, params Type[] subs)
        {
            var list = new PlayerLoopSystem[subs.Length];
            for (int i = 0; i < subs.Length; i++) list[i] = new PlayerLoopSystem { type = subs[i] };
            return new PlayerLoopSystem { type = t, subSystemList = list };
        }

        internal static PlayerLoopSystem Build() => new PlayerLoopSystem
        {
            subSystemList = new[]
            {
                Group(typeof(PL.TimeUpdate), typeof(PL.TimeUpdate.WaitForLastPresentationAndUpdateTime)),
                Group(typeof(PL.Initialization), typeof(PL.Initialization.ProfilerStartFrame), typeof(PL.Initialization.UpdateCameraMotionVectors),
                    typeof(PL.Initialization.DirectorSampleTime), typeof(PL.Initialization.AsyncUploadTimeSlicedUpdate), typeof(PL.Initialization.SynchronizeInputs),
                    typeof(PL.Initialization.SynchronizeState), typeof(PL.Initialization.XREarlyUpdate)),
                Group(typeof(PL.EarlyUpdate), typeof(PL.EarlyUpdate.PollPlayerConnection), typeof(PL.EarlyUpdate.GpuTimestamp), typeof(PL.EarlyUpdate.UpdateMainGameViewRect),
                    typeof(PL.EarlyUpdate.UpdateInputManager), typeof(PL.EarlyUpdate.ProcessRemoteInput), typeof(PL.EarlyUpdate.ScriptRunDelayedStartupFrame),
                    typeof(PL.EarlyUpdate.UpdatePreloading), typeof(PL.EarlyUpdate.UpdateAsyncReadbackManager), typeof(PL.EarlyUpdate.UpdateStreamingManager),
                    typeof(PL.EarlyUpdate.ExecuteMainThreadJobs), typeof(PL.EarlyUpdate.ProcessMouseInWindow), typeof(PL.EarlyUpdate.ClearIntermediateRenderers),
                    typeof(PL.EarlyUpdate.ClearLines), typeof(PL.EarlyUpdate.PresentBeforeUpdate), typeof(PL.EarlyUpdate.ResetFrameStatsAfterPresent),
                    typeof(PL.EarlyUpdate.UpdateTextureStreamingManager), typeof(PL.EarlyUpdate.PhysicsResetInterpolatedTransformPosition)),
                Group(typeof(PL.FixedUpdate), typeof(PL.FixedUpdate.ClearLines), typeof(PL.FixedUpdate.NewInputFixedUpdate), typeof(PL.FixedUpdate.DirectorFixedSampleTime),
                    typeof(PL.FixedUpdate.AudioFixedUpdate), typeof(PL.FixedUpdate.ScriptRunBehaviourFixedUpdate), typeof(PL.FixedUpdate.DirectorFixedUpdate),
                    typeof(PL.FixedUpdate.LegacyFixedAnimationUpdate), typeof(PL.FixedUpdate.XRFixedUpdate), typeof(PL.FixedUpdate.PhysicsFixedUpdate),
                    typeof(PL.FixedUpdate.Physics2DFixedUpdate), typeof(PL.FixedUpdate.PhysicsClothFixedUpdate), typeof(PL.FixedUpdate.DirectorFixedUpdatePostPhysics),
                    typeof(PL.FixedUpdate.ScriptRunDelayedFixedFrameRate)),
                Group(typeof(PL.PreUpdate), typeof(PL.PreUpdate.PhysicsUpdate), typeof(PL.PreUpdate.Physics2DUpdate), typeof(PL.PreUpdate.CheckTexFieldInput),
                    typeof(PL.PreUpdate.IMGUISendQueuedEvents), typeof(PL.PreUpdate.NewInputUpdate), typeof(PL.PreUpdate.SendMouseEvents), typeof(PL.PreUpdate.AIUpdate),
                    typeof(PL.PreUpdate.WindUpdate), typeof(PL.PreUpdate.UpdateVideo)),
                Group(typeof(PL.Update), typeof(PL.Update.ScriptRunBehaviourUpdate), typeof(PL.Update.ScriptRunDelayedDynamicFrameRate),
                    typeof(PL.Update.ScriptRunDelayedTasks), typeof(PL.Update.DirectorUpdate)),
                Group(typeof(PL.PreLateUpdate), typeof(PL.PreLateUpdate.AIUpdatePostScript), typeof(PL.PreLateUpdate.DirectorUpdateAnimationBegin),
                    typeof(PL.PreLateUpdate.LegacyAnimationUpdate), typeof(PL.PreLateUpdate.DirectorUpdateAnimationEnd), typeof(PL.PreLateUpdate.DirectorDeferredEvaluate),
                    typeof(PL.PreLateUpdate.ConstraintManagerUpdate), typeof(PL.PreLateUpdate.ParticleSystemBeginUpdateAll), typeof(PL.PreLateUpdate.ScriptRunBehaviourLateUpdate)),
                Group(typeof(PL.PostLateUpdate), typeof(PL.PostLateUpdate.PlayerSendFrameStarted), typeof(PL.PostLateUpdate.DirectorLateUpdate),
                    typeof(PL.PostLateUpdate.ScriptRunDelayedDynamicFrameRate), typeof(PL.PostLateUpdate.PhysicsSkinnedClothBeginUpdate), typeof(PL.PostLateUpdate.UpdateRectTransform),
                    typeof(PL.PostLateUpdate.PlayerUpdateCanvases), typeof(PL.PostLateUpdate.UpdateAudio), typeof(PL.PostLateUpdate.ParticleSystemEndUpdateAll),
                    typeof(PL.PostLateUpdate.UpdateAllRenderers), typeof(PL.PostLateUpdate.PlayerEmitCanvasGeometry), typeof(PL.PostLateUpdate.FinishFrameRendering),
                    typeof(PL.PostLateUpdate.BatchModeUpdate), typeof(PL.PostLateUpdate.PlayerSendFrameComplete), typeof(PL.PostLateUpdate.UpdateCaptureScreenshot),
                    typeof(PL.PostLateUpdate.PresentAfterDraw), typeof(PL.PostLateUpdate.ClearImmediateRenderers), typeof(PL.PostLateUpdate.PlayerSendFramePostPresent),
                    typeof(PL.PostLateUpdate.UpdateResolution), typeof(PL.PostLateUpdate.InputEndFrame), typeof(PL.PostLateUpdate.TriggerEndOfFrameCallbacks),
                    typeof(PL.PostLateUpdate.ObjectDispatcherPostLateUpdate), typeof(PL.PostLateUpdate.ProfilerEndFrame)),
            }
        };

        // Runs one pass over the loop; the FixedUpdate group runs once per due fixed step.
        internal static void RunFrame(PlayerLoopSystem root)
        {
            if (root.subSystemList is null) return;
            foreach (var sys in root.subSystemList)
            {
                if (sys.type == typeof(PL.FixedUpdate))
                {
                    int steps = 0, maxSteps = Math.Max(1, (int)Math.Ceiling(Time.maximumDeltaTime / Math.Max(1e-4f, Time.fixedDeltaTime)));
                    while (steps++ < maxSteps && Time.NextFixedStep())
                    {
                        Time.s_InFixedStep = true;
                        try { RunSystem(sys); }
                        finally { Time.s_InFixedStep = false; }
                    }
                }
                else RunSystem(sys);
            }
        }

        static void RunSystem(PlayerLoopSystem sys)
        {
            if (TryNative(sys.type, out var native)) Safe(native);
            if (sys.updateDelegate is not null) Safe(() => sys.updateDelegate());
            if (sys.subSystemList is not null)
                foreach (var s in sys.subSystemList) RunSystem(s);
        }

        static void Safe(Action a)
        {
            try { a(); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }
}
