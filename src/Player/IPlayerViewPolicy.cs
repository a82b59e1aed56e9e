namespace Player
{
    /// <summary>
    /// Optional presentation-view seat. Player and every alternate movement
    /// mode resolve FieldOfView from the same movement base so a controlled
    /// subject appears unchanged on clients and the server. Gameplay owns the
    /// concrete product variation and communicates it only through this interface.
    /// </summary>
    public interface IPlayerViewPolicy
    {
        /// <summary>
        /// Derived from the movement base so clients and the server agree.
        /// </summary>
        float FieldOfView(float movementFieldOfView);
    }
}
