/*
 * Checks that a mesh uses the exact Float32 vertex layout these tools handle, and rewrites its
 * vertex data as either one interleaved stream or two streams. In the two-stream form, stream 0
 * holds position and normal, and stream 1 holds tangent, UV0 and the optional TexCoord3. Repack
 * first copies the attribute arrays, indices and bounds, then redefines the layout. It writes
 * sequential structs whose fields follow the descriptor order, then restores indices and bounds.
 * ApplyToBenchmarkScene repacks each distinct large mesh on an active enabled renderer whose
 * stream count differs from the one requested.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace DwarfInn
{
    public static class InnPerformanceMeshLayout
    {
        /// <summary>
        /// Sequential layout keeps field order and size equal to the descriptor order passed to
        /// SetVertexBufferParams: 12+12+16+8 = 48 bytes per vertex for the single-stream layout
        /// without TexCoord3.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct FullVertex
        {
            public Vector3 position;
            public Vector3 normal;
            public Vector4 tangent;
            public Vector2 uv;
        }

        /// <summary>
        /// Stream 0 of the two-stream layout: position and normal, 24 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ShadowVertex
        {
            public Vector3 position;
            public Vector3 normal;
        }
        /// <summary>
        /// Stream 1 when TexCoord3 exists, with fields in descriptor order tangent, TexCoord0,
        /// TexCoord3: 16+8+16 = 40 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct CartoonSurfaceVertex
        {
            public Vector4 tangent;
            public Vector2 uv;
            public Vector4 cartoon;
        }
        /// <summary>
        /// Single-stream layout with TexCoord3: 64 bytes, fields in descriptor order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct CartoonFullVertex
        {
            public Vector3 position;
            public Vector3 normal;
            public Vector4 tangent;
            public Vector2 uv;
            public Vector4 cartoon;
        }

        /// <summary>
        /// Stream 1 when there is no TexCoord3: 24 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SurfaceVertex
        {
            public Vector4 tangent;
            public Vector2 uv;
        }

        public static bool Supported(Mesh mesh)
        {
            // The mesh must be readable, because its CPU arrays are read. It must also have a
            // single triangle submesh with base vertex 0 and no blend shapes.
            if (!mesh || !mesh.isReadable || mesh.subMeshCount != 1 || mesh.blendShapeCount != 0 ||
                mesh.GetTopology(0) != MeshTopology.Triangles || mesh.GetSubMesh(0).baseVertex != 0)
                return false;
            var attributes = mesh.GetVertexAttributes();
            // The count test, together with the four dimension checks below, pins the attribute
            // set exactly. Four attributes must be Position, Normal, Tangent and TexCoord0, and
            // five must be those plus a 4-wide TexCoord3.
            if (attributes.Length != 4 && !(
                    attributes.Length == 5 &&
                    mesh.GetVertexAttributeDimension(VertexAttribute.TexCoord3) == 4))
                return false;
            return attributes.All(a => a.format == VertexAttributeFormat.Float32) &&
                   mesh.GetVertexAttributeDimension(VertexAttribute.Position) == 3 &&
                   mesh.GetVertexAttributeDimension(VertexAttribute.Normal) == 3 &&
                   mesh.GetVertexAttributeDimension(VertexAttribute.Tangent) == 4 &&
                   mesh.GetVertexAttributeDimension(VertexAttribute.TexCoord0) == 2;
        }

        public static void Repack(Mesh mesh, bool separateShadowStream)
        {
            if (!Supported(mesh)) throw new ArgumentException("Unsupported mesh vertex layout");
            // Everything needed is copied before SetVertexBufferParams replaces the layout,
            // because the new buffers are filled from these copies.
            var vertices = mesh.vertices;
            var normals = mesh.normals; var tangents = mesh.tangents; var uvs = mesh.uv;
            var indices = mesh.GetIndices(0); var bounds = mesh.bounds;
            // Stream index 1 moves tangent, UV0 and TexCoord3 to a second buffer, while 0 keeps
            // every attribute interleaved in stream 0.
            var shadowStream = separateShadowStream ? 1 : 0;
            var attributes = new List<VertexAttributeDescriptor>();
            attributes.Add(new VertexAttributeDescriptor(VertexAttribute.Position,
                VertexAttributeFormat.Float32, 3));
            attributes.Add(new VertexAttributeDescriptor(VertexAttribute.Normal,
                VertexAttributeFormat.Float32, 3));
            attributes.Add(new VertexAttributeDescriptor(VertexAttribute.Tangent,
                VertexAttributeFormat.Float32, 4, shadowStream));
            attributes.Add(new VertexAttributeDescriptor(VertexAttribute.TexCoord0,
                VertexAttributeFormat.Float32, 2, shadowStream));
            var cartoons = new List<Vector4>();
            
			// The list is filled only when TexCoord3 exists, and its count then selects which
			// struct type is written.
			if (mesh.HasVertexAttribute(VertexAttribute.TexCoord3))
            {
                mesh.GetUVs(3, cartoons);
                attributes.Add(new VertexAttributeDescriptor(VertexAttribute.TexCoord3,
                    VertexAttributeFormat.Float32, 4, shadowStream));
            }

            mesh.SetVertexBufferParams(mesh.vertexCount, attributes.ToArray());
            if (separateShadowStream)
            {
                var shadow = new ShadowVertex[vertices.Length];
                for (var i = 0; i < vertices.Length; i++)
                    shadow[i] = new ShadowVertex { position = vertices[i], normal = normals[i] };
                // Arguments are source start 0, buffer start 0, vertex count and target stream.
                // Bounds recalculation is skipped because the saved bounds are assigned at the
                // end.
                mesh.SetVertexBufferData(shadow, 0, 0, shadow.Length, 0,
                    MeshUpdateFlags.DontRecalculateBounds);
                if (cartoons.Count > 0)
                {
                    var surface = new CartoonSurfaceVertex[vertices.Length];
                    for (var i = 0; i < vertices.Length; i++)
                        surface[i] = new CartoonSurfaceVertex
                            { tangent = tangents[i], uv = uvs[i], cartoon = cartoons[i] };
                    mesh.SetVertexBufferData(surface, 0, 0, surface.Length, 1,
                        MeshUpdateFlags.DontRecalculateBounds);
                }
                else
                {
                    var surface = new SurfaceVertex[vertices.Length];
                    for (var i = 0; i < vertices.Length; i++)
                        surface[i] = new SurfaceVertex { tangent = tangents[i], uv = uvs[i] };
                    mesh.SetVertexBufferData(surface, 0, 0, surface.Length, 1,
                        MeshUpdateFlags.DontRecalculateBounds);
                }
            }
            else if (cartoons.Count > 0)
            {
                var full = new CartoonFullVertex[vertices.Length];
                for (var i = 0; i < vertices.Length; i++)
                    full[i] = new CartoonFullVertex
                    {
                        position = vertices[i], normal = normals[i], tangent = tangents[i],
                        uv = uvs[i], cartoon = cartoons[i]
                    };
                mesh.SetVertexBufferData(full, 0, 0, full.Length, 0,
                    MeshUpdateFlags.DontRecalculateBounds);
            }
            else
            {
                var full = new FullVertex[vertices.Length];
                for (var i = 0; i < vertices.Length; i++)
                    full[i] = new FullVertex
                        { position = vertices[i], normal = normals[i], tangent = tangents[i], uv = uvs[i] };
                mesh.SetVertexBufferData(full, 0, 0, full.Length, 0,
                    MeshUpdateFlags.DontRecalculateBounds);
            }
            // Indices are set with bounds calculation off, and the saved box is then assigned. A
            // section keeps its widened bounds through repacking.
            mesh.SetIndices(indices, MeshTopology.Triangles, 0, false);
            mesh.bounds = bounds;
            // Passing false keeps the CPU copy, so the mesh stays readable and Supported still
            // accepts it afterwards.
            mesh.UploadMeshData(false);
        }

        public static int ApplyToBenchmarkScene(bool separateShadowStream)
        {
            var changed = 0;
            // A mesh shared by several filters is repacked once, because seen.Add returns false on
            // later visits. changed counts meshes, not filters.
            var seen = new HashSet<Mesh>();
            foreach (var filter in Object.FindObjectsByType<MeshFilter>(FindObjectsInactive.Exclude))
            {
                var mesh = filter.sharedMesh;
                var renderer = filter.GetComponent<MeshRenderer>();
                if (!mesh || mesh.vertexCount < 65536 || !renderer || !renderer.enabled ||
                    renderer.isPartOfStaticBatch || !Supported(mesh) || !seen.Add(mesh)) continue;
                // Meshes already holding the requested number of streams (2 when split, 1
                // otherwise) are left alone.
                if (mesh.vertexBufferCount != (separateShadowStream ? 2 : 1))
                {
                    Repack(mesh, separateShadowStream);
                    changed++;
                }
            }
            return changed;
        }
    }
}
