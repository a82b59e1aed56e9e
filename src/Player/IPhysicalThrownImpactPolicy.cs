using UnityEngine;
namespace Player
{
    /// <summary>
    /// Optional completion contract owned by a server held-throw driver. Collision handling does not
    /// know what a held item means; the driver resolving the impact may ask a policy to suppress its
    /// generic transfer or supersede its default force. Implementations must not couple to ECS.
    /// </summary>
    public interface IPhysicalThrownImpactPolicy
    {
        /// <summary>Return true to suppress the generic owner-to-struck transfer.</summary>
        bool ResolveThrownImpact(Collision collision);
    }
}
