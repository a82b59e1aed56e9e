using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace DwarfInn
{
    // A place a guest will not step into. Following walks a guest behind the runner and otherwise their route is
    // the ordinary lifecycle's own, and neither knows that part of the inn is the closed bar.
    public sealed class GuestFollowBoundary : MonoBehaviour
    {
        [SerializeField] private Vector3 size = Vector3.one;

        // A planar half-space rather than a box: everything on the positive local z side is inside.
        [SerializeField] private bool halfSpace;
        [SerializeField] private Vector3 waitingLocal;
        private static readonly List<GuestFollowBoundary> Active = new();

        private void OnEnable()
        {
            if (!Active.Contains(this)) Active.Add(this);
        }

        private void OnDisable() => Active.Remove(this);

        public bool Contains(Vector3 point) => ContainsLocal(transform.InverseTransformPoint(point), size, halfSpace);
        public static bool ContainsLocal(Vector3 local, Vector3 extents, bool plane)
        {
            // The box test is flat: height (y) is never checked, so the zone extends infinitely up
            // and down.
            return plane ? local.z >= 0f :
                Mathf.Abs(local.x) <= extents.x * 0.5f && Mathf.Abs(local.z) <= extents.z * 0.5f;
        }

        // Path corners must also be tested as a swept segment: otherwise a straight path to a legitimate guest spot
        // can pass through the bar while both of its ends are outside.
        public static bool SegmentEnters(Vector3 a, Vector3 b, Vector3 extents, bool plane)
        {
            if (ContainsLocal(a, extents, plane) || ContainsLocal(b, extents, plane)) return true;
            if (plane) return false;
            Vector3 direction = b - a;
            float enter = 0f;
            float leave = 1f;
            // This is a slab test on x and z only (axis 0 and 2), matching the flat containment
            // test. The segment is clipped to the range from 0 to 1.
            for (int axis = 0; axis < 3; axis += 2)
            {
                float half = extents[axis] * 0.5f;
                if (Mathf.Abs(direction[axis]) < 0.00001f)
                {
                    // A segment parallel to a slab that lies outside it can never enter.
                    if (Mathf.Abs(a[axis]) > half) return false;
                    continue;
                }
                float first = (-half - a[axis]) / direction[axis];
                float second = (half - a[axis]) / direction[axis];
                enter = Mathf.Max(enter, Mathf.Min(first, second));
                leave = Mathf.Min(leave, Mathf.Max(first, second));
                if (enter > leave) return false;
            }
            return true;
        }
        public static bool RestrictDestination(NavMeshAgent agent, Vector3 requested, NavMeshPath path, out Vector3 destination)
        {
            destination = requested;
            if (!agent || !agent.enabled || !agent.isOnNavMesh) return false;
            // The path object passed in is overwritten, and it is overwritten again if a waiting
            // spot is tried.
            agent.CalculatePath(requested, path);
            Vector3[] corners = path.corners;

            // Destination-only checks are wrong at corners: a legitimate door target can have a clear endpoint while the route turns through the bar. Every outgoing corner must also be outside these boundaries.

            foreach (GuestFollowBoundary barrier in Active)
            {
                if (!barrier || !barrier.isActiveAndEnabled) continue;
                bool blocked = barrier.Contains(requested);
                // The test starts at corner 1 so each pair of consecutive corners forms one
                // segment.
                for (int corner = 1; !blocked && corner < corners.Length; corner++)
                {
                    blocked = SegmentEnters(barrier.transform.InverseTransformPoint(corners[corner - 1]),
                        barrier.transform.InverseTransformPoint(corners[corner]), barrier.size, barrier.halfSpace);
                }
                if (!blocked) continue;
                Vector3 waiting = barrier.transform.TransformPoint(barrier.waitingLocal);
                // The waiting spot is snapped within 0.75 m and must itself be outside the
                // boundary that blocked the guest.
                if (NavMesh.SamplePosition(waiting, out NavMeshHit standing, 0.75f, agent.areaMask) && !barrier.Contains(standing.position))
                {
                    agent.CalculatePath(standing.position, path);
                    Vector3[] waitingPath = path.corners;
                    bool waitingClear = path.status == NavMeshPathStatus.PathComplete;
                    foreach (GuestFollowBoundary other in Active)
                    {
                        if (!other) continue;
                        // The route to the waiting spot is checked against every boundary, not
                        // only the one that blocked. If any boundary rejects it, the guest stays
                        // where they are.
                        if (other.Contains(standing.position)) waitingClear = false;
                        for (int corner = 1; waitingClear && corner < waitingPath.Length; corner++)
                        {
                            if (SegmentEnters(other.transform.InverseTransformPoint(waitingPath[corner - 1]),
                                other.transform.InverseTransformPoint(waitingPath[corner]), other.size, other.halfSpace))
                                waitingClear = false;
                        }
                    }
                    destination = waitingClear ? standing.position : agent.transform.position;
                }
                else destination = agent.transform.position;
                // Only the first blocking boundary decides the outcome. True means the destination
                // was changed, even when it is now the guest's current position.
                return true;
            }
            return false;
        }
    }
}
