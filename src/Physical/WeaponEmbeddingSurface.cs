/*
 * Marks geometry that thrown weapons can embed into. It answers which surface a collider belongs
 * to, whether and where a contact seats on an eligible part of its meshes, and how fast a point on
 * it moves. While enabled, surfaces with an anchor id register in a static map so Resolve can find
 * them. Mesh vertices and triangles are copied once per Mesh into a shared cache. FixedUpdate
 * derives linear and angular velocity from the pose change between physics steps, and
 * PointVelocity combines them.
 */
using System;
using System.Collections.Generic;
using Player;
using UnityEngine;

namespace Physical
{
    [DisallowMultipleComponent]
    public sealed class WeaponEmbeddingSurface : MonoBehaviour
    {
        /// <summary>
        /// Triangles holds one index array per submesh, in the mesh's submesh order.
        /// </summary>
        private sealed class MeshData { public Vector3[] Vertices; public int[][] Triangles; }

        [Serializable]
        public struct Geometry
        {
            public Transform Frame;
            public Mesh Mesh;
            /// <summary>
            /// Indexed by submesh; a missing or short array makes the submesh ineligible.
            /// </summary>
            public bool[] EligibleSubmeshes;
        }

        [SerializeField] private string sceneAnchorId;
        [SerializeField] private Collider[] receivers = Array.Empty<Collider>();
        [SerializeField] private Geometry[] geometry = Array.Empty<Geometry>();

        /// <summary>
        /// Both maps are static and span every surface in the loaded scenes; ResetRegistry empties
        /// them at subsystem registration so entries from an earlier play session do not persist
        /// when statics survive between sessions.
        /// </summary>
        private static readonly Dictionary<string, WeaponEmbeddingSurface> anchors = new Dictionary<string, WeaponEmbeddingSurface>();
        private static readonly Dictionary<Mesh, MeshData> meshes = new Dictionary<Mesh, MeshData>();
        private Vector3 previousPosition, linearVelocity, angularVelocity;
        private Quaternion previousRotation;
        private bool hasPreviousPose;

        public string SceneAnchorId => sceneAnchorId;
        public Collider[] Receivers => receivers;

        private void FixedUpdate()
        {
            if (hasPreviousPose)
            {
                linearVelocity = (transform.position - previousPosition) / Time.fixedDeltaTime;
                Quaternion delta = transform.rotation * Quaternion.Inverse(previousRotation);
                delta.ToAngleAxis(out float degrees, out Vector3 axis);
                // ToAngleAxis reports 0 to 360 degrees; anything above 180 is the shorter turn the
                // other way, so 350 becomes -10.
                if (degrees > 180f) degrees -= 360f;
                // A near-identity delta can give a non-finite axis, so it counts as no spin.
                angularVelocity = Mathf.Abs(degrees) > 0.001f && float.IsFinite(axis.x)
                    ? axis * (degrees * Mathf.Deg2Rad / Time.fixedDeltaTime) : Vector3.zero;
            }
            previousPosition = transform.position;
            previousRotation = transform.rotation;
            hasPreviousPose = true;
        }

        public Vector3 PointVelocity(Vector3 point)
            => linearVelocity + Vector3.Cross(angularVelocity, point - transform.position);

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetRegistry()
        {
            anchors.Clear();
            meshes.Clear();
        }

        private void OnEnable()
        {
            if (string.IsNullOrEmpty(sceneAnchorId)) return;
            // A different, still-living owner keeps the id and this one is refused; an owner that
            // has been destroyed is replaced.
            if (anchors.TryGetValue(sceneAnchorId, out var current) && current && current != this)
            {
                Debug.LogError("Duplicate weapon surface anchor: " + sceneAnchorId, this);
                return;
            }
            anchors[sceneAnchorId] = this;
        }

        private void OnDisable()
        {
            // Removes the entry only when this instance owns it, so disabling a refused duplicate
            // does not unregister the owner.
            if (!string.IsNullOrEmpty(sceneAnchorId) && anchors.TryGetValue(sceneAnchorId, out var current) && current == this)
                anchors.Remove(sceneAnchorId);
        }

        public static WeaponEmbeddingSurface Resolve(string id)
        {
            return !string.IsNullOrEmpty(id) && anchors.TryGetValue(id, out var surface) && surface ? surface : null;
        }

        public static WeaponEmbeddingSurface For(Collider hit)
        {
            // Triggers, players and the listed actor, potion, cauldron and detached-part types
            // never count as surfaces.
            if (!hit || hit.isTrigger || hit.GetComponentInParent<DwarfInn.Cauldron>() ||
                hit.GetComponentInParent<DwarfInn.ThrownPotion>() || NetworkHealth.IsPlayerTarget(hit.transform) ||
                hit.GetComponentInParent<Actors.BasicActor>() || hit.GetComponentInParent<DetachedBodyPart>()) return null;
            foreach (var surface in hit.GetComponentsInParent<WeaponEmbeddingSurface>())
                if (surface.isActiveAndEnabled && Array.IndexOf(surface.receivers, hit) >= 0) return surface;
            return null;
        }

        public bool TryContact(Vector3 point, Vector3 inward, out Vector3 seatedPoint)
        {
            seatedPoint = point;
            // With no geometry configured, any contact is accepted at the given point.
            if (geometry.Length == 0) return true;
            if (inward.sqrMagnitude < 1e-6f) return false;
            inward.Normalize();
            // The ray starts 0.6 back against inward, and hits up to 1.2 along it are accepted, so
            // a surface within about 0.6 on either side of the point qualifies.
            Vector3 origin = point - inward * 0.6f;
            float nearest = float.PositiveInfinity;
            bool eligible = false;
            foreach (var item in geometry)
            {
                if (!item.Frame || !item.Mesh || !item.Frame.gameObject.activeInHierarchy) continue;
                if (!meshes.TryGetValue(item.Mesh, out MeshData data))
                {
                    // Unreadable meshes are never cached and are skipped on every call.
                    if (!item.Mesh.isReadable) continue;
                    data = new MeshData { Vertices = item.Mesh.vertices, Triangles = new int[item.Mesh.subMeshCount][] };
                    for (int i = 0; i < data.Triangles.Length; i++) data.Triangles[i] = item.Mesh.GetTriangles(i);
                    meshes.Add(item.Mesh, data);
                }
                var localOrigin = item.Frame.InverseTransformPoint(origin);
                // The local direction is not renormalized, so the triangle distance stays a world
                // distance even on scaled frames.
                var localDirection = item.Frame.InverseTransformVector(inward);
                for (int submesh = 0; submesh < data.Triangles.Length; submesh++)
                {
                    var triangles = data.Triangles[submesh];
                    for (int i = 0; i < triangles.Length; i += 3)
                        if (RayTriangle(localOrigin, localDirection, data.Vertices[triangles[i]], data.Vertices[triangles[i + 1]], data.Vertices[triangles[i + 2]], out float d)
                            && d <= 1.2f && d < nearest)
                        {
                            nearest = d;
                            // Eligibility follows the nearest triangle overall, so a closer
                            // ineligible hit overrides a farther eligible one.
                            eligible = item.EligibleSubmeshes != null && submesh < item.EligibleSubmeshes.Length && item.EligibleSubmeshes[submesh];
                        }
                }
            }
            if (!eligible || float.IsPositiveInfinity(nearest))
                return false;
            // Example: a hit at distance 0.7 seats the point 0.1 past the original contact along
            // inward.
            seatedPoint = origin + inward * nearest;
            return true;
        }

        /// <summary>
        /// Möller–Trumbore ray-triangle test; it accepts either winding and returns the distance in
        /// multiples of the direction's length, rejecting hits behind the origin.
        /// </summary>
        internal static bool RayTriangle(Vector3 origin, Vector3 direction, Vector3 a, Vector3 b, Vector3 c, out float distance)
        {
            distance = 0f;
            Vector3 ab = b - a, ac = c - a;
            Vector3 face = Vector3.Cross(direction, ac);
            float determinant = Vector3.Dot(ab, face);
            if (Mathf.Abs(determinant) < 1e-7f) return false;
            float inverse = 1f / determinant;
            Vector3 toOrigin = origin - a;
            float u = Vector3.Dot(toOrigin, face) * inverse;
            if (u < 0f || u > 1f) return false;
            Vector3 q = Vector3.Cross(toOrigin, ab);
            float v = Vector3.Dot(direction, q) * inverse;
            if (v < 0f || u + v > 1f) return false;
            distance = Vector3.Dot(ac, q) * inverse;
            return distance >= 0f;
        }
    }
}
