namespace Physical
{
    /// <summary>Server carry capability for one item kind. Data-authored.</summary>
    public enum CarryMode : byte
    {
        /// <summary>
        /// Data-authored per item kind; decides who may carry and how.
        /// </summary>
        Light = 0,
        Heavy = 1,
        TwoPlayer = 2,
        DragOnly = 3
    }
}
