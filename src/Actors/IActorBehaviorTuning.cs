namespace Actors
{
    /// <summary>
    /// Runtime-safe tuning exposed to ECS without resolving concrete logical
    /// components outside the owning ActorFramework assembly.
    /// </summary>
    public interface IActorBehaviorTuning
    {
        /// <summary>
        /// False means no flee tuning, and the out values should then be ignored.
        /// </summary>
        bool TryGetFleeTuning(out float awarenessThreshold, out float fleeDistance);
    }
}
