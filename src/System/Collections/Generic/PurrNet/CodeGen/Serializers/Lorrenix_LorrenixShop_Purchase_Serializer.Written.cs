// Written half of the generator's serializer: Write, Read, WriteDelta and ReadDelta for Lorrenix.LorrenixShop.Purchase, field by field as in DwarfInn_DayArrivals_Serializer.
using System.Runtime.CompilerServices;
using PurrNet.Packing;

namespace Lorrenix.PurrNet.CodeGen.Serializers
{
    public static partial class Lorrenix_LorrenixShop_Purchase_Serializer
    {
        /// <summary>
        /// Fields go out in a fixed order, item through wasLocked. Read, WriteDelta and ReadDelta
        /// walk the same order, and the shown calls write no field names. So a field that is added,
        /// removed or moved must change in all four methods alike, or every later field is read
        /// from the wrong bits.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Write(BitPacker stream, global::Lorrenix.LorrenixShop.Purchase value)
        {
            // A null reference is written as its null flag only, with no fields after it.
            if (!stream.WriteIsNull<global::Lorrenix.LorrenixShop.Purchase>(value))
                return;

            Packer<global::Lorrenix.LorrenixItem>.Write(stream, value.item);
            Packer<global::UnityEngine.Vector3>.Write(stream, value.local);
            Packer<global::UnityEngine.Vector3>.Write(stream, value.original);
            Packer<global::UnityEngine.Quaternion>.Write(stream, value.rotation);
            Packer<global::UnityEngine.Quaternion>.Write(stream, value.originalRotation);
            Packer<int>.Write(stream, value.price);
            Packer<bool>.Write(stream, value.wasLocked);
        }

        /// <summary>
        /// Mirrors Write step for step: the null flag first, then the same seven fields in the same
        /// order and with the same packer types.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Read(BitPacker stream, ref global::Lorrenix.LorrenixShop.Purchase value)
        {
            // On a null flag no fields follow; otherwise an instance exists to read into.
            if (!stream.ReadIsNull<global::Lorrenix.LorrenixShop.Purchase>(ref value))
                return;

            Packer<global::Lorrenix.LorrenixItem>.Read(stream, ref value.item);
            Packer<global::UnityEngine.Vector3>.Read(stream, ref value.local);
            Packer<global::UnityEngine.Vector3>.Read(stream, ref value.original);
            Packer<global::UnityEngine.Quaternion>.Read(stream, ref value.rotation);
            Packer<global::UnityEngine.Quaternion>.Read(stream, ref value.originalRotation);
            Packer<int>.Read(stream, ref value.price);
            Packer<bool>.Read(stream, ref value.wasLocked);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool WriteDelta(BitPacker stream, global::Lorrenix.LorrenixShop.Purchase oldValue, global::Lorrenix.LorrenixShop.Purchase value)
        {
            // Reserves the change bit before anything else and keeps its index, so the bit can be
            // cleared after all fields are compared. ReadDelta reads this bit first.
            var handleIndex = stream.AdvanceOneBitAndSet();
            bool hasChanges = false;
            // A null new value is written here as its null flag and counts as a change.
            if (!stream.HandleNullScenarios(oldValue, value, ref hasChanges))
                return true;
            // The compound |= always evaluates its right side, so every field's delta is written
            // even after an earlier field has already reported a change. A short-circuit || would
            // leave the later fields out of the stream.
            hasChanges |= DeltaPacker<global::Lorrenix.LorrenixItem>.WriteFunc(stream, oldValue.item, value.item);
            hasChanges |= DeltaPacker<global::UnityEngine.Vector3>.WriteFunc(stream, oldValue.local, value.local);
            hasChanges |= DeltaPacker<global::UnityEngine.Vector3>.WriteFunc(stream, oldValue.original, value.original);
            hasChanges |= DeltaPacker<global::UnityEngine.Quaternion>.WriteFunc(stream, oldValue.rotation, value.rotation);
            hasChanges |= DeltaPacker<global::UnityEngine.Quaternion>.WriteFunc(stream, oldValue.originalRotation, value.originalRotation);
            hasChanges |= DeltaPacker<int>.WriteFunc(stream, oldValue.price, value.price);
            hasChanges |= DeltaPacker<bool>.WriteFunc(stream, oldValue.wasLocked, value.wasLocked);
            // When no field changed, the reserved bit is cleared at handleIndex and false is
            // returned. ReadDelta then reads a 0 there, takes oldValue and reads no field deltas.
            if (!hasChanges)
            {
                stream.ResetFlagAtAndMovePosition(handleIndex);
                return false;
            }
            return true;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ReadDelta(BitPacker stream, global::Lorrenix.LorrenixShop.Purchase oldValue, ref global::Lorrenix.LorrenixShop.Purchase value)
        {
            // A 0 change bit means nothing changed since oldValue: value becomes Packer.Copy of
            // oldValue and nothing more is read for this value.
            if (!stream.ReadBit())
            {
                value = Packer.Copy(ref oldValue);
                return;
            }
            // The null flag follows the change bit, as the writer put it.
            if (!stream.ReadIsNull<global::Lorrenix.LorrenixShop.Purchase>(ref value))
                return;
            // Each field delta is read against the matching old field, in the order WriteDelta
            // wrote them; a change of order on one side breaks the other.
            DeltaPacker<global::Lorrenix.LorrenixItem>.ReadFunc(stream, oldValue.item, ref value.item);
            DeltaPacker<global::UnityEngine.Vector3>.ReadFunc(stream, oldValue.local, ref value.local);
            DeltaPacker<global::UnityEngine.Vector3>.ReadFunc(stream, oldValue.original, ref value.original);
            DeltaPacker<global::UnityEngine.Quaternion>.ReadFunc(stream, oldValue.rotation, ref value.rotation);
            DeltaPacker<global::UnityEngine.Quaternion>.ReadFunc(stream, oldValue.originalRotation, ref value.originalRotation);
            DeltaPacker<int>.ReadFunc(stream, oldValue.price, ref value.price);
            DeltaPacker<bool>.ReadFunc(stream, oldValue.wasLocked, ref value.wasLocked);
        }
    }
}
