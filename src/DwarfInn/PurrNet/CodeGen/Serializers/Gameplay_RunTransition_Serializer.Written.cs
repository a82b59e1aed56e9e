// Written half of the generator's serializer: Write, Read, WriteDelta and ReadDelta for Gameplay.RunTransition, field by field as in DwarfInn_DayArrivals_Serializer.
using System.Runtime.CompilerServices;
using PurrNet.Packing;

namespace Gameplay.PurrNet.CodeGen.Serializers
{
    public static partial class Gameplay_RunTransition_Serializer
    {
        /// <summary>
        /// Writes four fields with no null check: trigger and outcome through their own packers,
        /// then targetPhase as an int and advanceQuotaPeriod as a bool.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Write(BitPacker stream, global::Gameplay.RunTransition value)
        {
            // Fields in declaration order; Read consumes them in the same order.
            Packer<global::Gameplay.RunTransitionTrigger>.Write(stream, value.trigger);
            Packer<global::Gameplay.RunTransitionOutcome>.Write(stream, value.outcome);
            Packer<int>.Write(stream, value.targetPhase);
            Packer<bool>.Write(stream, value.advanceQuotaPeriod);
        }

        /// <summary>
        /// Fills each field of the caller's value by ref, in the order Write sent them.
        /// RunPhaseDefinition's transitions list carries values of this type, so a mismatch here
        /// misreads that list and everything after it.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Read(BitPacker stream, ref global::Gameplay.RunTransition value)
        {
            Packer<global::Gameplay.RunTransitionTrigger>.Read(stream, ref value.trigger);
            Packer<global::Gameplay.RunTransitionOutcome>.Read(stream, ref value.outcome);
            Packer<int>.Read(stream, ref value.targetPhase);
            Packer<bool>.Read(stream, ref value.advanceQuotaPeriod);
        }

        /// <summary>
        /// Returns false only when trigger, outcome, targetPhase and advanceQuotaPeriod all equal
        /// oldValue's. Changing targetPhase from 2 to 3 alone returns true.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool WriteDelta(BitPacker stream, global::Gameplay.RunTransition oldValue, global::Gameplay.RunTransition value)
        {
            // The flag bit is set first and cleared again when no field differs, so an unchanged value
            // costs one bit.
            int flagBit = stream.AdvanceOneBitAndSet();
            bool hasChanges = false;
            // The |= keeps every field writer running after an earlier change, so ReadDelta can
            // read all four field deltas whenever the flag is set.
            hasChanges |= DeltaPacker<global::Gameplay.RunTransitionTrigger>.WriteFunc(stream, oldValue.trigger, value.trigger);
            hasChanges |= DeltaPacker<global::Gameplay.RunTransitionOutcome>.WriteFunc(stream, oldValue.outcome, value.outcome);
            hasChanges |= DeltaPacker<int>.WriteFunc(stream, oldValue.targetPhase, value.targetPhase);
            hasChanges |= DeltaPacker<bool>.WriteFunc(stream, oldValue.advanceQuotaPeriod, value.advanceQuotaPeriod);

            if (!hasChanges)
            {
                stream.ResetFlagAtAndMovePosition(flagBit);
                return false;
            }
            return true;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ReadDelta(BitPacker stream, global::Gameplay.RunTransition oldValue, ref global::Gameplay.RunTransition value)
        {
            // The first bit is the change flag WriteDelta left behind; if it is clear, value
            // becomes a copy of oldValue.
            bool hasChanges = stream.ReadBit();
            if (hasChanges)
            {
                // Each field is decoded against oldValue's matching field into value's field, in
                // WriteDelta's order.
                DeltaPacker<global::Gameplay.RunTransitionTrigger>.ReadFunc(stream, oldValue.trigger, ref value.trigger);
                DeltaPacker<global::Gameplay.RunTransitionOutcome>.ReadFunc(stream, oldValue.outcome, ref value.outcome);
                DeltaPacker<int>.ReadFunc(stream, oldValue.targetPhase, ref value.targetPhase);
                DeltaPacker<bool>.ReadFunc(stream, oldValue.advanceQuotaPeriod, ref value.advanceQuotaPeriod);
            }
            else
                value = Packer.Copy(ref oldValue);
        }
    }
}
