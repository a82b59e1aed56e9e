/*
 * Byte-sized requirement outcome, with Pending as the zero default.
 */
namespace Gameplay
{
    public enum RequirementResult : byte
    {
        Pending = 0,
        Met = 1,
        Failed = 2
    }
}
