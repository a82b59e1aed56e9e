/*
 * Byte-sized phases of a Lorrenix run, with AtNassau as the zero default.
 */
namespace Lorrenix
{
    public enum LorrenixPhase : byte
    {
        AtNassau = 0,
        Loading = 1,
        Transitioning = 2,
        Sailing = 3,
        Delivering = 4,
        Settled = 5,
        Returning = 6
    }
}
