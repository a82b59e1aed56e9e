/*
 * Passes Vector3[] as RegisterArray's element type, registering PurrNet packing for arrays of
 * Vector3 arrays rather than flat Vector3 arrays.
 */
using System.Runtime.CompilerServices;
using PurrNet.Logging;
using PurrNet.Packing;
using PurrNet.Pooling;

namespace UnityEngine.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL]
    [UnityEngine.Scripting.PreserveAttribute]
    public static class UnityEngine_Vector3_I__I__I__I__Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register()
        {
            PackCollections.RegisterArray<Vector3[]>();
        }
    }
}
