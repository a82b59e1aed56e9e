/*
 * Registers HashSet of Physical.PhysicalItem with PurrNet's collection packing via
 * PackCollections.RegisterHashSet, in the same RegisterPackers setup as the other serializers.
 */
using System.Runtime.CompilerServices;
using PurrNet.Logging;
using PurrNet.Packing;
using PurrNet.Pooling;

namespace System.Collections.Generic.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL]
    [UnityEngine.Scripting.PreserveAttribute]
    public static class System_Collections_Generic_HashSet_1_Physical_PhysicalItem__Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register()
        {
            PackCollections.RegisterHashSet<Physical.PhysicalItem>();
        }
    }
}
