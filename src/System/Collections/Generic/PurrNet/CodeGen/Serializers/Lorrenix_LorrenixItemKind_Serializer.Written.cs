// Written half of the generator's serializer: Write, Read, WriteDelta and ReadDelta for Lorrenix.LorrenixItemKind, field by field as in DwarfInn_DayArrivals_Serializer.
using System.Runtime.CompilerServices;
using PurrNet.Packing;

namespace Lorrenix.PurrNet.CodeGen.Serializers
{
    public static partial class Lorrenix_LorrenixItemKind_Serializer
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Write(BitPacker stream, global::Lorrenix.LorrenixItemKind value)
        {
            // The enum travels as its underlying byte.
            Packer<byte>.Write(stream, (byte)value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Read(BitPacker stream, ref global::Lorrenix.LorrenixItemKind value)
        {
            byte raw = default;
            Packer<byte>.Read(stream, ref raw);
            value = (global::Lorrenix.LorrenixItemKind)raw;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool WriteDelta(BitPacker stream, global::Lorrenix.LorrenixItemKind oldValue, global::Lorrenix.LorrenixItemKind value)
        {
            // One change bit, then the new value only when it differs.
            return DeltaPacker<byte>.WriteFunc(stream, (byte)oldValue, (byte)value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ReadDelta(BitPacker stream, global::Lorrenix.LorrenixItemKind oldValue, ref global::Lorrenix.LorrenixItemKind value)
        {
            byte raw = default;
            DeltaPacker<byte>.ReadFunc(stream, (byte)oldValue, ref raw);
            value = (global::Lorrenix.LorrenixItemKind)raw;
        }
    }
}
