/*
 * Registers PurrNet dictionary packing for Dictionary of string to DwarfInn.EvidenceMemory; the
 * value type has its own serializer registration in this document.
 */
using System.Runtime.CompilerServices;
using PurrNet.Logging;
using PurrNet.Packing;
using PurrNet.Pooling;

namespace System.Collections.Generic.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL]
    [UnityEngine.Scripting.PreserveAttribute]
    public static class System_Collections_Generic_Dictionary_2_System_String_DwarfInn_EvidenceMemory__Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register()
        {
            PackCollections.RegisterDictionary<string, DwarfInn.EvidenceMemory>();
        }
    }
}
