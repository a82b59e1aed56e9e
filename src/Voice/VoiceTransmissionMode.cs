namespace Voice
{
    /// <summary>
    /// Default stream policy. Push-to-talk opens a provider stream only while the bound action is
    /// held; open mic keeps the stream enabled whenever the mic is permitted.
    /// </summary>
    public enum VoiceTransmissionMode
    {
        /// <summary>
        /// Push-to-talk streams only while the bound action is held.
        /// </summary>
        PushToTalk = 0,
        /// <summary>
        /// Open mic streams whenever the mic is permitted.
        /// </summary>
        OpenMic = 1
    }
}
