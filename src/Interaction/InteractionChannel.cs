namespace Interaction
{
    /// <summary>Which player control channel a target uses.</summary>
    public enum InteractionChannel : byte
    {
        /// <summary>
        /// Secondary is zero, so an unset target uses the secondary channel.
        /// </summary>
        Secondary = 0,
        Main = 1
    }
}
