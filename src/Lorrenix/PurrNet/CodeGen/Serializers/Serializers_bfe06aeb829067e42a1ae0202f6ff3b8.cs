using System.Runtime.CompilerServices;
using PurrNet.Packing;

namespace Lorrenix.PurrNet.CodeGen.Serializers
{
    using PackNetworkIdentity = global::PurrNet.PackNetworkIdentity;
    /// <summary>
    /// Auto-generated serializer for Lorrenix.LorrenixAnchorDrop.
    /// </summary>
    [GeneratedByIL, UnityEngine.Scripting.PreserveAttribute]
    public static class Lorrenix_LorrenixAnchorDrop_Serializer
    {
        /// <summary>
        /// This file registers four anchor types, each in its own static class with its own
        /// Register method.
        /// </summary>
        [RegisterPackersAttribute(-1)]
        internal static void Register()
        {
            // This lets LorrenixAnchorDrop references be sent by network identity.
            PackNetworkIdentity.RegisterIdentity<LorrenixAnchorDrop>();
        }
    }
    /// <summary>
    /// Auto-generated serializer for Lorrenix.LorrenixAnchorLoad.
    /// </summary>
    [GeneratedByIL, UnityEngine.Scripting.PreserveAttribute]
    public static class Lorrenix_LorrenixAnchorLoad_Serializer
    {
        [RegisterPackersAttribute(-1)]
        internal static void Register()
        {
            // This lets LorrenixAnchorLoad references be sent by network identity.
            PackNetworkIdentity.RegisterIdentity<LorrenixAnchorLoad>();
        }
    }
    /// <summary>
    /// Auto-generated serializer for Lorrenix.LorrenixAnchorRemoval.
    /// </summary>
    [GeneratedByIL, UnityEngine.Scripting.PreserveAttribute]
    public static class Lorrenix_LorrenixAnchorRemoval_Serializer
    {
        [RegisterPackersAttribute(-1)]
        internal static void Register()
        {
            // This lets LorrenixAnchorRemoval references be sent by network identity.
            PackNetworkIdentity.RegisterIdentity<LorrenixAnchorRemoval>();
        }
    }
    /// <summary>
    /// Auto-generated serializer for Lorrenix.LorrenixAnchorRope.
    /// </summary>
    [GeneratedByIL, UnityEngine.Scripting.PreserveAttribute]
    public static class Lorrenix_LorrenixAnchorRope_Serializer
    {
        [RegisterPackersAttribute(-1)]
        internal static void Register()
        {
            // This lets LorrenixAnchorRope references be sent by network identity, completing the
            // four anchor registrations.
            PackNetworkIdentity.RegisterIdentity<LorrenixAnchorRope>();
        }
    }
}
