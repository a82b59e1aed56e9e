namespace Player
{
    /// <summary>
    /// Optional per-end-of-run policy for an ordinary player rescue. Default
    /// rule: pocket/inventory items stay with the dropped player, while an item
    /// occupying the authored carried socket is separate, is immediately
    /// severed to Idle, and becomes physically loose at the ending position.
    /// Implementations may return false to lose the contained set as before.
    /// </summary>
    public interface IPlayerRescueInventoryPolicy
    {
        /// <summary>
        /// False loses the contained set; the carried-socket item is always loose.
        /// </summary>
        bool PreservePocketItems { get; }
    }
}
