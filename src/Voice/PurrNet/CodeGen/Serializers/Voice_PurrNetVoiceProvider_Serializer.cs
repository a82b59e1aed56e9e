/*
 * Registers PurrNetVoiceProvider with PackNetworkIdentity at priority -1. This lets PurrNet pack
 * references to it by network identity, in the same way as NetworkPlayer.
 */
using System.Runtime.CompilerServices;
using PurrNet.Packing;

namespace Voice.PurrNet.CodeGen.Serializers
{
    using PackNetworkIdentity = global::PurrNet.PackNetworkIdentity;
    /// <summary>
    /// Auto-generated serializer for Voice.PurrNetVoiceProvider.
    /// </summary>
    [GeneratedByIL, UnityEngine.Scripting.PreserveAttribute]
    public static class Voice_PurrNetVoiceProvider_Serializer
    {
        [RegisterPackersAttribute(-1)]
        internal static void Register()
        {
            PackNetworkIdentity.RegisterIdentity<PurrNetVoiceProvider>();
        }
    }
}
