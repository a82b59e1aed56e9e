// Stand-in for the Unity engine (physics module): colliders as shapes for queries (box and sphere exact, others by bounds); contacts by bounds come from the step in Simulation.cs.
using System;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public float contactOffset { get; set; } = 0.01f;
        /// <summary>
        /// Stored only; nothing here raises contact modification for it, unlike Unity.
        /// </summary>
        public bool hasModifiableContacts { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }

        public Collider()
        {
            Simulation.Hook();
            PhysicsQuery.Made.Add(this);
        }

        public Rigidbody attachedRigidbody => gameObject ? GetComponentInParent<Rigidbody>(true) : null;

        // Unity gives empty bounds for a disabled or inactive collider.
        public Bounds bounds => IsQueryable ? ShapeBounds(transform.position, transform.rotation) : default;

        internal bool IsQueryable => this && enabled && gameObject && gameObject.activeInHierarchy;

        // World-space axis-aligned bounds of the shape placed at the given pose (the transform's scale is kept).
        internal virtual Bounds ShapeBounds(Vector3 position, Quaternion rotation) => new(position, Vector3.zero);

        // Ray against the shape; a ray starting inside reports nothing, as in Unity.
        internal virtual bool RaycastShape(Ray ray, float maxDistance, out float distance, out Vector3 normal) =>
            PhysicsQuery.RayBox(ray, bounds.center, bounds.extents, Quaternion.identity, maxDistance, out distance, out normal);

        internal virtual Vector3 ClosestPointShape(Vector3 position) => bounds.ClosestPoint(position);

        public Vector3 ClosestPoint(Vector3 position) => IsQueryable ? ClosestPointShape(position) : position;

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!IsQueryable || !RaycastShape(ray, maxDistance, out float d, out Vector3 n)) return false;
            hitInfo = new RaycastHit(this, ray.GetPoint(d), n, d);
            return true;
        }

        internal Vector3 WorldScale => transform.lossyScale;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        private Vector3 WorldHalfExtents
        {
            get
            {
                Vector3 e = Vector3.Scale(size * 0.5f, WorldScale);
                return new Vector3(MathF.Abs(e.x), MathF.Abs(e.y), MathF.Abs(e.z));
            }
        }

        internal override Bounds ShapeBounds(Vector3 position, Quaternion rotation)
        {
            Vector3 c = position + rotation * Vector3.Scale(center, WorldScale);
            return new Bounds(c, PhysicsQuery.RotatedExtents(WorldHalfExtents, rotation) * 2f);
        }

        internal override bool RaycastShape(Ray ray, float maxDistance, out float distance, out Vector3 normal)
        {
            Quaternion rot = transform.rotation;
            Vector3 c = transform.position + rot * Vector3.Scale(center, WorldScale);
            return PhysicsQuery.RayBox(ray, c, WorldHalfExtents, rot, maxDistance, out distance, out normal);
        }

        internal override Vector3 ClosestPointShape(Vector3 position)
        {
            Quaternion rot = transform.rotation;
            Vector3 c = transform.position + rot * Vector3.Scale(center, WorldScale);
            Vector3 e = WorldHalfExtents;
            Vector3 local = Quaternion.Inverse(rot) * (position - c);
            local = new Vector3(Math.Clamp(local.x, -e.x, e.x), Math.Clamp(local.y, -e.y, e.y), Math.Clamp(local.z, -e.z, e.z));
            return c + rot * local;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        private float WorldRadius
        {
            get
            {
                Vector3 s = WorldScale;
                return MathF.Abs(radius) * MathF.Max(MathF.Abs(s.x), MathF.Max(MathF.Abs(s.y), MathF.Abs(s.z)));
            }
        }

        private Vector3 WorldCenter => transform.position + transform.rotation * Vector3.Scale(center, WorldScale);

        internal override Bounds ShapeBounds(Vector3 position, Quaternion rotation)
        {
            float r = WorldRadius;
            return new Bounds(position + rotation * Vector3.Scale(center, WorldScale), new Vector3(r, r, r) * 2f);
        }

        internal override bool RaycastShape(Ray ray, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            Vector3 c = WorldCenter;
            float r = WorldRadius;
            Vector3 oc = ray.origin - c;
            float cc = Vector3.Dot(oc, oc) - r * r;
            if (cc <= 0f) return false;
            float b = Vector3.Dot(oc, ray.direction);
            float disc = b * b - cc;
            if (b > 0f || disc < 0f) return false;
            float t = -b - MathF.Sqrt(disc);
            if (t > maxDistance) return false;
            distance = t;
            normal = (ray.GetPoint(t) - c).normalized;
            return true;
        }

        internal override Vector3 ClosestPointShape(Vector3 position)
        {
            Vector3 c = WorldCenter;
            Vector3 d = position - c;
            float r = WorldRadius;
            return d.sqrMagnitude <= r * r ? position : c + d.normalized * r;
        }
    }

    // Only named by type tests; a terrain has no shape here.
    public class TerrainCollider : Collider { }

    [Flags]
    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public class CharacterController : Collider
    {
        private bool m_Grounded;

        public Vector3 center { get; set; }
        public float height { get; set; } = 2f;
        public float radius { get; set; } = 0.5f;
        public float skinWidth { get; set; } = 0.08f;
        public bool isGrounded => m_Grounded;
        public Vector3 velocity { get; private set; }
        public CollisionFlags collisionFlags { get; private set; }

        private float WorldRadius
        {
            get
            {
                Vector3 s = WorldScale;
                return radius * MathF.Max(MathF.Abs(s.x), MathF.Abs(s.z));
            }
        }

        private float WorldHalfSegment => MathF.Max(0f, height * 0.5f * MathF.Abs(WorldScale.y) - WorldRadius);

        internal override Bounds ShapeBounds(Vector3 position, Quaternion rotation)
        {
            Vector3 c = position + rotation * Vector3.Scale(center, WorldScale);
            Vector3 axis = rotation * Vector3.up * WorldHalfSegment;
            float r = WorldRadius;
            return new Bounds(c, (new Vector3(MathF.Abs(axis.x), MathF.Abs(axis.y), MathF.Abs(axis.z)) + new Vector3(r, r, r)) * 2f);
        }

        // Moves by the motion; horizontal motion is free, downward motion stops on the first collider below.
        public CollisionFlags Move(Vector3 motion)
        {
            if (!IsQueryable) return CollisionFlags.None;
            Transform t = transform;
            Vector3 start = t.position;
            CollisionFlags flags = CollisionFlags.None;
            t.position = start + new Vector3(motion.x, 0f, motion.z);
            m_Grounded = false;
            if (motion.y <= 0f)
            {
                float r = WorldRadius;
                Vector3 c = t.position + t.rotation * Vector3.Scale(center, WorldScale);
                Vector3 foot = c - Vector3.up * WorldHalfSegment;
                float fall = -motion.y;
                float reach = r + fall + skinWidth;
                if (PhysicsQuery.GroundProbe(this, foot, reach, out RaycastHit hit))
                {
                    float gap = hit.distance - r;
                    float drop = MathF.Min(fall, gap);
                    t.position += Vector3.down * drop;
                    m_Grounded = true;
                    flags |= CollisionFlags.Below;
                }
                else t.position += Vector3.up * motion.y;
            }
            else t.position += Vector3.up * motion.y;
            // Only None or Below ever results and no OnControllerColliderHit message is sent,
            // unlike Unity, whose Move blocks on walls and ceilings, reports Sides and Above and
            // messages each collider it hits.
            collisionFlags = flags;
            float dt = Time.deltaTime;
            velocity = dt > 0f ? (t.position - start) / dt : Vector3.zero;
            return flags;
        }
    }
}
