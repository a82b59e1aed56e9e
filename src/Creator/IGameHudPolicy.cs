namespace Creator
{
    /// <summary>
    /// Product-level HUD suppression the shared Features runtime queries
    /// without depending on a concrete Game/* visual component.
    /// </summary>
    public interface IGameHudPolicy
    {
        /// <summary>
        /// True hides the shared run HUD for this product.
        /// </summary>
        bool SuppressSharedRunHud { get; }
    }
}
