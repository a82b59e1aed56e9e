// Written half of the generator's serializer: Write, Read, WriteDelta and ReadDelta for Lorrenix.LorrenixPhase, field by field as in DwarfInn_DayArrivals_Serializer.
using System.Runtime.CompilerServices;
using PurrNet.Packing;

namespace Lorrenix.PurrNet.CodeGen.Serializers
{
    public static partial class Lorrenix_LorrenixPhase_Serializer
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Write(BitPacker stream, global::Lorrenix.LorrenixPhase value)
        {
            // The enum travels as its underlying byte.
            Packer<byte>.Write(stream, (byte)value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Read(BitPacker stream, ref global::Lorrenix.LorrenixPhase value)
        {
            byte raw = default;
            Packer<byte>.Read(stream, ref raw);
            value = (global::Lorrenix.LorrenixPhase)raw;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool WriteDelta(BitPacker stream, global::Lorrenix.LorrenixPhase oldValue, global::Lorrenix.LorrenixPhase value)
        {
            // One change bit, then the new value only when it differs.
            return DeltaPacker<byte>.WriteFunc(stream, (byte)oldValue, (byte)value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ReadDelta(BitPacker stream, global::Lorrenix.LorrenixPhase oldValue, ref global::Lorrenix.LorrenixPhase value)
        {
            byte raw = default;
            DeltaPacker<byte>.ReadFunc(stream, (byte)oldValue, ref raw);
            value = (global::Lorrenix.LorrenixPhase)raw;
        }
    }
}
