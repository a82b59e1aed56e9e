/*
 * Byte-sized ways a timer requirement reads time: elapsed or remaining.
 */
namespace Gameplay
{
    public enum TimerRequirementMode : byte
    {
        ElapsedAtLeast = 0,
        RemainingAtMost = 1
    }
}
