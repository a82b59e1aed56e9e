namespace Actors
{
    /// <summary>
    /// Authored resting posture for an actor staying at a dwell point.
    /// Festival attractions use Stand; rest points use Sit. Travel and
    /// path-follow actions are unaffected.
    /// </summary>
    public enum PointOfInterestPose : byte
    {
        /// <summary>
        /// Zero is Stand, so an unset pose stands.
        /// </summary>
        Stand = 0,
        Sit = 1
    }
}
