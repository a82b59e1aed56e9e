namespace Player
{
    /// <summary>
    /// Optional structural policy for an ordinary actor knockdown. Absent policy
    /// means autonomous elders recover to standing after the authored granted
    /// interval. Custom policies in other assemblies return false to remain
    /// immobile instead.
    /// </summary>
    public interface IPlayerRecoveryPolicy
    {
        /// <summary>
        /// Absent means recovery after the interval; false keeps the actor immobile.
        /// </summary>
        bool AllowsRecovery { get; }
    }
}
