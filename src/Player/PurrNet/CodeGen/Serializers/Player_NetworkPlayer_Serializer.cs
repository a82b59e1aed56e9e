/*
 * Registers NetworkPlayer with PackNetworkIdentity so PurrNet can pack references to it as network
 * identities.
 */
using System.Runtime.CompilerServices;
using PurrNet.Packing;

namespace Player.PurrNet.CodeGen.Serializers
{
    using PackNetworkIdentity = global::PurrNet.PackNetworkIdentity;
    /// <summary>
    /// Auto-generated serializer for Player.NetworkPlayer.
    /// </summary>
    [GeneratedByIL, UnityEngine.Scripting.PreserveAttribute]
    public static class Player_NetworkPlayer_Serializer
    {
        /// <summary>
        /// Priority -1, as for the other packers here.
        /// </summary>
        [RegisterPackersAttribute(-1)]
        internal static void Register()
        {
            PackNetworkIdentity.RegisterIdentity<NetworkPlayer>();
        }
    }
}
