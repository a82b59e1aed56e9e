/*
 * Byte-sized run lifecycle state, with Idle as the zero default.
 */
namespace Gameplay
{
    public enum RunState : byte
    {
        Idle = 0,
        Running = 1,
        Succeeded = 2,
        Failed = 3
    }
}
