// Written half of the generator's serializer: Write, Read, WriteDelta and ReadDelta for Lorrenix.ShipControl, field by field as in DwarfInn_DayArrivals_Serializer.
using System.Runtime.CompilerServices;
using PurrNet.Packing;

namespace Lorrenix.PurrNet.CodeGen.Serializers
{
    public static partial class Lorrenix_ShipControl_Serializer
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Write(BitPacker stream, global::Lorrenix.ShipControl value)
        {
            // The enum travels as its underlying int.
            Packer<int>.Write(stream, (int)value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Read(BitPacker stream, ref global::Lorrenix.ShipControl value)
        {
            int raw = default;
            Packer<int>.Read(stream, ref raw);
            value = (global::Lorrenix.ShipControl)raw;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool WriteDelta(BitPacker stream, global::Lorrenix.ShipControl oldValue, global::Lorrenix.ShipControl value)
        {
            // One change bit, then the new value only when it differs.
            return DeltaPacker<int>.WriteFunc(stream, (int)oldValue, (int)value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ReadDelta(BitPacker stream, global::Lorrenix.ShipControl oldValue, ref global::Lorrenix.ShipControl value)
        {
            int raw = default;
            DeltaPacker<int>.ReadFunc(stream, (int)oldValue, ref raw);
            value = (global::Lorrenix.ShipControl)raw;
        }
    }
}
