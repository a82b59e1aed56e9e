namespace DwarfInn
{
    /// <summary>
    /// What a guest does with its empty free hand:
    /// carry / punch from either hand, or push the held body away from it.
    /// </summary>
    public enum EmptyHandAction : byte
    {
        /// <summary>
        /// None at zero means the free hand is idle by default.
        /// </summary>
        None = 0,
        Left = 1,
        Right = 2,
        /// <summary>
        /// Push shoves the held body away rather than using a hand.
        /// </summary>
        Push = 3
    }
}
