namespace Perception
{
    /// <summary>
    /// Optional, serializable silencer on a guest brain. Declared in
    /// PerceptionFramework.Runtime so the observer system can ask it without
    /// depending on DwarfInn.Runtime; the guest brain is the only expected
    /// implementer. An absent implementation means silencing is not opted in,
    /// never that a guest cannot be silenced.
    /// </summary>
    public interface IPainSilencer
    {
        /// <summary>
        /// Absence means silencing is not opted in, not that a guest cannot be silenced.
        /// </summary>
        bool SilencesPain { get; }
    }
}
