using UnityEngine;

namespace Player
{
    /// <summary>
    /// Authored velocity at a world anchor, resolved through world-space angular
    /// velocity and a world radius. Replaces undefined global localPosition for a
    /// rotating/moving root.
    /// </summary>
    public interface IMovingSurfaceVelocity
    {
        /// <summary>
        /// Velocity at a world point, from world angular velocity and radius.
        /// </summary>
        Vector3 PointVelocity(Vector3 world);
    }
}
