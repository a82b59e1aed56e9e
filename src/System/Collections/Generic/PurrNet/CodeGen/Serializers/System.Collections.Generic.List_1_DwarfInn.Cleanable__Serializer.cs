/*
 * Registers PurrNet list packing for List of DwarfInn.Cleanable through
 * PackCollections.RegisterList, under the same RegisterPackers(-1) setup as the rest.
 */
using System.Runtime.CompilerServices;
using PurrNet.Logging;
using PurrNet.Packing;
using PurrNet.Pooling;

namespace System.Collections.Generic.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL]
    [UnityEngine.Scripting.PreserveAttribute]
    public static class System_Collections_Generic_List_1_DwarfInn_Cleanable__Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register()
        {
            PackCollections.RegisterList<DwarfInn.Cleanable>();
        }
    }
}
