using System;

namespace MetaVoiceChat.NetProviders
{
    /// <summary>
    /// Adapter contract the embedded MetaVoiceChat runtime requires from
    /// its host networking provider. This instance represents only the local client.
    /// </summary>
    public interface INetProvider
    {
        /// <summary>
        /// Describes only the local client.
        /// </summary>
        bool IsLocalPlayerDeafened { get; }
        /// <summary>
        /// index and timestamp travel with each frame; the span is only valid during the call.
        /// </summary>
        void RelayFrame(int index, double timestamp, ReadOnlySpan<byte> data);
    }
}
