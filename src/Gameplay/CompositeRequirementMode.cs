/*
 * Byte-sized modes for combining requirements: All, Any or Not.
 */
namespace Gameplay
{
    public enum CompositeRequirementMode : byte
    {
        All = 0,
        Any = 1,
        Not = 2
    }
}
