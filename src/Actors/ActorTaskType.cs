/*
 * Byte-sized kinds of task an actor can run, with None as the zero default.
 */
namespace Actors
{
    public enum ActorTaskType : byte
    {
        None = 0,
        GoTo = 1,
        Wait = 2,
        Sit = 3,
        LookAt = 4,
        Follow = 5,
        Flee = 6,
        Leave = 7
    }
}
