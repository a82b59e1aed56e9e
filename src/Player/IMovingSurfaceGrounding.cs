using UnityEngine;

namespace Player
{
    /// <summary>
    /// World-up-relative gating only, with the same policy-supplied 45 degree
    /// world-up cosine threshold as support. Never compared against transform.up or a moving
    /// owner's local axis, and never influences how far the authored transform
    /// has travelled.
    /// </summary>
    public interface IMovingSurfaceGrounding
    {
        /// <summary>
        /// Compared only against world up with the 45 degree cosine threshold, never local axes.
        /// </summary>
        Vector3 GroundNormal { get; }
    }
}
