/*
 * Splits a large readable mesh into square cells on the world X/Z plane and swaps its renderer for
 * one child renderer per cell. Split drops each triangle into a bucket chosen by its world-space
 * centroid, builds a compact vertex list for each bucket, and returns the parts sorted by cell x
 * and then y. Create puts a holder under the source object and gives each part a MeshRenderer that
 * copies the original's materials, lighting, probe and sorting settings. It then adds an
 * InnPerformanceChunkRoot, which turns the original off. ApplyToBenchmarkScene first switches
 * existing roots to their sections, then runs Split and Create on each eligible active filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace DwarfInn
{
    public static class InnPerformanceChunkBuilder
    {
        /// <summary>
        /// Output for one cell: its integer grid coordinate and a new mesh holding only the
        /// triangles whose centroid lies in that cell.
        /// </summary>
        public sealed class Part
        {
            public Vector2Int cell;
            public Mesh mesh;
        }

        public static List<Part> Split(Mesh source, Matrix4x4 toWorld, float cellSize = 4f)
        {
            // `!(cellSize > 0f)` rejects zero, negative values and NaN, and infinity is rejected
            // separately. Supported guarantees one triangle submesh with base vertex 0 and Float32
            // position, normal, tangent and UV0, so the arrays read below line up index for index.
            if (!InnPerformanceMeshLayout.Supported(source) || !(cellSize > 0f) || float.IsInfinity(cellSize))
                throw new ArgumentException("Unsupported mesh or partition size");
            var vertices = source.vertices;
            var normals = source.normals;
            var tangents = source.tangents;
            var uvs = source.uv;
            // Stays empty when the mesh has no TexCoord3 channel, and that emptiness decides
            // whether the channel is copied per vertex and set on each section.
            var cartoons = new List<Vector4>();
            source.GetUVs(3, cartoons);
            var triangles = source.GetIndices(0);
            var buckets = new Dictionary<Vector2Int, Bucket>();
            for (var t = 0; t < triangles.Length; t += 3)
            {
                // The centroid is computed in mesh space and then moved to world space, and only x
                // and z choose the cell, so height is ignored. Example with cellSize 4: world
                // centroid (5, 9, -0.5) gives FloorToInt(1.25)=1 and FloorToInt(-0.125)=-1, so the
                // cell is (1, -1).
                var center = toWorld.MultiplyPoint3x4(
                    (vertices[triangles[t]] + vertices[triangles[t + 1]] + vertices[triangles[t + 2]]) / 3f);
                var cell = new Vector2Int(Mathf.FloorToInt(center.x / cellSize), Mathf.FloorToInt(center.z / cellSize));
                if (!buckets.TryGetValue(cell, out var bucket)) buckets.Add(cell, bucket = new Bucket());
                for (var j = 0; j < 3; j++)
                {
                    var old = triangles[t + j];
                    // sourceIndices maps a source vertex index to its index inside this bucket. A
                    // vertex shared by triangles in the same cell is therefore copied once, and a
                    // vertex used in two cells is copied into each. Example: triangle 7,8,9 in an
                    // empty bucket becomes 0,1,2, and a later triangle 9,8,10 becomes 2,1,3.
                    if (!bucket.sourceIndices.TryGetValue(old, out var vertex))
                    {
                        vertex = bucket.positions.Count;
                        bucket.sourceIndices.Add(old, vertex);
                        bucket.positions.Add(vertices[old]);
                        bucket.normals.Add(normals[old]);
                        bucket.tangents.Add(tangents[old]);
                        bucket.uvs.Add(uvs[old]);
                        if (cartoons.Count > 0) bucket.cartoon.Add(cartoons[old]);
                    }
                    bucket.triangles.Add(vertex);
                }
            }
            var result = new List<Part>();
            // Sorting by x and then y makes the order of parts and their names independent of
            // dictionary enumeration order.
            foreach (var entry in buckets.OrderBy(p => p.Key.x).ThenBy(p => p.Key.y))
            {
                var bucket = entry.Value;
                // Buckets with up to 65535 vertices use 16-bit indices, and larger ones switch to
                // 32-bit so local indices are not truncated.
                var mesh = new Mesh
                {
                    name = source.name + " section " + entry.Key,
                    indexFormat = bucket.positions.Count > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16
                };
                mesh.SetVertices(bucket.positions);
                mesh.SetNormals(bucket.normals);
                mesh.SetTangents(bucket.tangents);
                mesh.SetUVs(0, bucket.uvs);
                if (bucket.cartoon.Count > 0) mesh.SetUVs(3, bucket.cartoon);
                mesh.SetTriangles(bucket.triangles, 0);
                // Bounds are first fitted to this cell's vertices only, then grown by a small
                // fixed amount and assigned back.
                mesh.RecalculateBounds();
                var bounds = mesh.bounds;
                bounds.Expand(0.0002f);
                mesh.bounds = bounds;
                // A two-stream source is the split layout Repack writes, so each section is
                // repacked the same way. Otherwise the section keeps the layout the Set calls
                // produced.
                if (source.vertexBufferCount == 2) InnPerformanceMeshLayout.Repack(mesh, true);
                result.Add(new Part { cell = entry.Key, mesh = mesh });
            }
            return result;
        }

        public static InnPerformanceChunkRoot Create(MeshFilter filter, List<Part> parts)
        {
            // Refuses a filter that is missing, has no mesh or has no parts.
            if (!filter || !filter.sharedMesh || parts == null || parts.Count == 0)
                throw new ArgumentException("Missing render partition source");
            var renderer = filter.GetComponent<MeshRenderer>();
            // Also refuses a missing or disabled renderer, or one that already carries a root,
            // which stops an object from being partitioned twice.
            if (!renderer || !renderer.enabled || filter.GetComponent<InnPerformanceChunkRoot>())
                throw new ArgumentException("Disabled or already partitioned renderer");
            var holder = new GameObject("Render sections") { layer = filter.gameObject.layer };
            // Parenting with worldPositionStays false gives the holder an identity local
            // transform. Split keeps vertices in the source mesh's local space and uses toWorld
            // only to pick cells, so the sections draw exactly where the original did.
            holder.transform.SetParent(filter.transform, false);
            // Sits at the original mesh's bounds center. It serves as the shared probe anchor
            // unless the renderer already has its own, so every section samples probes at one
            // point rather than at its own center.
            var probe = new GameObject("Original probe position");
            probe.transform.SetParent(holder.transform, false);
            probe.transform.localPosition = filter.sharedMesh.bounds.center;
            var anchor = renderer.probeAnchor ? renderer.probeAnchor : probe.transform;
            // The original's property block is read once and applied to each section only when it
            // holds values.
            var properties = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(properties);
            foreach (var part in parts)
            {
                var instance = new GameObject($"Section {part.cell.x} {part.cell.y}")
                    { layer = filter.gameObject.layer };
                instance.transform.SetParent(holder.transform, false);
                instance.AddComponent<MeshFilter>().sharedMesh = part.mesh;
                var sectionRenderer = instance.AddComponent<MeshRenderer>();
                sectionRenderer.sharedMaterials = renderer.sharedMaterials;
                sectionRenderer.shadowCastingMode = renderer.shadowCastingMode;
                sectionRenderer.receiveShadows = renderer.receiveShadows;
                sectionRenderer.lightProbeUsage = renderer.lightProbeUsage;
                sectionRenderer.reflectionProbeUsage = renderer.reflectionProbeUsage;
                sectionRenderer.probeAnchor = anchor;
                sectionRenderer.lightProbeProxyVolumeOverride = renderer.lightProbeProxyVolumeOverride;
                sectionRenderer.lightmapIndex = renderer.lightmapIndex;
                sectionRenderer.lightmapScaleOffset = renderer.lightmapScaleOffset;
                sectionRenderer.realtimeLightmapIndex = renderer.realtimeLightmapIndex;
                sectionRenderer.realtimeLightmapScaleOffset = renderer.realtimeLightmapScaleOffset;
                sectionRenderer.renderingLayerMask = renderer.renderingLayerMask;
                sectionRenderer.motionVectorGenerationMode =
                    renderer.motionVectorGenerationMode;
                sectionRenderer.allowOcclusionWhenDynamic = renderer.allowOcclusionWhenDynamic;
                sectionRenderer.sortingLayerID = renderer.sortingLayerID;
                sectionRenderer.sortingOrder = renderer.sortingOrder;
                if (!properties.isEmpty) sectionRenderer.SetPropertyBlock(properties);
            }
            // Initialize records the original's enabled state, then disables it and activates the
            // holder.
            var root = filter.gameObject.AddComponent<InnPerformanceChunkRoot>();
            root.Initialize(renderer, holder.transform);
            return root;
        }

        public static int ApplyToBenchmarkScene()
        {
            // Forces every active existing root to show its sections before any new splitting is
            // done.
            foreach (var root in UnityEngine.Object.FindObjectsByType<InnPerformanceChunkRoot>(FindObjectsInactive.Exclude))
                root.UseOriginal(false);
            var changed = 0;
            // This array is a snapshot taken before any sections exist, so filters created by
            // Create in the loop are not visited.
            var filters = UnityEngine.Object.FindObjectsByType<MeshFilter>(
                FindObjectsInactive.Exclude);
            foreach (var filter in filters)
            {
                var renderer = filter.GetComponent<MeshRenderer>();
                var mesh = filter.sharedMesh;
                // Only meshes of at least 65536 vertices on an enabled, non-static-batched
                // renderer with no root and a supported layout are split.
                if (!mesh || mesh.vertexCount < 65536 || !renderer || !renderer.enabled ||
                    renderer.isPartOfStaticBatch || filter.GetComponent<InnPerformanceChunkRoot>() ||
                    !InnPerformanceMeshLayout.Supported(mesh))
                    continue;
                var parts = Split(mesh, filter.transform.localToWorldMatrix);
                Create(filter, parts);
                // The returned count is the number of sections created, not the number of source
                // objects.
                changed += parts.Count;
            }
            return changed;
        }

        /// <summary>
        /// Per-cell parallel lists: entry i of positions, normals, tangents, uvs and cartoon (when
        /// filled) describe the same vertex, and triangles holds indices local to this bucket.
        /// </summary>
        private sealed class Bucket
        {
            public readonly Dictionary<int, int> sourceIndices = new Dictionary<int, int>();
            public readonly List<Vector3> positions = new List<Vector3>();
            public readonly List<Vector3> normals = new List<Vector3>();
            public readonly List<Vector4> tangents = new List<Vector4>();
            public readonly List<Vector4> cartoon = new List<Vector4>();
            public readonly List<Vector2> uvs = new List<Vector2>();
            public readonly List<int> triangles = new List<int>();
        }
    }
}
