namespace Interaction
{
    /// <summary>How an offered target wants its input treated.</summary>
    public enum InteractionMode : byte
    {
        /// <summary>
        /// Instant at zero is the default handling.
        /// </summary>
        Instant = 0,
        Hold = 1,
        Continuous = 2
    }
}
