namespace Player
{
    /// <summary>
    /// Client-local expression of one engine action against the current
    /// species rig. Remote players play only authority facts.
    /// </summary>
    public enum PlayerVisualAction : byte
    {
        /// <summary>
        /// Client-local; remote players play only authority facts.
        /// </summary>
        None = 0,
        Throw = 1,
        Stab = 2,
        PunchLeft = 3,
        PunchRight = 4,
        Push = 5
    }
}
