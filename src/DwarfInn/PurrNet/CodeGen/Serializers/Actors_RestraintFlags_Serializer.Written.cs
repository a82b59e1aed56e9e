// Written half of the generator's serializer: Write, Read, WriteDelta and ReadDelta for Actors.RestraintFlags, field by field as in DwarfInn_DayArrivals_Serializer.
using System.Runtime.CompilerServices;
using PurrNet.Packing;

namespace Actors.PurrNet.CodeGen.Serializers
{
    public static partial class Actors_RestraintFlags_Serializer
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Write(BitPacker stream, global::Actors.RestraintFlags value)
        {
            // The enum travels as its underlying byte.
            Packer<byte>.Write(stream, (byte)value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Read(BitPacker stream, ref global::Actors.RestraintFlags value)
        {
            byte raw = default;
            Packer<byte>.Read(stream, ref raw);
            value = (global::Actors.RestraintFlags)raw;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool WriteDelta(BitPacker stream, global::Actors.RestraintFlags oldValue, global::Actors.RestraintFlags value)
        {
            // One change bit, then the new value only when it differs.
            return DeltaPacker<byte>.WriteFunc(stream, (byte)oldValue, (byte)value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ReadDelta(BitPacker stream, global::Actors.RestraintFlags oldValue, ref global::Actors.RestraintFlags value)
        {
            byte raw = default;
            DeltaPacker<byte>.ReadFunc(stream, (byte)oldValue, ref raw);
            value = (global::Actors.RestraintFlags)raw;
        }
    }
}
