namespace Session
{
    /// <summary>Stable faithful-mirror colour. Values index the fixed project palettes.</summary>
    public enum PlayerColorId : byte
    {
        /// <summary>
        /// Values index the fixed palettes; reordering changes colours.
        /// </summary>
        Teal = 0,
        Amber = 1,
        Coral = 2,
        Violet = 3,
        Moss = 4,
        Rose = 5
    }
}
