/*
 * Registers List of DwarfInn.ShopMerchandise with PurrNet; ShopMerchandise arrays get a separate
 * RegisterArray call in this document, so both collection shapes are covered.
 */
using System.Runtime.CompilerServices;
using PurrNet.Logging;
using PurrNet.Packing;
using PurrNet.Pooling;

namespace System.Collections.Generic.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL]
    [UnityEngine.Scripting.PreserveAttribute]
    public static class System_Collections_Generic_List_1_DwarfInn_ShopMerchandise__Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register()
        {
            PackCollections.RegisterList<DwarfInn.ShopMerchandise>();
        }
    }
}
