/*
 * Registers PurrNet dictionary packing keyed by UnityEngine.EntityId with
 * GuestKnowledge.PendingSight values; PendingSight's serializer, copy and equality registrations
 * appear in this document.
 */
using System.Runtime.CompilerServices;
using PurrNet.Logging;
using PurrNet.Packing;
using PurrNet.Pooling;

namespace System.Collections.Generic.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL]
    [UnityEngine.Scripting.PreserveAttribute]
    public static class System_Collections_Generic_Dictionary_2_UnityEngine_EntityId_DwarfInn_GuestKnowledge_PendingSight__Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register()
        {
            PackCollections.RegisterDictionary<UnityEngine.EntityId, DwarfInn.GuestKnowledge.PendingSight>();
        }
    }
}
