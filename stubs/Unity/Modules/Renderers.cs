// Stand-in for the Unity engine (UnityEngine core module): renderers and mesh filters, values kept, nothing drawn.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MotionVectorGenerationMode { Camera = 0, Object = 1, ForceNoMotion = 2 }
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }
    public enum LineTextureMode { Stretch = 0, Tile = 1, DistributePerSegment = 2, RepeatPerSegment = 3 }

    public class Renderer : Component
    {
        public bool enabled = true;
        [SerializeField] Material[] materials_ = new Material[0];
        bool ownsMaterial;
        readonly MaterialPropertyBlock block = new();

        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        public LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
        public Transform probeAnchor;
        public GameObject lightProbeProxyVolumeOverride;
        public int lightmapIndex = -1;
        public Vector4 lightmapScaleOffset = new Vector4(1, 1, 0, 0);
        public int realtimeLightmapIndex = -1;
        public Vector4 realtimeLightmapScaleOffset = new Vector4(1, 1, 0, 0);
        public uint renderingLayerMask = 1;
        public int sortingLayerID;
        public int sortingOrder;
        public MotionVectorGenerationMode motionVectorGenerationMode = MotionVectorGenerationMode.Object;
        public bool allowOcclusionWhenDynamic = true;
        public bool isPartOfStaticBatch => false;

        public Material sharedMaterial
        {
            get => materials_.Length > 0 ? materials_[0] : null;
            set { if (materials_.Length == 0) materials_ = new Material[1]; materials_[0] = value; ownsMaterial = false; }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])materials_.Clone();
            set { materials_ = value == null ? new Material[0] : (Material[])value.Clone(); ownsMaterial = false; }
        }

        // The first read gives this renderer its own copy of the shared material.
        public Material material
        {
            get
            {
                if (!ownsMaterial && sharedMaterial)
                {
                    var copy = new Material(sharedMaterial);
                    copy.name = sharedMaterial.name + " (Instance)";
                    materials_[0] = copy;
                    ownsMaterial = true;
                }
                return sharedMaterial;
            }
            set { sharedMaterial = value; ownsMaterial = true; }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) => block.CopyFrom(properties);
        public void GetPropertyBlock(MaterialPropertyBlock dest) => dest.CopyFrom(block);

        protected virtual Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.zero);
        protected virtual Transform BoundsSpace => transform;

        // World-space box around the local bounds of what this renderer draws.
        public Bounds bounds
        {
            get
            {
                var local = LocalBounds;
                var m = BoundsSpace.localToWorldMatrix;
                var world = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
                var e = local.extents;
                for (int i = 0; i < 8; i++)
                    world.Encapsulate(m.MultiplyPoint3x4(local.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return world;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
        protected override Bounds LocalBounds
        {
            get
            {
                var filter = GetComponent<MeshFilter>();
                return filter && filter.sharedMesh ? filter.sharedMesh.bounds : base.LocalBounds;
            }
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform rootBone;
        public Transform[] bones = new Transform[0];
        public Bounds localBounds;
        public SkinQuality quality;
        /// <summary>
        /// Stored only: bounds always come from localBounds here, while Unity recomputes them from
        /// the skinned vertices when this is set.
        /// </summary>
        public bool updateWhenOffscreen;
        readonly Dictionary<int, float> blendShapeWeights = new();

        // Skinned bounds are relative to the root bone when there is one.
        protected override Bounds LocalBounds => localBounds;
        protected override Transform BoundsSpace => rootBone ? rootBone : transform;

        public float GetBlendShapeWeight(int index) => blendShapeWeights.TryGetValue(index, out var w) ? w : 0f;
        public void SetBlendShapeWeight(int index, float value) => blendShapeWeights[index] = value;

        // No skinning: the baked mesh is a copy of the bind-pose mesh.
        public void BakeMesh(Mesh mesh)
        {
            if (mesh == null) return;
            mesh.CopyFrom(sharedMesh);
        }
    }

    public class LineRenderer : Renderer
    {
        [SerializeField] Vector3[] positions = new Vector3[0];
        public bool useWorldSpace = true;
        public bool loop;
        public float widthMultiplier = 1f;
        public float startWidth = 1f;
        public float endWidth = 1f;
        public AnimationCurve widthCurve;
        public Color startColor = Color.white;
        public Color endColor = Color.white;
        public int numCapVertices;
        public int numCornerVertices;
        public LineTextureMode textureMode;

        public int positionCount
        {
            get => positions.Length;
            set => System.Array.Resize(ref positions, Mathf.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position) => positions[index] = position;
    }

    public class TrailRenderer : Renderer
    {
        public bool emitting = true;
        public void Clear() { }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }
}
