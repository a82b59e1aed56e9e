using System;

namespace Actors
{
    /// <summary>
    /// Independent actor availability restraints. Applying a flag never alters a severed or
    /// otherwise absent limb: it only prevents the actor from using the capability.
    /// </summary>
    [Flags]
    public enum RestraintFlags : byte
    {
        /// <summary>
        /// Flags combine; a restraint blocks a capability and never removes a limb.
        /// </summary>
        None = 0,
        Hands = 1 << 0,
        Feet = 1 << 1,
        /// <summary>
        /// Silenced restrains speech only; hands and feet stay usable.
        /// </summary>
        Silenced = 1 << 2
    }
}
