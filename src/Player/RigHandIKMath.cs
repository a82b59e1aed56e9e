using Physical;
using UnityEngine;

namespace Player
{
    /// <summary>
    /// The arm chain and grip maths, with nothing of an item or a viewpoint in it.
    /// </summary>
    public static class RigHandIKMath
    {
        /// <summary>
        /// One pass of analytic two-bone IK, applied back through the two rolls it asked for so
        /// the parent bones keep everything the animation did along the bone's own length.
        /// </summary>
        public static void Solve(Transform upper, Transform lower, Transform end, Vector3 target, Vector3 hint, float weight)
        {
            // Lengths are measured from the current pose each call, so any stretch applied
            // beforehand counts.
            Vector3 root = upper.position;
            float upperLength = Vector3.Distance(root, lower.position);
            float lowerLength = Vector3.Distance(lower.position, end.position);

            Vector3 elbow = ElbowPosition(root, target, hint, upperLength, lowerLength, out Vector3 reached);

            // Turns the upper arm so its current elbow lands on the solved elbow, keeping the
            // bone's own twist.
            Quaternion upperRoll = Quaternion.FromToRotation(lower.position - root, elbow - root) * upper.rotation;
            upper.rotation = Quaternion.Slerp(upper.rotation, upperRoll, weight);

            // Runs after the upper arm has moved, so the forearm is aimed from its new position.
            Quaternion lowerRoll = Quaternion.FromToRotation(end.position - lower.position, reached - lower.position) * lower.rotation;
            lower.rotation = Quaternion.Slerp(lower.rotation, lowerRoll, weight);
        }

        public static Vector3 ElbowPosition(Vector3 root, Vector3 target, Vector3 hint, float upperLength, float lowerLength, out Vector3 reached)
        {
            Vector3 toTarget = target - root;
            // Distance kept just inside the reachable band so the cosine below stays defined; too
            // far leaves the hand short of the target.
            float distance = Mathf.Clamp(toTarget.magnitude, Mathf.Abs(upperLength - lowerLength) + 0.0001f, upperLength + lowerLength - 0.0001f);
            // A target on the shoulder has no direction, so forward is used.
            Vector3 direction = toTarget.sqrMagnitude > 1e-8f ? toTarget.normalized : Vector3.forward;
            reached = root + direction * distance;

            // Law of cosines: the cosine of the shoulder angle. With both bones 0.3 and distance
            // 0.3, it is 0.5, a 60 degree bend.
            float along = Mathf.Clamp((upperLength * upperLength + distance * distance - lowerLength * lowerLength) / (2f * upperLength * distance), -1f, 1f);

            Vector3 outward = Vector3.ProjectOnPlane(hint - root, direction);
            // When the hint lies on the reach line, the elbow falls down instead, then to the
            // right.
            if (outward.sqrMagnitude < 1e-8f) { outward = Vector3.ProjectOnPlane(Vector3.down, direction); }
            if (outward.sqrMagnitude < 1e-8f) { outward = Vector3.ProjectOnPlane(Vector3.right, direction); }

            return root + direction * (along * upperLength) + outward.normalized * (Mathf.Sqrt(1f - along * along) * upperLength);
        }

        /// <summary>
        /// Rotation aiming one direction at a target and the second as near the second target as
        /// that permits.
        /// </summary>
        public static Quaternion AlignAxes(Vector3 primaryLocal, Vector3 secondaryLocal, Vector3 primaryWorld, Vector3 secondaryWorld)
        {
            // A zero aim vector gives no rotation at all.
            if (primaryLocal.sqrMagnitude < 1e-8f || primaryWorld.sqrMagnitude < 1e-8f) { return Quaternion.identity; }

            Vector3 localRoll = Vector3.ProjectOnPlane(secondaryLocal, primaryLocal);
            Vector3 worldRoll = Vector3.ProjectOnPlane(secondaryWorld, primaryWorld);
            // If the second axis is parallel to the first, up then right is used for the roll.
            if (localRoll.sqrMagnitude < 1e-8f) { localRoll = Vector3.ProjectOnPlane(Vector3.up, primaryLocal); }
            if (localRoll.sqrMagnitude < 1e-8f) { localRoll = Vector3.ProjectOnPlane(Vector3.right, primaryLocal); }
            if (worldRoll.sqrMagnitude < 1e-8f) { worldRoll = Vector3.ProjectOnPlane(Vector3.up, primaryWorld); }
            if (worldRoll.sqrMagnitude < 1e-8f) { worldRoll = Vector3.ProjectOnPlane(Vector3.right, primaryWorld); }

            // Maps the local frame to identity, then identity to the world frame.
            return Quaternion.LookRotation(primaryWorld, worldRoll) * Quaternion.Inverse(Quaternion.LookRotation(primaryLocal, localRoll));
        }

        /// <summary>
        /// The two axes an item is gripped by, worked out from its mesh bounds alone.
        ///
        /// <para>For a balanced pose its length is the item's visual up. For every other pose it is
        /// its own long extent, pointing away from the half the grip point lies on.</para>
        ///
        /// <para>Its flat direction is the thinnest of the bound extents across that length, never
        /// the item's <code>VisualUpLocal</code>.</para>
        /// </summary>
        public static void ItemAxes(Vector3 min, Vector3 max, Vector3 grip, HandCarryPose pose, Vector3 upLocal,
            out Vector3 length, out Vector3 flat)
        {
            Vector3 size = max - min;
            Vector3 centre = (min + max) * 0.5f;
            // Index of the largest extent; ties favour x, then y.
            int lengthAxis = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;

            if (pose == HandCarryPose.Balanced) { length = upLocal.normalized; }
            else
            {
                length = Vector3.zero;
                // Points from the grip towards the far end; a grip exactly on the centre points
                // the positive way.
                length[lengthAxis] = grip[lengthAxis] <= centre[lengthAxis] ? 1f : -1f;
            }

            int flatAxis = -1;
            for (int axis = 0; axis < 3; axis++)
            {
                Vector3 probe = Vector3.zero;
                probe[axis] = 1f;
                // Skips any axis within about 45 degrees of the length.
                if (Mathf.Abs(Vector3.Dot(probe, length)) > 0.7f) { continue; }
                if (flatAxis < 0 || size[axis] < size[flatAxis]) { flatAxis = axis; }
            }

            flat = Vector3.zero;
            // If every axis was skipped, z is the flat side.
            flat[flatAxis < 0 ? 2 : flatAxis] = 1f;
        }
    }
}
