// Written half of the generator's serializer: Write, Read, WriteDelta and ReadDelta for DwarfInn.GuestKnowledge.PendingSight, field by field as in DwarfInn_DayArrivals_Serializer.
using System.Runtime.CompilerServices;
using PurrNet.Packing;

namespace DwarfInn.PurrNet.CodeGen.Serializers
{
    public static partial class DwarfInn_GuestKnowledge_PendingSight_Serializer
    {
        /// <summary>
        /// Writes evidence, observation and beganAt with no null or change flag around them. A full
        /// value costs only what the three packers emit for their types.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Write(BitPacker stream, global::DwarfInn.GuestKnowledge.PendingSight value)
        {
            // Fields in declaration order; Read consumes them in the same order.
            Packer<global::DwarfInn.Evidence>.Write(stream, value.evidence);
            Packer<global::Perception.PerceptionObservation>.Write(stream, value.observation);
            Packer<float>.Write(stream, value.beganAt);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Read(BitPacker stream, ref global::DwarfInn.GuestKnowledge.PendingSight value)
        {
            // Fields are read straight into the caller's value by ref, one after another. If a
            // read throws part-way, the fields before it are already overwritten.
            Packer<global::DwarfInn.Evidence>.Read(stream, ref value.evidence);
            Packer<global::Perception.PerceptionObservation>.Read(stream, ref value.observation);
            Packer<float>.Read(stream, ref value.beganAt);
        }

        /// <summary>
        /// Returns true when any of the three fields differs from oldValue, with their deltas left
        /// after the set bit. Returns false when the value matches oldValue.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool WriteDelta(BitPacker stream, global::DwarfInn.GuestKnowledge.PendingSight oldValue, global::DwarfInn.GuestKnowledge.PendingSight value)
        {
            // The flag bit is set first and cleared again when no field differs, so an unchanged value
            // costs one bit.
            int flagBit = stream.AdvanceOneBitAndSet();
            bool hasChanges = false;
            // The non-short-circuit |= keeps every WriteFunc call, so all three fields always run
            // their delta write. Dropping one call would shift every field that ReadDelta reads
            // after it.
            hasChanges |= DeltaPacker<global::DwarfInn.Evidence>.WriteFunc(stream, oldValue.evidence, value.evidence);
            hasChanges |= DeltaPacker<global::Perception.PerceptionObservation>.WriteFunc(stream, oldValue.observation, value.observation);
            hasChanges |= DeltaPacker<float>.WriteFunc(stream, oldValue.beganAt, value.beganAt);

            if (!hasChanges)
            {
                stream.ResetFlagAtAndMovePosition(flagBit);
                return false;
            }
            return true;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ReadDelta(BitPacker stream, global::DwarfInn.GuestKnowledge.PendingSight oldValue, ref global::DwarfInn.GuestKnowledge.PendingSight value)
        {
            // The bit read here is the one WriteDelta left set, or reset at flagBit.
            bool hasChanges = stream.ReadBit();
            if (hasChanges)
            {
                // The order evidence, observation, beganAt must match WriteDelta. Each ReadFunc
                // decodes a field against the same field of oldValue and writes it into value by
                // ref.
                DeltaPacker<global::DwarfInn.Evidence>.ReadFunc(stream, oldValue.evidence, ref value.evidence);
                DeltaPacker<global::Perception.PerceptionObservation>.ReadFunc(stream, oldValue.observation, ref value.observation);
                DeltaPacker<float>.ReadFunc(stream, oldValue.beganAt, ref value.beganAt);
            }
            else
                value = Packer.Copy(ref oldValue);
        }
    }
}
