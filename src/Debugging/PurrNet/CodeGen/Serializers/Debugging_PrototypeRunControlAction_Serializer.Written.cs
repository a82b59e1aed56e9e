// Written half of the generator's serializer: Write, Read, WriteDelta and ReadDelta for Debugging.PrototypeRunControlAction, field by field as in DwarfInn_DayArrivals_Serializer.
using System.Runtime.CompilerServices;
using PurrNet.Packing;

namespace Debugging.PurrNet.CodeGen.Serializers
{
    public static partial class Debugging_PrototypeRunControlAction_Serializer
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Write(BitPacker stream, global::Debugging.PrototypeRunControlAction value)
        {
            // The enum travels as its underlying byte.
            Packer<byte>.Write(stream, (byte)value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Read(BitPacker stream, ref global::Debugging.PrototypeRunControlAction value)
        {
            byte raw = default;
            Packer<byte>.Read(stream, ref raw);
            value = (global::Debugging.PrototypeRunControlAction)raw;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool WriteDelta(BitPacker stream, global::Debugging.PrototypeRunControlAction oldValue, global::Debugging.PrototypeRunControlAction value)
        {
            // One change bit, then the new value only when it differs.
            return DeltaPacker<byte>.WriteFunc(stream, (byte)oldValue, (byte)value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ReadDelta(BitPacker stream, global::Debugging.PrototypeRunControlAction oldValue, ref global::Debugging.PrototypeRunControlAction value)
        {
            byte raw = default;
            DeltaPacker<byte>.ReadFunc(stream, (byte)oldValue, ref raw);
            value = (global::Debugging.PrototypeRunControlAction)raw;
        }
    }
}
