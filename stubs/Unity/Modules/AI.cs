// Stand-in for UnityEngine.AI: the nav mesh is the tops of the static colliders (those a bake would see: no body, no
// character, no agent) wider than an agent, as a bake erodes the walkable area by the agent's radius; agents walk
// straight to their destination, paths are straight lines.
using System;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete = 0, PathPartial = 1, PathInvalid = 2 }

    public struct NavMeshHit
    {
        public Vector3 position;
        public Vector3 normal;
        public float distance;
        public int mask;
        public bool hit;
    }

    public struct NavMeshQueryFilter
    {
        public int agentTypeID { get; set; }
        public int areaMask { get; set; }
    }

    public sealed class NavMeshPath
    {
        internal Vector3[] points = new Vector3[0];
        public Vector3[] corners => (Vector3[])points.Clone();
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        // The bake's agent radius, the agent's own default.
        const float AgentRadius = 0.5f;

        // The nearest point on the nav mesh: the walkable floor below the point (a few cm of slack above), within maxDistance.
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            if (maxDistance < 0f) return false;
            // Only points on the straight line down from sourcePosition are found, and areaMask is
            // just copied into the hit, while Unity's SamplePosition searches all around within
            // maxDistance and keeps to the areas in the mask.
            foreach (var floor in PhysicsQuery.Raycast(new Ray(sourcePosition + Vector3.up * .05f, Vector3.down), maxDistance + .05f,
                Physics.AllLayers, QueryTriggerInteraction.Ignore))
            {
                var c = floor.collider;
                if (c.attachedRigidbody || c is CharacterController || c.GetComponentInParent<NavMeshAgent>()
                    || Mathf.Min(c.bounds.size.x, c.bounds.size.z) <= 2f * AgentRadius) continue;
                hit = new NavMeshHit { position = floor.point, normal = Vector3.up, distance = Vector3.Distance(sourcePosition, floor.point),
                    mask = areaMask, hit = true };
                return true;
            }
            return false;
        }

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter) =>
            SamplePosition(sourcePosition, out hit, maxDistance, filter.areaMask);

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            // areaMask is ignored here, while Unity limits the path to those areas and can fail or
            // return a partial path.
            path.points = new[] { sourcePosition, targetPosition };
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        public float speed = 3.5f;
        public float acceleration = 8f;
        public float angularSpeed = 120f;
        public float radius = 0.5f;
        public float height = 2f;
        public float baseOffset;
        public int agentTypeID;
        public int areaMask = NavMesh.AllAreas;
        public float stoppingDistance;
        public bool updatePosition = true;
        public bool updateRotation = true;
        public bool isStopped;

        Vector3 destination_;
        bool hasPath_;
        Vector3 velocity_;
        Vector3? simulated;

        public bool isOnNavMesh => isActiveAndEnabled;
        /// <summary>
        /// pathPending is always false here and pathStatus always PathComplete, while in Unity a
        /// requested path may take frames to compute and may end partial or invalid.
        /// </summary>
        public bool pathPending => false;
        public bool hasPath => hasPath_;
        public NavMeshPathStatus pathStatus => NavMeshPathStatus.PathComplete;
        public Vector3 destination { get => destination_; set => SetDestination(value); }
        public Vector3 velocity { get => velocity_; set => velocity_ = value; }
        public Vector3 desiredVelocity => hasPath_ && !isStopped && remainingDistance > stoppingDistance
            ? (destination_ - nextPosition).normalized * speed : Vector3.zero;

        // Where the agent's simulation is: the transform unless updatePosition is off.
        public Vector3 nextPosition
        {
            get => updatePosition || simulated == null ? transform.position : simulated.Value;
            set => simulated = value;
        }

        public float remainingDistance => hasPath_ ? Vector3.Distance(nextPosition, destination_) : 0f;

        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh) return false;
            destination_ = target;
            hasPath_ = true;
            return true;
        }

        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path) =>
            NavMesh.CalculatePath(nextPosition, targetPosition, areaMask, path);

        public bool Warp(Vector3 newPosition)
        {
            // Only a disabled agent fails here, while Unity's Warp also returns false when the new
            // position is not near the nav mesh.
            if (!isActiveAndEnabled) return false;
            transform.position = newPosition;
            simulated = newPosition;
            ResetPath();
            velocity_ = Vector3.zero;
            return true;
        }

        public void ResetPath() => hasPath_ = false;

        // Straight-line motion at full speed, stopping at stoppingDistance from the destination.
        void Update()
        {
            float dt = Time.deltaTime;
            var from = nextPosition;
            if (!hasPath_ || isStopped || dt <= 0f)
            {
                if (!hasPath_ || isStopped) velocity_ = Vector3.zero;
                simulated = from;
                return;
            }
            var toTarget = destination_ - from;
            float distance = toTarget.magnitude;
            // acceleration is never read, so the agent moves at full speed from its first frame
            // and stops without slowing, unlike Unity's agent, which speeds up and brakes by it.
            float step = Math.Min(speed * dt, Math.Max(0f, distance - stoppingDistance));
            if (step <= 0f)
            {
                velocity_ = Vector3.zero;
                simulated = from;
                return;
            }
            var direction = toTarget / distance;
            var next = from + direction * step;
            velocity_ = direction * (step / dt);
            simulated = next;
            if (updatePosition) transform.position = next;
            var flat = new Vector3(direction.x, 0f, direction.z);
            if (updateRotation && flat.sqrMagnitude > 1e-6f)
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(flat), angularSpeed * dt);
        }
    }

    public class NavMeshObstacle : Behaviour { }
}
