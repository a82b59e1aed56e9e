namespace DwarfInn
{
    /// <summary>How a resource row's target is interpreted: an absolute count or a percent of the policy's own maximum.</summary>
    public enum QuotaMode : byte
    {
        /// <summary>
        /// Count is an absolute target; Percent is relative to the policy's own maximum.
        /// </summary>
        Count = 0,
        Percent = 1
    }
}
