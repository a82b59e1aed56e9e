namespace DwarfInn
{
    /// <summary>
    /// The small vocabulary a guest can show the keeper.
    /// </summary>
    public enum GuestReaction : byte
    {
        /// <summary>
        /// Zero is Ignore, so a default reaction shows nothing.
        /// </summary>
        Ignore = 0,
        Accept = 1,
        Refuse = 2
    }
}
