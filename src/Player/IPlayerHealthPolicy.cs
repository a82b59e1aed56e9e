namespace Player
{
    /// <summary>
    /// Optional server gate on player-to-player damage. The gate exists only on
    /// the server; clients never instantiate it. Missing means damage is allowed,
    /// so the ordinary health/combat loop is structurally preserved.
    /// </summary>
    public interface IPlayerHealthPolicy
    {
        /// <summary>
        /// Server-only; no policy means damage is allowed.
        /// </summary>
        bool AllowsPlayerDamage { get; }
    }
}
