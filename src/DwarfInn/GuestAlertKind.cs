namespace DwarfInn
{
    /// <summary>
    /// Read-only witness alert. This deliberately omits any inquiry or
    /// payment-question state: witness protocol owns settlement.
    /// </summary>
    public enum GuestAlertKind : byte
    {
        /// <summary>
        /// Carries no inquiry or payment state; settlement is handled elsewhere.
        /// </summary>
        None = 0,
        Investigating = 1,
        Fleeing = 2
    }
}
