// Stand-in for the Unity engine (physics module): hit and contact records.
using System;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct RaycastHit
    {
        private Vector3 m_Point;
        private Vector3 m_Normal;
        private float m_Distance;
        private Collider m_Collider;

        internal RaycastHit(Collider collider, Vector3 point, Vector3 normal, float distance)
        {
            m_Collider = collider;
            m_Point = point;
            m_Normal = normal;
            m_Distance = distance;
        }

        public Vector3 point { get => m_Point; set => m_Point = value; }
        public Vector3 normal { get => m_Normal; set => m_Normal = value; }
        public float distance { get => m_Distance; set => m_Distance = value; }
        public Collider collider => m_Collider;
        public Rigidbody rigidbody => m_Collider ? m_Collider.attachedRigidbody : null;

        // The body's transform when the collider has one, else the collider's.
        public Transform transform
        {
            get
            {
                Rigidbody body = rigidbody;
                if (body) return body.transform;
                return m_Collider ? m_Collider.transform : null;
            }
        }
    }

    public struct ContactPoint
    {
        private Vector3 m_Point;
        private Vector3 m_Normal;

        internal ContactPoint(Vector3 point, Vector3 normal) { m_Point = point; m_Normal = normal; }

        public Vector3 point => m_Point;
        public Vector3 normal => m_Normal;
    }

    // What the physics step (Simulation) hands to OnCollisionEnter/Stay; a handler can also be given one built by hand.
    public class Collision
    {
        private readonly ContactPoint[] m_Contacts;

        public Collision() : this(null, Vector3.zero, Vector3.zero, null) { }

        public Collision(Collider collider, Vector3 relativeVelocity, Vector3 impulse, ContactPoint[] contacts)
        {
            this.collider = collider;
            this.relativeVelocity = relativeVelocity;
            this.impulse = impulse;
            m_Contacts = contacts ?? Array.Empty<ContactPoint>();
        }

        public Collider collider { get; }
        public Vector3 relativeVelocity { get; }
        public Vector3 impulse { get; }
        public Rigidbody rigidbody => collider ? collider.attachedRigidbody : null;
        public int contactCount => m_Contacts.Length;

        public ContactPoint GetContact(int index)
        {
            if ((uint)index >= (uint)m_Contacts.Length) throw new ArgumentOutOfRangeException(nameof(index));
            return m_Contacts[index];
        }
    }

    /// <summary>
    /// Nothing sets these properties, so collider is null and the vectors are zero on any instance,
    /// unlike Unity, which fills them for each hit during CharacterController.Move.
    /// </summary>
    public class ControllerColliderHit
    {
        public Collider collider { get; }
        public Vector3 point { get; }
        public Vector3 normal { get; }
        public Vector3 moveDirection { get; }
    }

    public struct PhysicsScene : IEquatable<PhysicsScene>
    {
        private int m_Handle;
        public bool Equals(PhysicsScene other) => m_Handle == other.m_Handle;
        public override bool Equals(object obj) => obj is PhysicsScene s && Equals(s);
        public override int GetHashCode() => m_Handle;
    }

    // Contact modification is never raised here (no solver); the pair type exists for the handlers' signatures.
    public struct ModifiableContactPair
    {
        private EntityId m_Collider;
        private EntityId m_OtherCollider;
        private int m_ContactCount;
        private bool[] m_Ignored;

        public EntityId colliderEntityId => m_Collider;
        public EntityId otherColliderEntityId => m_OtherCollider;
        public int contactCount => m_ContactCount;
        public void IgnoreContact(int i) { if (m_Ignored != null && (uint)i < (uint)m_Ignored.Length) m_Ignored[i] = true; }
    }
}
