/*
 * Byte-sized outcome codes for an actor task: success, failure, cancellation or unreachable.
 */
namespace Actors
{
    public enum ActorTaskResult : byte
    {
        Succeeded = 0,
        Failed = 1,
        Cancelled = 2,
        Unreachable = 3
    }
}
