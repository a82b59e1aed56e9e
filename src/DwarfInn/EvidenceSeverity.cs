namespace DwarfInn
{
    /// <summary>
    /// How certain a perception source is. Ordering reads naturally for authored data and
    /// future policies.
    /// </summary>
    public enum EvidenceSeverity : byte
    {
        /// <summary>
        /// Ordered from least to most certain, so numeric comparison follows certainty.
        /// </summary>
        Minor = 0,
        Strong = 1,
        Confirmed = 2
    }
}
