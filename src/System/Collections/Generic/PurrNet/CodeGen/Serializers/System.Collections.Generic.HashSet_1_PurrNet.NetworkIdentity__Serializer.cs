/*
 * Registers HashSet packing for PurrNet.NetworkIdentity; global:: is needed because this namespace
 * has its own PurrNet segment, which would otherwise shadow the library's root namespace.
 */
using System.Runtime.CompilerServices;
using PurrNet.Logging;
using PurrNet.Packing;
using PurrNet.Pooling;

namespace System.Collections.Generic.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL]
    [UnityEngine.Scripting.PreserveAttribute]
    public static class System_Collections_Generic_HashSet_1_PurrNet_NetworkIdentity__Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register()
        {
            PackCollections.RegisterHashSet<global::PurrNet.NetworkIdentity>();
        }
    }
}
