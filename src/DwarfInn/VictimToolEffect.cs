namespace DwarfInn
{
    /// <summary>
    /// Which actor-conditioning tool produced a positive, reversible
    /// availability restraint.
    /// </summary>
    public enum VictimToolEffect : byte
    {
        /// <summary>
        /// Each tool effect is a reversible availability restraint.
        /// </summary>
        Bind = 0,
        Silence = 1,
        DeepSleep = 2
    }
}
