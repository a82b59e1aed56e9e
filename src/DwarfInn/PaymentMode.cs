namespace DwarfInn
{
    /// <summary>
    /// How a key commits to pay: PayNow settles money when the keeper collects
    /// it (blocked only on insufficient coin); PayOnExit commits a pending
    /// payment that settles only when the guest actually checks out.
    /// </summary>
    public enum PaymentMode : byte
    {
        /// <summary>
        /// Settles at collection; blocked only by insufficient coin.
        /// </summary>
        PayNow = 0,
        /// <summary>
        /// The pending payment settles only at an actual checkout.
        /// </summary>
        PayOnExit = 1
    }
}
