namespace Session
{
    /// <summary>
    /// Current session ownership. Mode authorization is separate from runtime
    /// state so a host can be represented by both facts without either service
    /// reading the other's private fields.
    /// </summary>
    public enum SessionMode
    {
        /// <summary>
        /// Authorisation only; runtime reality is SessionState.
        /// </summary>
        Solo = 0,
        LanHost = 1,
        LanClient = 2
    }
}
