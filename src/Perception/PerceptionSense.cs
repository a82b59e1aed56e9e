namespace Perception
{
    /// <summary>
    /// The two continuous senses an observer has. Thresholds are deliberately absent from this
    /// slice's serialized settings; the band stays derived from subject kind and distance.
    /// </summary>
    public enum PerceptionSense : byte
    {
        /// <summary>
        /// Thresholds are derived from subject kind and distance, not serialized here.
        /// </summary>
        Sight = 0,
        Hearing = 1
    }
}
