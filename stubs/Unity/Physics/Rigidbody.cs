// Stand-in for the Unity engine (physics module): Rigidbody keeps what is set on it; the step in Simulation.cs moves it by velocity and gravity.
using System;

namespace UnityEngine
{
    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0,
        FreezePositionX = 2,
        FreezePositionY = 4,
        FreezePositionZ = 8,
        FreezeRotationX = 16,
        FreezeRotationY = 32,
        FreezeRotationZ = 64,
        FreezePosition = FreezePositionX | FreezePositionY | FreezePositionZ,
        FreezeRotation = FreezeRotationX | FreezeRotationY | FreezeRotationZ,
        FreezeAll = FreezePosition | FreezeRotation,
    }

    public enum RigidbodyInterpolation { None = 0, Interpolate = 1, Extrapolate = 2 }

    public enum CollisionDetectionMode { Discrete = 0, Continuous = 1, ContinuousDynamic = 2, ContinuousSpeculative = 3 }

    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    public class Rigidbody : Component
    {
        private Vector3 m_LinearVelocity;
        private Vector3 m_AngularVelocity;
        private float m_Mass = 1f;
        private bool m_Sleeping;

        public Rigidbody() { Simulation.Hook(); }

        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public bool detectCollisions { get; set; } = true;
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public float maxAngularVelocity { get; set; } = 7f;
        public float maxDepenetrationVelocity { get; set; } = 1e32f;
        public int solverIterations { get; set; } = 6;
        public int solverVelocityIterations { get; set; } = 1;
        public RigidbodyConstraints constraints { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        /// <summary>
        /// The center of mass starts at the transform's origin and is never worked out from the
        /// colliders here, unlike Unity, which derives it from the attached colliders until it is
        /// set.
        /// </summary>
        public Vector3 centerOfMass { get; set; }

        public float mass
        {
            get => m_Mass;
            set => m_Mass = MathF.Max(1e-7f, value);
        }

        public Vector3 linearVelocity
        {
            get => m_LinearVelocity;
            set { m_LinearVelocity = value; if (value != Vector3.zero) m_Sleeping = false; }
        }

        public Vector3 angularVelocity
        {
            get => m_AngularVelocity;
            set { m_AngularVelocity = value; if (value != Vector3.zero) m_Sleeping = false; }
        }

        // The body's pose is its transform's pose.
        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        public Quaternion rotation
        {
            get => transform.rotation;
            set => transform.rotation = value;
        }

        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);

        /// <summary>
        /// The transform is moved at once, unlike Unity, which carries out the move during the next
        /// physics step.
        /// </summary>
        public void MovePosition(Vector3 position) { transform.position = position; m_Sleeping = false; }
        public void MoveRotation(Quaternion rot) { transform.rotation = rot; m_Sleeping = false; }

        public void WakeUp() => m_Sleeping = false;
        public bool IsSleeping() => m_Sleeping;

        public Vector3 GetPointVelocity(Vector3 worldPoint) =>
            m_LinearVelocity + Vector3.Cross(m_AngularVelocity, worldPoint - worldCenterOfMass);

        // Velocity change that a force applies over one fixed step, by mode.
        private Vector3 DeltaV(Vector3 force, ForceMode mode) => mode switch
        {
            ForceMode.Force => force / m_Mass * Time.fixedDeltaTime,
            ForceMode.Acceleration => force * Time.fixedDeltaTime,
            ForceMode.Impulse => force / m_Mass,
            _ => force,
        };

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            // The velocity changes at once, unlike Unity, which gathers added forces and applies
            // them in the next physics step, so the velocity read right after the call is
            // unchanged there.
            linearVelocity = m_LinearVelocity + DeltaV(force, mode);
        }

        // Inertia is taken as the mass about every axis.
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            angularVelocity = m_AngularVelocity + DeltaV(torque, mode);
        }

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode);
        }

        public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius, float upwardsModifier = 0f, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            Vector3 com = worldCenterOfMass;
            Vector3 origin = explosionPosition - Vector3.up * upwardsModifier;
            Vector3 dir = com - origin;
            float dist = dir.magnitude;
            if (explosionRadius > 0f && Vector3.Distance(com, explosionPosition) > explosionRadius) return;
            float falloff = explosionRadius > 0f ? 1f - Mathf.Clamp01(dist / explosionRadius) : 1f;
            Vector3 n = dist > 1e-6f ? dir / dist : Vector3.up;
            AddForce(n * (explosionForce * falloff), mode);
        }

        // Sweeps the bounds of this body's colliders along direction against the other colliders.
        public bool SweepTest(Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            var own = GetComponentsInChildren<Collider>();
            bool any = false;
            Bounds b = default;
            foreach (var c in own)
            {
                if (!c.IsQueryable || c.attachedRigidbody != this || c.isTrigger) continue;
                if (!any) { b = c.bounds; any = true; }
                else b.Encapsulate(c.bounds);
            }
            if (!any) return false;
            var hits = PhysicsQuery.Sweep(b.center, b.extents, direction, maxDistance, Physics.AllLayers, queryTriggerInteraction, true, own);
            if (hits.Count == 0) return false;
            hitInfo = hits[0];
            return true;
        }
    }
}
