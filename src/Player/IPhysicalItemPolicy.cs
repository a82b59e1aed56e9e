using UnityEngine;

namespace Player
{
    /// <summary>
    /// Optional refusal reason on a PhysicalItem, consulted before idle claims
    /// ownership. Absent policy means ordinary physical interaction. A policy
    /// case never becomes pending.
    /// </summary>
    public interface IPhysicalItemPolicy
    {
        /// <summary>
        /// False refuses pickup with a reason; a refusal never becomes pending.
        /// </summary>
        bool CanPickup(out string reason);
        /// <summary>
        /// Consulted before idle claims ownership.
        /// </summary>
        bool RecoverSupport { get; }
        /// <summary>
        /// Velocity to apply on release at the given position.
        /// </summary>
        Vector3 ReleaseVelocity(Vector3 position);
    }
}
