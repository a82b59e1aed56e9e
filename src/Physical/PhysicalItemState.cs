namespace Physical
{
    /// <summary>
    /// Authority-owned item status. Project overlays may observe it, but do not
    /// write item truth, coarsen it, or derive carrier pose/movement capability in Update or LateUpdate.
    /// </summary>
    public enum PhysicalItemState : byte
    {
        /// <summary>
        /// Owned by the authority; overlays may read it but never write it.
        /// </summary>
        Free = 0,
        Carried = 1,
        CoCarried = 2,
        Dragged = 3,
        Socketed = 4
    }
}
