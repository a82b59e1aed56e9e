/*
 * Registers PurrNet dictionary packing for Dictionary of Physical.DismembermentRegion to int; the
 * NetworkHealth-keyed dictionary registered in this document uses this type as its value.
 */
using System.Runtime.CompilerServices;
using PurrNet.Logging;
using PurrNet.Packing;
using PurrNet.Pooling;

namespace System.Collections.Generic.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL]
    [UnityEngine.Scripting.PreserveAttribute]
    public static class System_Collections_Generic_Dictionary_2_Physical_DismembermentRegion_System_Int32__Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register()
        {
            PackCollections.RegisterDictionary<Physical.DismembermentRegion, int>();
        }
    }
}
