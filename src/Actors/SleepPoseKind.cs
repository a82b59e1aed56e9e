namespace Actors
{
    /// <summary>
    /// How an actor is visually handled while asleep. Bed lies the actor on
    /// its back on its key's bed; freshly-deep-slept guest actors stay stand-
    /// ing while the keeper decides whether to transfer someone to a bed;
    /// Collapse covers the explorer-side knockout (rest-site fade, slinger/
    /// rescue) that predates the inn's sit/bed logic.
    /// </summary>
    public enum SleepPoseKind : byte
    {
        /// <summary>
        /// None at zero means a default actor has no sleep pose handling.
        /// </summary>
        None = 0,
        Bed = 1,
        /// <summary>
        /// Collapse is the explorer-side knockout, separate from the inn's bed pose.
        /// </summary>
        Collapse = 2
    }
}
