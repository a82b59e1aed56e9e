namespace Actors
{
    /// <summary>
    /// Authored scalar for presentation only. This must never masquerade as
    /// heavy equipment, knockdown, recovery, or an explorer's final condition.
    /// </summary>
    public interface IActorLocomotionPresentation
    {
        /// <summary>
        /// Presentation only; gameplay state must never be inferred from it.
        /// </summary>
        float PresentationSpeed { get; }
    }
}
