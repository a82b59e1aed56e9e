/*
 * Byte flag set of body regions with one bit each, so LeftArm plus RightArm is 12.
 */
using System;
namespace Physical
{
    [Flags]
    public enum DismembermentRegion : byte
    { None = 0, Head = 1, Torso = 2, LeftArm = 4, RightArm = 8, LeftLeg = 16, RightLeg = 32 }
}
