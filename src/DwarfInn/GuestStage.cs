namespace DwarfInn
{
    /// <summary>
    /// Public guest lifecycle stage: small so an explanation byte (or a
    /// native structure field) carries it.
    /// </summary>
    public enum GuestStage : byte
    {
        /// <summary>
        /// Fits in a byte; the values are carried in explanation bytes and native fields.
        /// </summary>
        Arriving = 0,
        Waiting = 1,
        Accepted = 2,
        Following = 3,
        Staying = 4,
        Sleeping = 5,
        CheckingOut = 6,
        AwaitingPayment = 7,
        Leaving = 8,
        /// <summary>
        /// Gone is the terminal stage.
        /// </summary>
        Gone = 9
    }
}
