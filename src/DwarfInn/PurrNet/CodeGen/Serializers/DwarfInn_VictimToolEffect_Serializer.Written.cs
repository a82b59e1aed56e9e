// Written half of the generator's serializer: Write, Read, WriteDelta and ReadDelta for DwarfInn.VictimToolEffect, field by field as in DwarfInn_DayArrivals_Serializer.
using System.Runtime.CompilerServices;
using PurrNet.Packing;

namespace DwarfInn.PurrNet.CodeGen.Serializers
{
    public static partial class DwarfInn_VictimToolEffect_Serializer
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Write(BitPacker stream, global::DwarfInn.VictimToolEffect value)
        {
            // The enum travels as its underlying byte.
            Packer<byte>.Write(stream, (byte)value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Read(BitPacker stream, ref global::DwarfInn.VictimToolEffect value)
        {
            byte raw = default;
            Packer<byte>.Read(stream, ref raw);
            value = (global::DwarfInn.VictimToolEffect)raw;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool WriteDelta(BitPacker stream, global::DwarfInn.VictimToolEffect oldValue, global::DwarfInn.VictimToolEffect value)
        {
            // One change bit, then the new value only when it differs.
            return DeltaPacker<byte>.WriteFunc(stream, (byte)oldValue, (byte)value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ReadDelta(BitPacker stream, global::DwarfInn.VictimToolEffect oldValue, ref global::DwarfInn.VictimToolEffect value)
        {
            byte raw = default;
            DeltaPacker<byte>.ReadFunc(stream, (byte)oldValue, ref raw);
            value = (global::DwarfInn.VictimToolEffect)raw;
        }
    }
}
