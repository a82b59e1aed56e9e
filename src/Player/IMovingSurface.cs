using UnityEngine;

namespace Player
{
    /// <summary>
    /// Rigidbody AND transform. Rigidbody alone is insufficient: static AABB
    /// widening would admit unrelated overlaps, and a BoxCollider is not a
    /// Rigidbody. Required-not-cast.
    /// </summary>
    public interface IMovingSurface
    {
        /// <summary>
        /// Required, not cast; a Rigidbody alone is insufficient.
        /// </summary>
        Transform SurfaceTransform { get; }
    }
}
