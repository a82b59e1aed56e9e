using Physical;
namespace Interaction
{
    /// <summary>
    /// Optional write-policy refusal before an InventoryPickup may enter a
    /// StowInventory. The implementation must be structural and deterministic;
    /// exact kind matching normally lives in Security data, not here.
    /// </summary>
    public interface IInventoryStowPolicy
    {
        /// <summary>
        /// Must be structural and deterministic; false refuses the stow.
        /// </summary>
        bool CanStow(PhysicalItem item);
    }
}
