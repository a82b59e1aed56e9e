namespace DwarfInn
{
    /// <summary>How much floor-scrubbing a body needs before it counts as disposed.</summary>
    public enum DisposalKind : byte
    {
        /// <summary>
        /// The kind decides how much scrubbing disposal needs.
        /// </summary>
        LightTrash = 0,
        HeavyTrash = 1
    }
}
