using UnityEngine;

namespace Player
{
    /// <summary>
    /// Optional policy over a physical-item hit's private identity data. Unity's
    /// ordinary RaycastHit.point is the point at which the caller's ray
    /// segment entered the collider this frame (documented on RaycastHit.point);
    /// Player is the single higher-level pickup/drag/push/throw adapter that
    /// captures such a hit and may evaluate this policy.
    /// CreateHit returns false when the hit collider is not an allowed part of
    /// this item, leaving physical idle.
    /// </summary>
    public interface IPhysicalItemHitPolicy
    {
        /// <summary>
        /// Returns false when the collider is not an allowed part of this item; the outputs encode
        /// the hit locally.
        /// </summary>
        bool CreateHit(RaycastHit hit, out ushort id, out Vector3 localPoint);
        /// <summary>
        /// Converts the stored id and local point back into a world point and body for the current
        /// frame.
        /// </summary>
        bool ResolveHit(ushort id, Vector3 localPoint, out Vector3 worldPoint, out Rigidbody body);
    }
}
