// Stand-in for the Unity engine (physics module): Physics queries against collider shapes and bounds; settings are kept; the fixed step is in Simulation.cs.
using System;
using System.Collections.Generic;
using Unity.Collections;

namespace UnityEngine
{
    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;

        public static Vector3 gravity { get; set; } = new(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;

        public static event Action<PhysicsScene, NativeArray<ModifiableContactPair>> ContactModifyEvent;
        public static event Action<PhysicsScene, NativeArray<ModifiableContactPair>> ContactModifyEventCCD;

        // Transforms are read directly by every query.
        public static void SyncTransforms() { }

        // ---- raycasts ----
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(new Ray(origin, direction), out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(new Ray(origin, direction), out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = PhysicsQuery.Raycast(ray, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        /// <summary>
        /// Hits from the All and NonAlloc forms here come sorted nearest first, while Unity gives
        /// them in no set order.
        /// </summary>
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            PhysicsQuery.Raycast(ray, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            RaycastAll(new Ray(origin, direction), maxDistance, layerMask, queryTriggerInteraction);

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            PhysicsQuery.Fill(PhysicsQuery.Raycast(ray, maxDistance, layerMask, queryTriggerInteraction), results);

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            RaycastNonAlloc(new Ray(origin, direction), results, maxDistance, layerMask, queryTriggerInteraction);

        // ---- shape casts: the single-hit forms skip shapes overlapping at the start, the All/NonAlloc forms report them at distance 0 ----
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            PhysicsQuery.First(PhysicsQuery.Sweep(origin, new Vector3(radius, radius, radius), direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);

        /// <summary>
        /// Here and in SphereCast, the sphere is swept as a cube of half size radius against each
        /// collider's world bounds, so hits can occur near corners where Unity's sphere would pass,
        /// and the normal is always a world axis.
        /// </summary>
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            PhysicsQuery.Sweep(origin, new Vector3(radius, radius, radius), direction, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            PhysicsQuery.Fill(PhysicsQuery.Sweep(origin, new Vector3(radius, radius, radius), direction, maxDistance, layerMask, queryTriggerInteraction, true), results);

        public static int SphereCastNonAlloc(Ray ray, float radius, RaycastHit[] results, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            SphereCastNonAlloc(ray.origin, radius, ray.direction, results, maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>
        /// The capsule is swept as the axis box around both end spheres, as coarse as the sphere
        /// casts above.
        /// </summary>
        public static RaycastHit[] CapsuleCastAll(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            PhysicsQuery.Sweep((point1 + point2) * 0.5f, PhysicsQuery.CapsuleExtents(point1, point2, radius), direction, maxDistance,
                layerMask, queryTriggerInteraction, true).ToArray();

        public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction, RaycastHit[] results,
            float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            PhysicsQuery.Fill(PhysicsQuery.Sweep((point1 + point2) * 0.5f, PhysicsQuery.CapsuleExtents(point1, point2, radius), direction, maxDistance,
                layerMask, queryTriggerInteraction, true), results);

        /// <summary>
        /// The oriented box is swept as the world axis box that encloses it.
        /// </summary>
        public static int BoxCastNonAlloc(Vector3 center, Vector3 halfExtents, Vector3 direction, RaycastHit[] results, Quaternion orientation,
            float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            PhysicsQuery.Fill(PhysicsQuery.Sweep(center, PhysicsQuery.RotatedExtents(halfExtents, orientation), direction, maxDistance,
                layerMask, queryTriggerInteraction, true), results);

        // ---- overlaps ----
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            PhysicsQuery.Overlap(layerMask, queryTriggerInteraction, c => (c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray();

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            PhysicsQuery.Fill(PhysicsQuery.Overlap(layerMask, queryTriggerInteraction, c => (c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius), results);

        /// <summary>
        /// The turned query box and each collider are both compared as world axis-aligned boxes, so
        /// this can return colliders that Unity's oriented test would not.
        /// </summary>
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            PhysicsQuery.Overlap(layerMask, queryTriggerInteraction, PhysicsQuery.BoxTest(center, halfExtents, orientation)).ToArray();

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation = default,
            int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            PhysicsQuery.Fill(PhysicsQuery.Overlap(layerMask, queryTriggerInteraction, PhysicsQuery.BoxTest(center, halfExtents, orientation)), results);

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            PhysicsQuery.Overlap(layerMask, queryTriggerInteraction, c => PhysicsQuery.SegmentDistanceSqr(c, point0, point1) <= radius * radius).ToArray();

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            PhysicsQuery.Fill(PhysicsQuery.Overlap(layerMask, queryTriggerInteraction, c => PhysicsQuery.SegmentDistanceSqr(c, point0, point1) <= radius * radius), results);

        // Separation of two posed shapes by their bounds: the smallest axis move of A out of B.
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA,
            Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero;
            distance = 0f;
            if (!colliderA || !colliderB) return false;
            Bounds a = colliderA.ShapeBounds(positionA, rotationA), b = colliderB.ShapeBounds(positionB, rotationB);
            if (!a.Intersects(b)) return false;
            Vector3 aMin = a.min, aMax = a.max, bMin = b.min, bMax = b.max;
            float best = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                float up = bMax[i] - aMin[i], down = aMax[i] - bMin[i];
                if (up < best) { best = up; direction = Vector3.zero; direction[i] = 1f; }
                if (down < best) { best = down; direction = Vector3.zero; direction[i] = -1f; }
            }
            if (best <= 0f) { direction = Vector3.zero; return false; }
            distance = best;
            return true;
        }

        // ---- collision filtering (read by queries and by the step in Simulation.cs) ----
        private static readonly HashSet<(int, int)> ignoredPairs = new();
        private static readonly uint[] ignoredLayers = new uint[32];

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (collider1 is null || collider2 is null) return;
            var key = PairKey(collider1, collider2);
            if (ignore) ignoredPairs.Add(key);
            else ignoredPairs.Remove(key);
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) =>
            collider1 is not null && collider2 is not null && ignoredPairs.Contains(PairKey(collider1, collider2));

        private static (int, int) PairKey(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }

        internal static void Reset()
        {
            ignoredPairs.Clear();
            System.Array.Clear(ignoredLayers);
            ContactModifyEvent = null;
            ContactModifyEventCCD = null;
            queriesHitTriggers = true;
        }

        /// <summary>
        /// No code in this class ever sets a bit of ignoredLayers, so this is always false, unlike
        /// Unity, which follows the project's layer collision matrix and IgnoreLayerCollision.
        /// </summary>
        public static bool GetIgnoreLayerCollision(int layer1, int layer2) =>
            (uint)layer1 < 32 && (uint)layer2 < 32 && (ignoredLayers[layer1] & (1u << layer2)) != 0;
    }

    internal static class PhysicsQuery
    {
        private static readonly Comparison<RaycastHit> byDistance = (a, b) => a.distance.CompareTo(b.distance);

        // Enabled colliders on active objects of loaded scenes that pass the layer mask and trigger rule.
        // Every collider made, in the order made (the scene's colliders are those on live objects in a scene).
        internal static readonly List<Collider> Made = new();

        internal static List<Collider> Candidates(int layerMask, QueryTriggerInteraction qti)
        {
            bool triggers = qti == QueryTriggerInteraction.Collide || (qti == QueryTriggerInteraction.UseGlobal && Physics.queriesHitTriggers);
            var list = new List<Collider>();
            Made.RemoveAll(c => !c);
            foreach (var c in Made)
            {
                if (!c.IsQueryable || c.gameObject.m_IsAsset || c.gameObject.m_Scene is null) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && !triggers) continue;
                list.Add(c);
            }
            return list;
        }

        internal static List<RaycastHit> Raycast(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction qti)
        {
            var hits = new List<RaycastHit>();
            if (ray.direction == Vector3.zero || maxDistance < 0f) return hits;
            foreach (var c in Candidates(layerMask, qti))
                if (c.RaycastShape(ray, maxDistance, out float d, out Vector3 n))
                    hits.Add(new RaycastHit(c, ray.GetPoint(d), n, d));
            hits.Sort(byDistance);
            return hits;
        }

        // Moves a box of the given world half extents (the cast shape's bounds) along direction against each collider's bounds.
        internal static List<RaycastHit> Sweep(Vector3 center, Vector3 halfExtents, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction qti, bool includeInitialOverlaps, Collider[] exclude = null)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir == Vector3.zero || maxDistance < 0f) return hits;
            var ray = new Ray(center, dir);
            foreach (var c in Candidates(layerMask, qti))
            {
                if (exclude != null && Array.IndexOf(exclude, c) >= 0) continue;
                Bounds b = c.bounds;
                var grown = new Bounds(b.center, (b.extents + halfExtents) * 2f);
                if (grown.Contains(center))
                {
                    if (includeInitialOverlaps) hits.Add(new RaycastHit(c, Vector3.zero, -dir, 0f));
                    continue;
                }
                if (!RayBox(ray, grown.center, grown.extents, Quaternion.identity, maxDistance, out float d, out Vector3 n)) continue;
                // The point lies on the collider's bounds box, not on its surface as in Unity.
                hits.Add(new RaycastHit(c, b.ClosestPoint(center + dir * d), n, d));
            }
            hits.Sort(byDistance);
            return hits;
        }

        internal static List<Collider> Overlap(int layerMask, QueryTriggerInteraction qti, Func<Collider, bool> test)
        {
            var list = new List<Collider>();
            foreach (var c in Candidates(layerMask, qti))
                if (test(c)) list.Add(c);
            return list;
        }

        internal static Func<Collider, bool> BoxTest(Vector3 center, Vector3 halfExtents, Quaternion orientation)
        {
            if (orientation.x == 0f && orientation.y == 0f && orientation.z == 0f && orientation.w == 0f) orientation = Quaternion.identity;
            var box = new Bounds(center, RotatedExtents(halfExtents, orientation) * 2f);
            return c => c.bounds.Intersects(box);
        }

        internal static bool First(List<RaycastHit> hits, out RaycastHit hit)
        {
            hit = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        internal static int Fill<T>(List<T> found, T[] results)
        {
            if (results == null) return 0;
            int n = Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }

        internal static Vector3 RotatedExtents(Vector3 e, Quaternion rotation)
        {
            Vector3 x = rotation * new Vector3(e.x, 0f, 0f), y = rotation * new Vector3(0f, e.y, 0f), z = rotation * new Vector3(0f, 0f, e.z);
            return new Vector3(
                MathF.Abs(x.x) + MathF.Abs(y.x) + MathF.Abs(z.x),
                MathF.Abs(x.y) + MathF.Abs(y.y) + MathF.Abs(z.y),
                MathF.Abs(x.z) + MathF.Abs(y.z) + MathF.Abs(z.z));
        }

        internal static Vector3 CapsuleExtents(Vector3 p1, Vector3 p2, float radius)
        {
            Vector3 h = (p2 - p1) * 0.5f;
            return new Vector3(MathF.Abs(h.x) + radius, MathF.Abs(h.y) + radius, MathF.Abs(h.z) + radius);
        }

        // Ray against an oriented box; false when the origin is inside or the box is beyond maxDistance.
        internal static bool RayBox(Ray ray, Vector3 center, Vector3 halfExtents, Quaternion rotation, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            Quaternion inv = Quaternion.Inverse(rotation);
            Vector3 o = inv * (ray.origin - center), d = inv * ray.direction;
            float tEnter = float.NegativeInfinity, tExit = float.PositiveInfinity;
            int axis = -1;
            float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                float e = halfExtents[i];
                if (MathF.Abs(d[i]) < 1e-12f)
                {
                    if (o[i] < -e || o[i] > e) return false;
                    continue;
                }
                float t1 = (-e - o[i]) / d[i], t2 = (e - o[i]) / d[i];
                float s = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); s = 1f; }
                if (t1 > tEnter) { tEnter = t1; axis = i; sign = s; }
                if (t2 < tExit) tExit = t2;
                if (tEnter > tExit) return false;
            }
            if (axis < 0 || tEnter < 0f || tEnter > maxDistance) return false;
            distance = tEnter;
            Vector3 local = Vector3.zero;
            local[axis] = sign;
            normal = rotation * local;
            return true;
        }

        // Squared distance between a segment and a collider's shape, by alternating closest points.
        internal static float SegmentDistanceSqr(Collider c, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float len2 = ab.sqrMagnitude;
            Vector3 p = (a + b) * 0.5f, q = c.ClosestPoint(p);
            for (int i = 0; i < 8; i++)
            {
                float t = len2 > 1e-12f ? Mathf.Clamp01(Vector3.Dot(q - a, ab) / len2) : 0f;
                p = a + ab * t;
                q = c.ClosestPoint(p);
            }
            return (q - p).sqrMagnitude;
        }

        // First solid collider below a character controller's foot sphere centre that it does not ignore.
        internal static bool GroundProbe(CharacterController self, Vector3 origin, float reach, out RaycastHit hit)
        {
            int layer = self.gameObject.layer;
            foreach (var h in Raycast(new Ray(origin, Vector3.down), reach, Physics.AllLayers, QueryTriggerInteraction.Ignore))
            {
                Collider c = h.collider;
                if (c == self || Physics.GetIgnoreCollision(self, c) || Physics.GetIgnoreLayerCollision(layer, c.gameObject.layer)) continue;
                hit = h;
                return true;
            }
            hit = default;
            return false;
        }
    }
}
