namespace DwarfInn
{
    /// <summary>
    /// The keeper's way of handling what a guest hands over.
    /// </summary>
    public enum ItemHandling : byte
    {
        /// <summary>
        /// Ways the keeper handles a handed-over item.
        /// </summary>
        PickUp = 0,
        Draw = 1,
        PutDown = 2,
        Throw = 3,
        BreakDrop = 4
    }
}
