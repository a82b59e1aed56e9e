using System.Runtime.CompilerServices;
using PurrNet.Packing;

namespace Lorrenix.PurrNet.CodeGen.Serializers
{
    using PackNetworkIdentity = global::PurrNet.PackNetworkIdentity;
    /// <summary>
    /// Auto-generated serializer for Lorrenix.LorrenixAction.
    /// </summary>
    [GeneratedByIL, UnityEngine.Scripting.PreserveAttribute]
    public static class Lorrenix_LorrenixAction_Serializer
    {
        /// <summary>
        /// This registers LorrenixAction at priority -1, the same as every other packer here.
        /// </summary>
        [RegisterPackersAttribute(-1)]
        internal static void Register()
        {
            // This lets LorrenixAction references be sent by network identity.
            PackNetworkIdentity.RegisterIdentity<LorrenixAction>();
        }
    }
}
