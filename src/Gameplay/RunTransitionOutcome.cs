/*
 * Byte-sized result of a run transition: a phase change, success or failure.
 */
namespace Gameplay
{
    public enum RunTransitionOutcome : byte
    {
        Phase = 0,
        Success = 1,
        Failure = 2
    }
}
