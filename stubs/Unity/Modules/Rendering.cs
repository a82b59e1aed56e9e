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

        internal static void Reset() { beginCameraRendering = null; endCameraRendering = null; }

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

    // A baked probe-volume set: its scenarios, and those the bake produced data for (as the asset holds them).
    public class ProbeVolumeBakingSet : ScriptableObject
    {
        public List<string> lightingScenarios = new();
        [SerializeField] List<string> m_BakedScenarios = new();
        public bool HasBakedData(string scenario) => m_BakedScenarios.Contains(scenario);
    }

    // A scene's reference to its baked probe data: while it is enabled, its set is the probe volume's current one.
    public class ProbeVolumePerSceneData : MonoBehaviour
    {
        public ProbeVolumeBakingSet bakingSet;

        void OnEnable() => ProbeReferenceVolume.instance.currentBakingSet = bakingSet;

        void OnDisable()
        {
            var probes = ProbeReferenceVolume.instance;
            if (probes.currentBakingSet == bakingSet) probes.currentBakingSet = null;
        }
    }

    // The adaptive probe volume: ready once a render pipeline is in use; the current set comes from the loaded scene.
    // The active scenario is kept; nothing is lit, so a blend has nothing to do.
    public sealed class ProbeReferenceVolume
    {
        public static ProbeReferenceVolume instance { get; } = new ProbeReferenceVolume();
        public bool isInitialized => GraphicsSettings.currentRenderPipeline;
        public ProbeVolumeBakingSet currentBakingSet { get; internal set; }
        public string lightingScenario { get; set; }
        public bool loadMaxCellsPerFrame { get; set; }
        public void EnableMaxCellStreaming(bool value) => loadMaxCellsPerFrame = value;
        public void PerformPendingOperations() { }
        public void BlendLightingScenario(string otherScenario, float blendingFactor) { }
    }
}
