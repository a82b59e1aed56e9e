namespace Player
{
    /// <summary>
    /// Optional policy on a carried/towed physical item so a player-only request
    /// releases the attachment without changing components.
    /// </summary>
    public interface IPhysicalAttachmentPolicy
    {
        /// <summary>
        /// True while attached.
        /// </summary>
        bool IsAttached { get; }
        /// <summary>
        /// Server-side release that leaves components unchanged.
        /// </summary>
        void ServerDetach();
    }
}
