namespace DwarfInn
{
    /// <summary>
    /// The small vocabulary of asks a guest can visibly put to the keeper:
    /// Ask for a room (with a key in hand, or not) or ask for payment. They
    /// are carried to the keeper's inbox as a plain byte so the two ends can live
    /// in different namespaces without a shared enum dependency.
    /// </summary>
    public enum GuestIntentKind : byte
    {
        /// <summary>
        /// Sent as a plain byte to the keeper's inbox; keep the values stable.
        /// </summary>
        None = 0,
        RoomRequest = 1,
        /// <summary>
        /// RoomKey is a room request made with a key in hand.
        /// </summary>
        RoomKey = 2,
        Payment = 3
    }
}
