// Written half of the generator's serializer: Write, Read, WriteDelta and ReadDelta for Gameplay.QuotaRolloverMode, field by field as in DwarfInn_DayArrivals_Serializer.
using System.Runtime.CompilerServices;
using PurrNet.Packing;

namespace Gameplay.PurrNet.CodeGen.Serializers
{
    public static partial class Gameplay_QuotaRolloverMode_Serializer
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Write(BitPacker stream, global::Gameplay.QuotaRolloverMode value)
        {
            // The enum travels as its underlying byte.
            Packer<byte>.Write(stream, (byte)value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Read(BitPacker stream, ref global::Gameplay.QuotaRolloverMode value)
        {
            byte raw = default;
            Packer<byte>.Read(stream, ref raw);
            value = (global::Gameplay.QuotaRolloverMode)raw;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool WriteDelta(BitPacker stream, global::Gameplay.QuotaRolloverMode oldValue, global::Gameplay.QuotaRolloverMode value)
        {
            // One change bit, then the new value only when it differs.
            return DeltaPacker<byte>.WriteFunc(stream, (byte)oldValue, (byte)value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ReadDelta(BitPacker stream, global::Gameplay.QuotaRolloverMode oldValue, ref global::Gameplay.QuotaRolloverMode value)
        {
            byte raw = default;
            DeltaPacker<byte>.ReadFunc(stream, (byte)oldValue, ref raw);
            value = (global::Gameplay.QuotaRolloverMode)raw;
        }
    }
}
