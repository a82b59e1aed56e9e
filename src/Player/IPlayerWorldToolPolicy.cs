using Physical;
using Interaction;

namespace Player
{
    /// <summary>
    /// Optional structural policy for an ordinary non-physical world use. The
    /// product registers one in its structural-policy registry; generic code
    /// probes `ServerPolicies.TryResolveByImplementedInterface&lt;
    /// IPlayerWorldToolPolicy&gt;` and otherwise keeps ordinary interaction.
    /// Returning false may have no side effects and preserves the held item,
    /// attempt, targets, and channel cancellation.
    /// </summary>
    public interface IPlayerWorldToolPolicy
    {
        /// <summary>
        /// False must have no side effects and preserves the held item and targets.
        /// </summary>
        bool AllowsWorldTool(PhysicalItem held, NetworkInteraction target);
    }
}
