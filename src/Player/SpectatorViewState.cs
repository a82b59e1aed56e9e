namespace Player
{
    public enum SpectatorView : byte
    {
        /// <summary>
        /// Free at zero is the default spectator view.
        /// </summary>
        Free = 0,
        ThirdPerson = 1,
        FirstPerson = 2
    }

    /// <summary>Opus playback routing for other players' audible speech.</summary>
    public enum SpectatorVoiceMode : byte
    {
        /// <summary>
        /// Global plays speech unpositioned; Spatial positions it in the world.
        /// </summary>
        Global = 0,
        Spatial = 1
    }
}
