namespace DwarfInn
{
    /// <summary>
    /// Availability of one inspector-placed room. Reserved is a separate
    /// state from Available so a future extension (timed holds, per-reservation
    /// planned durations) can mark it without reinterpreting either.
    /// </summary>
    public enum RoomState : byte
    {
        /// <summary>
        /// Reserved stays separate from Available so either can be extended without reinterpreting
        /// the other.
        /// </summary>
        Available = 0,
        Reserved = 1,
        Occupied = 2
    }
}
