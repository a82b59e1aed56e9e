using UnityEngine;

namespace Player
{
    /// <summary>
    /// Optional reaction to a serialized actor knockdown. `impulse` is the
    /// actual authored speed multiplied by its explicit 1/delta correction,
    /// never a per-tick velocity delta. Player dispatches before falling back
    /// to identity transfer or item release and never names a policy type.
    /// </summary>
    public interface IPlayerKnockdownPolicy
    {
        /// <summary>
        /// The impulse is speed times 1/delta, not a per-tick delta; false falls back to the
        /// default handling.
        /// </summary>
        bool TryHandleKnockdown(Vector3 impulse);
    }
}
