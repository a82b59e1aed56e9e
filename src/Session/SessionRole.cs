namespace Session
{
    /// <summary>
    /// Mirrored connection role. It never owns ECS or authority truth; the
    /// server's AdmissionService and the transport lease produce the replicated members.
    /// </summary>
    public enum SessionRole : byte
    {
        /// <summary>
        /// Mirrored role; never owns authority truth.
        /// </summary>
        Player = 0,
        Spectator = 1
    }
}
