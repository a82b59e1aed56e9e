namespace Player
{
    /// <summary>
    /// Optional composition policy for content that opts into a final-death rule.
    /// </summary>
    public interface IPlayerFinalDeathPolicy
    {
        /// <summary>
        /// Called before a final death takes effect.
        /// </summary>
        void BeforeFinalDeath();
    }
}
