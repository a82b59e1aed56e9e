// Written half of the generator's serializer: Write, Read, WriteDelta and ReadDelta for DwarfInn.ArrivalQuota, field by field as in DwarfInn_DayArrivals_Serializer.
using System.Runtime.CompilerServices;
using PurrNet.Packing;

namespace DwarfInn.PurrNet.CodeGen.Serializers
{
    public static partial class DwarfInn_ArrivalQuota_Serializer
    {
        /// <summary>
        /// Writes four fields with no null or change flag: guest, the mode, count as a Vector2Int
        /// and percent as a Vector2.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Write(BitPacker stream, global::DwarfInn.ArrivalQuota value)
        {
            // Fields in declaration order; Read consumes them in the same order.
            Packer<global::DwarfInn.GuestDefinition>.Write(stream, value.guest);
            Packer<global::DwarfInn.QuotaMode>.Write(stream, value.mode);
            Packer<global::UnityEngine.Vector2Int>.Write(stream, value.count);
            Packer<global::UnityEngine.Vector2>.Write(stream, value.percent);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Read(BitPacker stream, ref global::DwarfInn.ArrivalQuota value)
        {
            // Fields are filled in place through the ref, in Write's order. count and percent
            // differ in type, Vector2Int and Vector2, so each must stay paired with its own packer
            // on both sides.
            Packer<global::DwarfInn.GuestDefinition>.Read(stream, ref value.guest);
            Packer<global::DwarfInn.QuotaMode>.Read(stream, ref value.mode);
            Packer<global::UnityEngine.Vector2Int>.Read(stream, ref value.count);
            Packer<global::UnityEngine.Vector2>.Read(stream, ref value.percent);
        }

        /// <summary>
        /// Returns true when any of the four fields differs from oldValue, leaving their deltas
        /// after the set bit. Otherwise returns false with the bit reset.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool WriteDelta(BitPacker stream, global::DwarfInn.ArrivalQuota oldValue, global::DwarfInn.ArrivalQuota value)
        {
            // The flag bit is set first and cleared again when no field differs, so an unchanged value
            // costs one bit.
            int flagBit = stream.AdvanceOneBitAndSet();
            bool hasChanges = false;
            // |= keeps every WriteFunc call. A quota whose only change is mode still runs the
            // calls for guest, count and percent, in the order ReadDelta reads them.
            hasChanges |= DeltaPacker<global::DwarfInn.GuestDefinition>.WriteFunc(stream, oldValue.guest, value.guest);
            hasChanges |= DeltaPacker<global::DwarfInn.QuotaMode>.WriteFunc(stream, oldValue.mode, value.mode);
            hasChanges |= DeltaPacker<global::UnityEngine.Vector2Int>.WriteFunc(stream, oldValue.count, value.count);
            hasChanges |= DeltaPacker<global::UnityEngine.Vector2>.WriteFunc(stream, oldValue.percent, value.percent);

            if (!hasChanges)
            {
                // Once the bit is reset, ReadDelta reads it as clear and copies oldValue.
                stream.ResetFlagAtAndMovePosition(flagBit);
                return false;
            }
            return true;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ReadDelta(BitPacker stream, global::DwarfInn.ArrivalQuota oldValue, ref global::DwarfInn.ArrivalQuota value)
        {
            // This mirrors the bit WriteDelta left at flagBit.
            bool hasChanges = stream.ReadBit();
            if (hasChanges)
            {
                // Same order as WriteDelta. Each ReadFunc decodes against oldValue's field and
                // writes into value's field by ref.
                DeltaPacker<global::DwarfInn.GuestDefinition>.ReadFunc(stream, oldValue.guest, ref value.guest);
                DeltaPacker<global::DwarfInn.QuotaMode>.ReadFunc(stream, oldValue.mode, ref value.mode);
                DeltaPacker<global::UnityEngine.Vector2Int>.ReadFunc(stream, oldValue.count, ref value.count);
                DeltaPacker<global::UnityEngine.Vector2>.ReadFunc(stream, oldValue.percent, ref value.percent);
            }
            else
                value = Packer.Copy(ref oldValue);
        }
    }
}
