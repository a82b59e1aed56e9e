using Physical;

namespace Player
{
    /// <summary>
    /// Optional lethal-damage handoff owned by a higher-level composition
    /// policy. Gameplay records a damaged actor's last attributable attacker,
    /// transfers identity on knockdown, and dispatches this interface to the
    /// stored attacker so every entry seat can fall back identically.
    /// </summary>
    public interface IPlayerLethalDamagePolicy
    {
        /// <summary>
        /// Dispatched to the stored attacker; false keeps the shared fallback.
        /// </summary>
        bool TryBeginRescue(DamageHit hit);
    }
}
