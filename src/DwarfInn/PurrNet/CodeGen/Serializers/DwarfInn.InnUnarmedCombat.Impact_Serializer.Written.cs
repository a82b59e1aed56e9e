// Written half of the generator's serializer: Write, Read, WriteDelta and ReadDelta for DwarfInn.InnUnarmedCombat.Impact, field by field as in DwarfInn_DayArrivals_Serializer.
using System.Runtime.CompilerServices;
using PurrNet.Packing;

namespace DwarfInn.PurrNet.CodeGen.Serializers
{
    public static partial class DwarfInn_InnUnarmedCombat_Impact_Serializer
    {
        /// <summary>
        /// Writes six fields with no null or change flag: the float At, the bool Push, Glove
        /// through its own packer, then the three Vector3s Origin, Direction and Root.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Write(BitPacker stream, global::DwarfInn.InnUnarmedCombat.Impact value)
        {
            // Fields in declaration order; Read consumes them in the same order.
            Packer<float>.Write(stream, value.At);
            Packer<bool>.Write(stream, value.Push);
            Packer<global::DwarfInn.BoxingGloveInteraction>.Write(stream, value.Glove);
            Packer<global::UnityEngine.Vector3>.Write(stream, value.Origin);
            Packer<global::UnityEngine.Vector3>.Write(stream, value.Direction);
            Packer<global::UnityEngine.Vector3>.Write(stream, value.Root);
        }

        /// <summary>
        /// Fields are overwritten in place through the ref, in Write's order. Origin, Direction and
        /// Root are three Vector3 reads in a row, so swapping two of them in one method alone would
        /// still decode without error but exchange the vectors.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Read(BitPacker stream, ref global::DwarfInn.InnUnarmedCombat.Impact value)
        {
            Packer<float>.Read(stream, ref value.At);
            Packer<bool>.Read(stream, ref value.Push);
            Packer<global::DwarfInn.BoxingGloveInteraction>.Read(stream, ref value.Glove);
            Packer<global::UnityEngine.Vector3>.Read(stream, ref value.Origin);
            Packer<global::UnityEngine.Vector3>.Read(stream, ref value.Direction);
            Packer<global::UnityEngine.Vector3>.Read(stream, ref value.Root);
        }

        /// <summary>
        /// Returns whether any of the six fields differs from oldValue. When true, the change bit
        /// stays set with each field's delta behind it.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool WriteDelta(BitPacker stream, global::DwarfInn.InnUnarmedCombat.Impact oldValue, global::DwarfInn.InnUnarmedCombat.Impact value)
        {
            // The flag bit is set first and cleared again when no field differs, so an unchanged value
            // costs one bit.
            int flagBit = stream.AdvanceOneBitAndSet();
            bool hasChanges = false;
            // |= evaluates every WriteFunc, so all six calls run even after the first difference
            // is found. A change to Push alone still passes through the calls for At, Glove and
            // the three vectors, keeping the order ReadDelta expects.
            hasChanges |= DeltaPacker<float>.WriteFunc(stream, oldValue.At, value.At);
            hasChanges |= DeltaPacker<bool>.WriteFunc(stream, oldValue.Push, value.Push);
            hasChanges |= DeltaPacker<global::DwarfInn.BoxingGloveInteraction>.WriteFunc(stream, oldValue.Glove, value.Glove);
            hasChanges |= DeltaPacker<global::UnityEngine.Vector3>.WriteFunc(stream, oldValue.Origin, value.Origin);
            hasChanges |= DeltaPacker<global::UnityEngine.Vector3>.WriteFunc(stream, oldValue.Direction, value.Direction);
            hasChanges |= DeltaPacker<global::UnityEngine.Vector3>.WriteFunc(stream, oldValue.Root, value.Root);

            if (!hasChanges)
            {
                // After this reset, ReadDelta sees a cleared bit and copies oldValue.
                stream.ResetFlagAtAndMovePosition(flagBit);
                return false;
            }
            return true;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ReadDelta(BitPacker stream, global::DwarfInn.InnUnarmedCombat.Impact oldValue, ref global::DwarfInn.InnUnarmedCombat.Impact value)
        {
            // This is the bit WriteDelta set at flagBit and possibly reset.
            bool hasChanges = stream.ReadBit();
            if (hasChanges)
            {
                // Reads in WriteDelta's order. Each field is decoded against the same field of
                // oldValue and written into value by ref.
                DeltaPacker<float>.ReadFunc(stream, oldValue.At, ref value.At);
                DeltaPacker<bool>.ReadFunc(stream, oldValue.Push, ref value.Push);
                DeltaPacker<global::DwarfInn.BoxingGloveInteraction>.ReadFunc(stream, oldValue.Glove, ref value.Glove);
                DeltaPacker<global::UnityEngine.Vector3>.ReadFunc(stream, oldValue.Origin, ref value.Origin);
                DeltaPacker<global::UnityEngine.Vector3>.ReadFunc(stream, oldValue.Direction, ref value.Direction);
                DeltaPacker<global::UnityEngine.Vector3>.ReadFunc(stream, oldValue.Root, ref value.Root);
            }
            else
                value = Packer.Copy(ref oldValue);
        }
    }
}
