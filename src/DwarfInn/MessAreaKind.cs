namespace DwarfInn
{
    /// <summary>
    /// Which closed authored tracking surface an inn area is: an interior Room,
    /// the OutsideDoor authority, or the Lobby authority. The enum changes only
    /// how a shipped direct contact releases (Room's contact-based exit; the
    /// outdoor surfaces' explicit, terminal one) and never where evidence is
    /// placed.
    /// </summary>
    public enum MessAreaKind : byte
    {
        /// <summary>
        /// Changes only how a direct contact releases, never where evidence is placed.
        /// </summary>
        Room = 0,
        /// <summary>
        /// The outdoor surfaces release explicitly and terminally, unlike Room.
        /// </summary>
        OutsideDoor = 1,
        Lobby = 2
    }
}
