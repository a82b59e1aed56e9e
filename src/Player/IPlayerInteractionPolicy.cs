using Interaction;
namespace Player
{
    /// <summary>
    /// Optional structural policy consulted before Player offers a
    /// NetworkInteraction. Returning false keeps the interactable behind the
    /// crosshair, avoids Started/Cancelled residue, and leaves the aim idle by
    /// collecting no candidate. Implementations live in composition assemblies,
    /// may name their own state and transport however they need, but Player and
    /// Gameplay never inspect their concrete type.
    /// </summary>
    public interface IPlayerInteractionPolicy
    {
        /// <summary>
        /// False stops all offers.
        /// </summary>
        bool AllowsInteraction { get; }
        /// <summary>
        /// False hides this target: no Started or Cancelled, and no candidate is collected.
        /// </summary>
        bool ShouldOffer(NetworkInteraction target);
    }
}
