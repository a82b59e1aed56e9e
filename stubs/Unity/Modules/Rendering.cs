// Stand-in for UnityEngine.Rendering (core render pipeline): pipeline settings, camera render events, volumes and probe volumes, values kept.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }
    public enum GPUResidentDrawerMode { Disabled = 0, InstancedDrawing = 1 }

    public abstract class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        public static RenderPipelineAsset defaultRenderPipeline { get; set; }
        // The quality level's pipeline wins over the default one.
        public static RenderPipelineAsset currentRenderPipeline => QualitySettings.renderPipeline ? QualitySettings.renderPipeline : defaultRenderPipeline;
    }

    public struct ScriptableRenderContext { }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;

        // One "render" of a camera: only the begin/end events are raised.
        internal static void RenderCamera(Camera camera)
        {
            beginCameraRendering?.Invoke(default, camera);
            endCameraRendering?.Invoke(default, camera);
        }

        // To be called by the player loop once per frame, after LateUpdate: every enabled camera renders, lowest depth first.
        internal static void RenderFrame()
        {
            foreach (var camera in Camera.allCameras)
                if (camera) RenderCamera(camera);
        }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new();

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            foreach (var c in components)
                if (c is T t) { component = t; return true; }
            component = null;
            return false;
        }

    }

    public class Volume : MonoBehaviour
    {
        public bool isGlobal = true;
        public float weight = 1f;
        public VolumeProfile sharedProfile;
        VolumeProfile instance;

        public bool HasInstantiatedProfile() => instance;

        // Reading profile gives this volume its own copy of the shared profile.
        public VolumeProfile profile
        {
            get
            {
                if (!instance && sharedProfile) instance = Instantiate(sharedProfile);
                return instance;
            }
            set => instance = value;
        }
    }

    public class ProbeVolumeBakingSet : ScriptableObject
    {
        public List<string> lightingScenarios = new();
        readonly HashSet<string> baked = new();
        public bool HasBakedData(string scenario) => baked.Contains(scenario);
    }

    // No adaptive probe volumes are loaded: never initialized and no baking set.
    public sealed class ProbeReferenceVolume
    {
        public static ProbeReferenceVolume instance { get; } = new ProbeReferenceVolume();
        public bool isInitialized => false;
        public ProbeVolumeBakingSet currentBakingSet { get; set; }
        public string lightingScenario { get; set; }
        public bool loadMaxCellsPerFrame { get; set; }
        public void EnableMaxCellStreaming(bool value) => loadMaxCellsPerFrame = value;
        public void PerformPendingOperations() { }
        public void BlendLightingScenario(string otherScenario, float blendingFactor) { }
    }
}
