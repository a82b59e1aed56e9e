namespace DwarfInn
{
    /// <summary>
    /// How a future Festival attraction behaves. Instant ones trigger once when
    /// their start moment is reached. Ranged ones open a crowd inside their
    /// Area and close when the authored duration elapses.
    /// </summary>
    public enum DayEventKind : byte
    {
        /// <summary>
        /// Fires once at its start moment.
        /// </summary>
        Instant = 0,
        /// <summary>
        /// Opens a crowd in its Area until the authored duration elapses.
        /// </summary>
        Ranged = 1
    }
}
