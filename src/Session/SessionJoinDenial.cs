namespace Session
{
    /// <summary>Server decline outcomes. Persistence maps save slot state to this enum.</summary>
    public enum SessionJoinDenial : byte
    {
        /// <summary>
        /// Zero is InvalidRequest; persistence maps onto these values.
        /// </summary>
        InvalidRequest = 0,
        PlayerSlotsFull = 1,
        SpectatorSlotsFull = 2,
        RunAlreadyStarted = 3
    }
}
