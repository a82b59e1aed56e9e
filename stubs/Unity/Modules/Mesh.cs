// Stand-in for the Unity engine (UnityEngine core module): Mesh as a plain holder of its vertex and index data.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public struct BoneWeight
    {
        public float weight0, weight1, weight2, weight3;
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
    }

    public struct BoneWeight1
    {
        public float weight;
        public int boneIndex;
    }

    public sealed class Mesh : Object
    {
        // Serialized so that Instantiate gives a copy with its own data.
        [SerializeField] Vector3[] vertices_ = new Vector3[0];
        [SerializeField] Vector3[] normals_ = new Vector3[0];
        [SerializeField] Vector4[] tangents_ = new Vector4[0];
        [SerializeField] Color[] colors_ = new Color[0];
        [SerializeField] BoneWeight[] boneWeights_ = new BoneWeight[0];
        // UV channels as 4-component values with the dimension they were set with.
        [SerializeField] Vector4[][] uvs = new Vector4[8][];
        [SerializeField] int[] uvDims = new int[8];
        [SerializeField] List<int[]> submeshes = new() { new int[0] };
        [SerializeField] List<MeshTopology> topologies = new() { MeshTopology.Triangles };
        [SerializeField] VertexAttributeDescriptor[] layout;
        [SerializeField] Bounds bounds_;

        public IndexFormat indexFormat = IndexFormat.UInt16;
        public bool isReadable => true;
        /// <summary>
        /// This is always 0 here, while Unity counts the blend shapes the mesh holds.
        /// </summary>
        public int blendShapeCount => 0;

        public Bounds bounds { get => bounds_; set => bounds_ = value; }
        public int vertexCount => vertices_.Length;
        public int subMeshCount
        {
            get => submeshes.Count;
            set
            {
                while (submeshes.Count < value) { submeshes.Add(new int[0]); topologies.Add(MeshTopology.Triangles); }
                while (submeshes.Count > value && submeshes.Count > 1) { submeshes.RemoveAt(submeshes.Count - 1); topologies.RemoveAt(topologies.Count - 1); }
            }
        }

        public Vector3[] vertices { get => (Vector3[])vertices_.Clone(); set { vertices_ = Copy(value); layout = null; } }
        public Vector3[] normals { get => (Vector3[])normals_.Clone(); set { normals_ = Copy(value); layout = null; } }
        public Vector4[] tangents { get => (Vector4[])tangents_.Clone(); set { tangents_ = Copy(value); layout = null; } }
        public Color[] colors { get => (Color[])colors_.Clone(); set { colors_ = Copy(value); layout = null; } }
        public BoneWeight[] boneWeights { get => (BoneWeight[])boneWeights_.Clone(); set => boneWeights_ = Copy(value); }
        public Vector2[] uv
        {
            get => uvs[0] == null ? new Vector2[0] : uvs[0].Select(v => new Vector2(v.x, v.y)).ToArray();
            set => SetUV(0, value?.Select(v => new Vector4(v.x, v.y, 0, 0)), 2);
        }
        public int[] triangles
        {
            get => submeshes.SelectMany(s => s).ToArray();
            // Bounds are left as they were and indices are not checked against vertexCount, while
            // Unity recalculates the bounds on this assignment and rejects out-of-range indices.
            set { submeshes = new List<int[]> { Copy(value) }; topologies = new List<MeshTopology> { MeshTopology.Triangles }; }
        }

        static T[] Copy<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();

        void SetUV(int channel, IEnumerable<Vector4> values, int dim)
        {
            uvs[channel] = values?.ToArray();
            uvDims[channel] = values == null ? 0 : dim;
            layout = null;
        }

        public void Clear()
        {
            vertices_ = new Vector3[0]; normals_ = new Vector3[0]; tangents_ = new Vector4[0]; colors_ = new Color[0];
            boneWeights_ = new BoneWeight[0];
            Array.Clear(uvs); Array.Clear(uvDims);
            submeshes = new List<int[]> { new int[0] }; topologies = new List<MeshTopology> { MeshTopology.Triangles };
            layout = null;
        }

        public void MarkDynamic() { }
        /// <summary>
        /// markNoLongerReadable is ignored and isReadable stays true, while Unity frees the
        /// CPU-side copy, after which reading the arrays fails.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { }

        public void RecalculateBounds()
        {
            if (vertices_.Length == 0) { bounds_ = default; return; }
            var b = new Bounds(vertices_[0], Vector3.zero);
            foreach (var v in vertices_) b.Encapsulate(v);
            bounds_ = b;
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[vertices_.Length];
            foreach (var tris in submeshes)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    var face = Vector3.Cross(vertices_[tris[i + 1]] - vertices_[tris[i]], vertices_[tris[i + 2]] - vertices_[tris[i]]);
                    n[tris[i]] += face; n[tris[i + 1]] += face; n[tris[i + 2]] += face;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normals_ = n;
            layout = null;
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices?.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals?.ToArray();
        public void SetTangents(List<Vector4> inTangents) => tangents = inTangents?.ToArray();
        public void SetUVs(int channel, List<Vector2> inUVs) => SetUV(channel, inUVs?.Select(v => new Vector4(v.x, v.y, 0, 0)), 2);
        public void SetUVs(int channel, List<Vector4> inUVs) => SetUV(channel, inUVs, 4);

        public void GetUVs(int channel, List<Vector4> outUVs)
        {
            outUVs.Clear();
            if (uvs[channel] != null) outUVs.AddRange(uvs[channel]);
        }

        public void SetTriangles(List<int> inTriangles, int submesh) => SetIndices(inTriangles?.ToArray(), MeshTopology.Triangles, submesh);

        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true)
        {
            // A submesh index past the end grows subMeshCount here, while Unity rejects it with an
            // error.
            if (submesh >= subMeshCount) subMeshCount = submesh + 1;
            submeshes[submesh] = Copy(indices);
            topologies[submesh] = topology;
            if (calculateBounds) RecalculateBounds();
        }

        public int[] GetIndices(int submesh) => (int[])submeshes[submesh].Clone();
        public int[] GetTriangles(int submesh) => (int[])submeshes[submesh].Clone();
        public MeshTopology GetTopology(int submesh) => topologies[submesh];

        /// <summary>
        /// indexStart is always 0 here, and bounds and vertexCount cover the whole mesh, while in
        /// Unity they give where this submesh lies in the shared index buffer and which vertices it
        /// uses.
        /// </summary>
        public SubMeshDescriptor GetSubMesh(int index) =>
            new SubMeshDescriptor(0, submeshes[index].Length, topologies[index]) { bounds = bounds_, vertexCount = vertices_.Length };

        // The layout follows the data that was set, unless SetVertexBufferParams fixed one.
        public VertexAttributeDescriptor[] GetVertexAttributes()
        {
            if (layout != null) return (VertexAttributeDescriptor[])layout.Clone();
            var list = new List<VertexAttributeDescriptor>();
            if (vertices_.Length > 0) list.Add(new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3));
            if (normals_.Length > 0) list.Add(new VertexAttributeDescriptor(VertexAttribute.Normal, VertexAttributeFormat.Float32, 3));
            if (tangents_.Length > 0) list.Add(new VertexAttributeDescriptor(VertexAttribute.Tangent, VertexAttributeFormat.Float32, 4));
            if (colors_.Length > 0) list.Add(new VertexAttributeDescriptor(VertexAttribute.Color, VertexAttributeFormat.Float32, 4));
            for (int c = 0; c < 8; c++)
                if (uvs[c] != null && uvs[c].Length > 0)
                    list.Add(new VertexAttributeDescriptor(VertexAttribute.TexCoord0 + c, VertexAttributeFormat.Float32, uvDims[c]));
            return list.ToArray();
        }

        public bool HasVertexAttribute(VertexAttribute attr) => GetVertexAttributes().Any(a => a.attribute == attr);

        public int GetVertexAttributeDimension(VertexAttribute attr)
        {
            foreach (var a in GetVertexAttributes()) if (a.attribute == attr) return a.dimension;
            return 0;
        }

        public int vertexBufferCount
        {
            get
            {
                var attrs = GetVertexAttributes();
                return attrs.Length == 0 ? 0 : attrs.Max(a => a.stream) + 1;
            }
        }

        public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes)
        {
            layout = (VertexAttributeDescriptor[])attributes.Clone();
            if (vertices_.Length != vertexCount) Array.Resize(ref vertices_, vertexCount);
        }

        // The raw vertex structs are not decoded: the arrays read before the call stay as they were.
        public void SetVertexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, int stream = 0, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct { }

        public NativeArray<byte> GetBonesPerVertex()
        {
            var counts = new byte[boneWeights_.Length];
            for (int i = 0; i < counts.Length; i++)
            {
                var w = boneWeights_[i];
                counts[i] = (byte)((w.weight0 > 0 ? 1 : 0) + (w.weight1 > 0 ? 1 : 0) + (w.weight2 > 0 ? 1 : 0) + (w.weight3 > 0 ? 1 : 0));
            }
            return new NativeArray<byte>(counts, Allocator.Temp);
        }

        public NativeArray<BoneWeight1> GetAllBoneWeights()
        {
            var list = new List<BoneWeight1>();
            foreach (var w in boneWeights_)
            {
                if (w.weight0 > 0) list.Add(new BoneWeight1 { boneIndex = w.boneIndex0, weight = w.weight0 });
                if (w.weight1 > 0) list.Add(new BoneWeight1 { boneIndex = w.boneIndex1, weight = w.weight1 });
                if (w.weight2 > 0) list.Add(new BoneWeight1 { boneIndex = w.boneIndex2, weight = w.weight2 });
                if (w.weight3 > 0) list.Add(new BoneWeight1 { boneIndex = w.boneIndex3, weight = w.weight3 });
            }
            return new NativeArray<BoneWeight1>(list.ToArray(), Allocator.Temp);
        }

        internal void CopyFrom(Mesh source)
        {
            Clear();
            if (source == null) return;
            vertices_ = Copy(source.vertices_); normals_ = Copy(source.normals_); tangents_ = Copy(source.tangents_);
            colors_ = Copy(source.colors_); boneWeights_ = Copy(source.boneWeights_);
            for (int c = 0; c < 8; c++) { uvs[c] = source.uvs[c] == null ? null : Copy(source.uvs[c]); uvDims[c] = source.uvDims[c]; }
            submeshes = source.submeshes.Select(Copy).ToList();
            topologies = new List<MeshTopology>(source.topologies);
            bounds_ = source.bounds_;
            indexFormat = source.indexFormat;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }

    [Flags]
    public enum MeshUpdateFlags { Default = 0, DontValidateIndices = 1, DontResetBoneBounds = 2, DontNotifyMeshUsers = 4, DontRecalculateBounds = 8 }

    public enum VertexAttribute
    {
        Position = 0, Normal, Tangent, Color, TexCoord0, TexCoord1, TexCoord2, TexCoord3,
        TexCoord4, TexCoord5, TexCoord6, TexCoord7, BlendWeight, BlendIndices
    }

    public enum VertexAttributeFormat { Float32 = 0, Float16, UNorm8, SNorm8, UNorm16, SNorm16, UInt8, SInt8, UInt16, SInt16, UInt32, SInt32 }

    public struct VertexAttributeDescriptor
    {
        public VertexAttribute attribute;
        public VertexAttributeFormat format;
        public int dimension;
        public int stream;

        public VertexAttributeDescriptor(VertexAttribute attribute = VertexAttribute.Position, VertexAttributeFormat format = VertexAttributeFormat.Float32, int dimension = 3, int stream = 0)
        {
            this.attribute = attribute; this.format = format; this.dimension = dimension; this.stream = stream;
        }
    }

    public struct SubMeshDescriptor
    {
        public int indexStart;
        public int indexCount;
        public MeshTopology topology;
        public int baseVertex;
        public int firstVertex;
        public int vertexCount;
        public Bounds bounds;

        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles)
        {
            this.indexStart = indexStart; this.indexCount = indexCount; this.topology = topology;
            baseVertex = 0; firstVertex = 0; vertexCount = 0; bounds = default;
        }
    }
}
