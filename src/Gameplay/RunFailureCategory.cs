namespace Gameplay
{
    /// <summary>
    /// Generic run-failure categories.
    /// </summary>
    public enum RunFailureCategory : byte
    {
        /// <summary>
        /// Other at zero is the fallback category.
        /// </summary>
        Other = 0,
        GuestEscape = 1,
        UnpaidRent = 2
    }
}
