/*
 * Registers ShopDeliveryKind's whole-value and delta serializers with PurrNet's Packer,
 * DeltaPacker and NativeDeltaPacker; it gets no copy or equality override.
 */
using System.Runtime.CompilerServices;
using PurrNet.Logging;
using PurrNet.Packing;
using PurrNet.Pooling;

namespace DwarfInn.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL]
    [UnityEngine.Scripting.PreserveAttribute]
    public static partial class DwarfInn_ShopDeliveryKind_Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register_Type_Generated_PurrNet()
        {
            {
                WriteFunc<ShopDeliveryKind> writer = Write;
                Packer<ShopDeliveryKind>.RegisterWriter(writer);
                // One DeltaWriteFunc delegate over this class's WriteDelta serves both delta
                // packers.
                DeltaWriteFunc<ShopDeliveryKind> deltaWriter = WriteDelta;
                DeltaPacker<ShopDeliveryKind>.RegisterWriter(deltaWriter);
                NativeDeltaPacker<ShopDeliveryKind>.RegisterWriter(deltaWriter);
            }
            {
                // Readers go to the same three places as the writers, so every packer that can
                // write the type can also read it.
                ReadFunc<ShopDeliveryKind> reader = Read;
                Packer<ShopDeliveryKind>.RegisterReader(reader);
                DeltaReadFunc<ShopDeliveryKind> deltaReader = ReadDelta;
                DeltaPacker<ShopDeliveryKind>.RegisterReader(deltaReader);
                NativeDeltaPacker<ShopDeliveryKind>.RegisterReader(deltaReader);
            }
        }
    }
}
