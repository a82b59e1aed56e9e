namespace DwarfInn
{
    /// <summary>
    /// What a guest interpreted a marking or body as. The default is <see cref="Ignore"/>.
    /// </summary>
    public enum EvidenceVerdict : byte
    {
        /// <summary>
        /// Zero is Ignore, so a default verdict takes no action.
        /// </summary>
        Ignore = 0,
        Investigate = 1,
        Confirm = 2
    }
}
