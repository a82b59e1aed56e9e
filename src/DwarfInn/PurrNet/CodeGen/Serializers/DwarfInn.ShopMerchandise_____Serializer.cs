/*
 * Registers a PurrNet packer for arrays of ShopMerchandise through PackCollections.RegisterArray,
 * so ShopMerchandise arrays can be packed as one value.
 */
using System.Runtime.CompilerServices;
using PurrNet.Logging;
using PurrNet.Packing;
using PurrNet.Pooling;

namespace DwarfInn.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL]
    [UnityEngine.Scripting.PreserveAttribute]
    public static class DwarfInn_ShopMerchandise_I__I__Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register()
        {
            PackCollections.RegisterArray<ShopMerchandise>();
        }
    }
}
