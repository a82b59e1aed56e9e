using System.Runtime.CompilerServices;
using PurrNet.Packing;

namespace Lorrenix.PurrNet.CodeGen.Serializers
{
    using PackNetworkIdentity = global::PurrNet.PackNetworkIdentity;
    /// <summary>
    /// Auto-generated serializer for Lorrenix.LorrenixHarpoonReel.
    /// </summary>
    [GeneratedByIL, UnityEngine.Scripting.PreserveAttribute]
    public static class Lorrenix_LorrenixHarpoonReel_Serializer
    {
        [RegisterPackersAttribute(-1)]
        internal static void Register()
        {
            // This lets LorrenixHarpoonReel references be sent by network identity in RPCs and
            // synced data.
            PackNetworkIdentity.RegisterIdentity<LorrenixHarpoonReel>();
        }
    }
}
