// Written half of the generator's serializer: Write, Read, WriteDelta and ReadDelta for Gameplay.QuotaPeriod, field by field as in DwarfInn_DayArrivals_Serializer.
using System.Runtime.CompilerServices;
using PurrNet.Packing;

namespace Gameplay.PurrNet.CodeGen.Serializers
{
    public static partial class Gameplay_QuotaPeriod_Serializer
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Write(BitPacker stream, global::Gameplay.QuotaPeriod value)
        {
            // Fields in declaration order; Read consumes them in the same order.
            Packer<float>.Write(stream, value.targetAmount);
            Packer<int>.Write(stream, value.days);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Read(BitPacker stream, ref global::Gameplay.QuotaPeriod value)
        {
            Packer<float>.Read(stream, ref value.targetAmount);
            Packer<int>.Read(stream, ref value.days);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool WriteDelta(BitPacker stream, global::Gameplay.QuotaPeriod oldValue, global::Gameplay.QuotaPeriod value)
        {
            // The flag bit is set first and cleared again when no field differs, so an unchanged value
            // costs one bit.
            int flagBit = stream.AdvanceOneBitAndSet();
            bool hasChanges = false;
            hasChanges |= DeltaPacker<float>.WriteFunc(stream, oldValue.targetAmount, value.targetAmount);
            hasChanges |= DeltaPacker<int>.WriteFunc(stream, oldValue.days, value.days);

            if (!hasChanges)
            {
                stream.ResetFlagAtAndMovePosition(flagBit);
                return false;
            }
            return true;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ReadDelta(BitPacker stream, global::Gameplay.QuotaPeriod oldValue, ref global::Gameplay.QuotaPeriod value)
        {
            bool hasChanges = stream.ReadBit();
            if (hasChanges)
            {
                DeltaPacker<float>.ReadFunc(stream, oldValue.targetAmount, ref value.targetAmount);
                DeltaPacker<int>.ReadFunc(stream, oldValue.days, ref value.days);
            }
            else
                value = Packer.Copy(ref oldValue);
        }
    }
}
