/*
 * Registers PurrNet packing for HashSet of DwarfInn.DisposalItem through
 * PackCollections.RegisterHashSet, so such sets can be packed and unpacked as whole values.
 */
using System.Runtime.CompilerServices;
using PurrNet.Logging;
using PurrNet.Packing;
using PurrNet.Pooling;

namespace System.Collections.Generic.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL]
    [UnityEngine.Scripting.PreserveAttribute]
    public static class System_Collections_Generic_HashSet_1_DwarfInn_DisposalItem__Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register()
        {
            PackCollections.RegisterHashSet<DwarfInn.DisposalItem>();
        }
    }
}
