/*
 * Byte-sized cause of a run transition, with Manual as the zero default.
 */
namespace Gameplay
{
    public enum RunTransitionTrigger : byte
    {
        Manual = 0,
        TimerExpired = 1,
        ObjectivesMet = 2,
        ObjectivesFailed = 3
    }
}
