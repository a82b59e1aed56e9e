namespace DwarfInn
{
    /// <summary>
    /// The ambient per-guest badge the keeper sees at a glance: a standing
    /// tip, or that the guest has fallen asleep. Carried to the keeper's UI
    /// as a plain byte (like GuestIntentKind) so the two ends can live on
    /// opposite sides of the actor/keeper split.
    /// </summary>
    public enum GuestBadgeKind : byte
    {
        /// <summary>
        /// Sent as a plain byte, so the numeric values form a contract between both ends.
        /// </summary>
        None = 0,
        Generous = 1,
        Asleep = 2
    }
}
