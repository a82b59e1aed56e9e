/*
 * Registers PurrNet array packing with Quaternion[] as the element type, so it covers arrays of
 * Quaternion arrays, not flat Quaternion arrays.
 */
using System.Runtime.CompilerServices;
using PurrNet.Logging;
using PurrNet.Packing;
using PurrNet.Pooling;

namespace UnityEngine.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL]
    [UnityEngine.Scripting.PreserveAttribute]
    public static class UnityEngine_Quaternion_I__I__I__I__Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register()
        {
            PackCollections.RegisterArray<Quaternion[]>();
        }
    }
}
