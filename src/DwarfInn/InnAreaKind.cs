namespace DwarfInn
{
    /// <summary>
    /// What an inspector-placed lobby/corridor Area is for. Corridors stand
    /// alone as navigable connectors.
    /// </summary>
    public enum InnAreaKind : byte
    {
        /// <summary>
        /// Corridors stand alone as navigable connectors.
        /// </summary>
        Lobby = 0,
        Corridor = 1
    }
}
