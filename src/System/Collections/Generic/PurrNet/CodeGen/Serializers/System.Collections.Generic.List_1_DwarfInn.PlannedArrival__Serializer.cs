/*
 * Registers List of DwarfInn.PlannedArrival for PurrNet collection packing; the element type's own
 * serializer and overrides are registered in this document.
 */
using System.Runtime.CompilerServices;
using PurrNet.Logging;
using PurrNet.Packing;
using PurrNet.Pooling;

namespace System.Collections.Generic.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL]
    [UnityEngine.Scripting.PreserveAttribute]
    public static class System_Collections_Generic_List_1_DwarfInn_PlannedArrival__Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register()
        {
            PackCollections.RegisterList<DwarfInn.PlannedArrival>();
        }
    }
}
