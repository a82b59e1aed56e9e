namespace Session
{
    /// <summary>Current session lifecycle. Mode is authorisation, state is runtime reality.</summary>
    public enum SessionState { Offline, Connecting, Lobby, Loading, InGame }
}
