namespace DwarfInn
{
    /// <summary>
    /// Which self-routed interaction a guest uses to get the keeper's
    /// notice: a soft Jump for a present, unnamed wait, or a firmer Bump
    /// when the guest has already named their destination.
    /// </summary>
    public enum AttentionKind : byte
    {
        /// <summary>
        /// Jump is used for a present but unnamed wait.
        /// </summary>
        Jump = 0,
        /// <summary>
        /// Bump is used once the guest has named a destination.
        /// </summary>
        Bump = 1
    }
}
