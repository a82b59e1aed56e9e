// Stand-in for UnityEngine.Rendering.Universal (URP): pipeline asset, renderer data and features, camera data, decals and post-processing components, values kept.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering.Universal
{
    public enum SoftShadowQuality { UsePipelineSettings = 0, Low = 1, Medium = 2, High = 3 }
    public enum AntialiasingMode { None = 0, FastApproximateAntialiasing = 1, SubpixelMorphologicalAntiAliasing = 2, TemporalAntiAliasing = 3 }

    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        // Private fields under these names are read and written by reflection in the game's settings code.
        [SerializeField] ScriptableRendererData[] m_RendererDataList = new ScriptableRendererData[0];
        [SerializeField] SoftShadowQuality m_SoftShadowQuality = SoftShadowQuality.Medium;
        [SerializeField] int m_AdditionalLightsShadowmapResolution = 2048;
        [SerializeField] int m_MainLightShadowmapResolution = 2048;
        [SerializeField] bool m_MainLightShadowsSupported = true;
        [SerializeField] bool m_AdditionalLightShadowsSupported = true;
        [SerializeField] bool m_SoftShadowsSupported = true;
        [SerializeField] bool m_AnyShadowsSupported = true;
        [SerializeField] float m_RenderScale = 1f;
        [SerializeField] int m_MSAA = 1;
        [SerializeField] float m_ShadowDistance = 50f;
        [SerializeField] GPUResidentDrawerMode m_GPUResidentDrawerMode;
        [SerializeField] bool m_GPUResidentDrawerEnableOcclusionCullingInCameras;

        public float renderScale { get => m_RenderScale; set => m_RenderScale = Mathf.Clamp(value, 0.1f, 2f); }
        /// <summary>
        /// Stores any value as given, unlike URP, which turns the value into a supported sample
        /// count (1, 2, 4 or 8).
        /// </summary>
        public int msaaSampleCount { get => m_MSAA; set => m_MSAA = value; }
        public float shadowDistance { get => m_ShadowDistance; set => m_ShadowDistance = Mathf.Max(0f, value); }
        public int mainLightShadowmapResolution { get => m_MainLightShadowmapResolution; set => m_MainLightShadowmapResolution = value; }
        public int additionalLightsShadowmapResolution { get => m_AdditionalLightsShadowmapResolution; set => m_AdditionalLightsShadowmapResolution = value; }
        public GPUResidentDrawerMode gpuResidentDrawerMode { get => m_GPUResidentDrawerMode; set => m_GPUResidentDrawerMode = value; }
        public bool gpuResidentDrawerEnableOcclusionCullingInCameras { get => m_GPUResidentDrawerEnableOcclusionCullingInCameras; set => m_GPUResidentDrawerEnableOcclusionCullingInCameras = value; }
        public bool supportsMainLightShadows => m_MainLightShadowsSupported;
        public bool supportsSoftShadows => m_SoftShadowsSupported;
    }

    public abstract class ScriptableRendererData : ScriptableObject
    {
        [SerializeField] List<ScriptableRendererFeature> m_RendererFeatures = new();
        public List<ScriptableRendererFeature> rendererFeatures => m_RendererFeatures;
    }

    public class UniversalRendererData : ScriptableRendererData { }

    public abstract class ScriptableRendererFeature : ScriptableObject
    {
        [SerializeField] bool m_Active = true;
        public void SetActive(bool active) => m_Active = active;
    }

    [Serializable]
    internal class ScreenSpaceAmbientOcclusionSettings
    {
        [SerializeField] internal bool Downsample;
    }

    public class ScreenSpaceAmbientOcclusion : ScriptableRendererFeature
    {
        [SerializeField] ScreenSpaceAmbientOcclusionSettings m_Settings = new();
    }

    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public AntialiasingMode antialiasing;
        public bool renderPostProcessing;
        public bool requiresColorTexture;
        public bool requiresDepthTexture;
    }

    public class DecalProjector : MonoBehaviour
    {
        public Vector3 size = Vector3.one;
        public Vector3 pivot = new Vector3(0f, 0f, 0.5f);
        public float fadeFactor = 1f;
    }

    /// <summary>
    /// These carry no volume parameters here, unlike URP's, which expose intensity and other
    /// settings.
    /// </summary>
    public sealed class Bloom : VolumeComponent { }
    public sealed class FilmGrain : VolumeComponent { }
    public sealed class MotionBlur : VolumeComponent { }
}
