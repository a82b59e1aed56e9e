namespace Physical
{
    /// <summary>
    /// How a carrier grips a held item. Presentation-only: it selects a Creator
    /// marker group and never changes any server body keep.
    /// </summary>
    public enum HandCarryPose : byte
    {
        /// <summary>
        /// Presentation only; selects a marker group and never changes server state.
        /// </summary>
        Upright = 0,
        PointForward = 1,
        HangDown = 2,
        /// <summary>Held about the middle of its bounds, its visual up as the length.</summary>
        Balanced = 3
    }
}
