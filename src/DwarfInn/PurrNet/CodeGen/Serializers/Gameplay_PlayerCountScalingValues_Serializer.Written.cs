// Written half of the generator's serializer: Write, Read, WriteDelta and ReadDelta for Gameplay.PlayerCountScalingValues, field by field as in DwarfInn_DayArrivals_Serializer.
using System.Runtime.CompilerServices;
using PurrNet.Packing;

namespace Gameplay.PurrNet.CodeGen.Serializers
{
    public static partial class Gameplay_PlayerCountScalingValues_Serializer
    {
        /// <summary>
        /// Always writes all three floats in declaration order, even for Default, where each is 1f;
        /// Read expects exactly that order.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Write(BitPacker stream, global::Gameplay.PlayerCountScalingValues value)
        {
            // Fields in declaration order; Read consumes them in the same order.
            Packer<float>.Write(stream, value.incidentFrequencyMultiplier);
            Packer<float>.Write(stream, value.availableTimeMultiplier);
            Packer<float>.Write(stream, value.workDurationMultiplier);
        }

        /// <summary>
        /// Overwrites all three multipliers of the caller's value in place, in the order Write sent
        /// them.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Read(BitPacker stream, ref global::Gameplay.PlayerCountScalingValues value)
        {
            Packer<float>.Read(stream, ref value.incidentFrequencyMultiplier);
            Packer<float>.Read(stream, ref value.availableTimeMultiplier);
            Packer<float>.Read(stream, ref value.workDurationMultiplier);
        }

        /// <summary>
        /// Returns false only if no multiplier differs from oldValue. Moving just
        /// availableTimeMultiplier from 1 to 1.25 still returns true, while the other two report no
        /// change.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool WriteDelta(BitPacker stream, global::Gameplay.PlayerCountScalingValues oldValue, global::Gameplay.PlayerCountScalingValues value)
        {
            // The flag bit is set first and cleared again when no field differs, so an unchanged value
            // costs one bit.
            int flagBit = stream.AdvanceOneBitAndSet();
            bool hasChanges = false;
            // The |= keeps all three float delta writers running whatever the earlier results
            // were. ReadDelta relies on this because it reads all three whenever the flag is set.
            hasChanges |= DeltaPacker<float>.WriteFunc(stream, oldValue.incidentFrequencyMultiplier, value.incidentFrequencyMultiplier);
            hasChanges |= DeltaPacker<float>.WriteFunc(stream, oldValue.availableTimeMultiplier, value.availableTimeMultiplier);
            hasChanges |= DeltaPacker<float>.WriteFunc(stream, oldValue.workDurationMultiplier, value.workDurationMultiplier);

            if (!hasChanges)
            {
                stream.ResetFlagAtAndMovePosition(flagBit);
                return false;
            }
            return true;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ReadDelta(BitPacker stream, global::Gameplay.PlayerCountScalingValues oldValue, ref global::Gameplay.PlayerCountScalingValues value)
        {
            // A clear flag means the sender saw no change, so value is rebuilt from oldValue and
            // no field bits are read.
            bool hasChanges = stream.ReadBit();
            if (hasChanges)
            {
                // Each multiplier is decoded against the same field of oldValue, so both sides
                // must hold the same previous value for the results to match.
                DeltaPacker<float>.ReadFunc(stream, oldValue.incidentFrequencyMultiplier, ref value.incidentFrequencyMultiplier);
                DeltaPacker<float>.ReadFunc(stream, oldValue.availableTimeMultiplier, ref value.availableTimeMultiplier);
                DeltaPacker<float>.ReadFunc(stream, oldValue.workDurationMultiplier, ref value.workDurationMultiplier);
            }
            else
                value = Packer.Copy(ref oldValue);
        }
    }
}
