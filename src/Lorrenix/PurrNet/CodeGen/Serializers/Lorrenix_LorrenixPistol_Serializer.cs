using System.Runtime.CompilerServices;
using PurrNet.Packing;

namespace Lorrenix.PurrNet.CodeGen.Serializers
{
    using PackNetworkIdentity = global::PurrNet.PackNetworkIdentity;
    /// <summary>
    /// Auto-generated serializer for Lorrenix.LorrenixPistol.
    /// </summary>
    [GeneratedByIL, UnityEngine.Scripting.PreserveAttribute]
    public static class Lorrenix_LorrenixPistol_Serializer
    {
        [RegisterPackersAttribute(-1)]
        internal static void Register()
        {
            // This lets LorrenixPistol references be sent by network identity in RPCs and synced
            // data.
            PackNetworkIdentity.RegisterIdentity<LorrenixPistol>();
        }
    }
}
