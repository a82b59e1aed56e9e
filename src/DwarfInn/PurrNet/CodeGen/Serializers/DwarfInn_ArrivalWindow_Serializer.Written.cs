// Written half of the generator's serializer: Write, Read, WriteDelta and ReadDelta for DwarfInn.ArrivalWindow, field by field as in DwarfInn_DayArrivals_Serializer.
using System.Runtime.CompilerServices;
using PurrNet.Packing;

namespace DwarfInn.PurrNet.CodeGen.Serializers
{
    public static partial class DwarfInn_ArrivalWindow_Serializer
    {
        /// <summary>
        /// Writes seven fields: start and end as GameClockTime, guestsPerHour, the useWindowTotal
        /// switch, guestsPerWindow, then the two lists. Both Vector2Int fields are written whatever
        /// useWindowTotal holds, so the switch never shortens the encoding.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Write(BitPacker stream, global::DwarfInn.ArrivalWindow value)
        {
            // Fields in declaration order; Read consumes them in the same order.
            Packer<global::DwarfInn.GameClockTime>.Write(stream, value.start);
            Packer<global::DwarfInn.GameClockTime>.Write(stream, value.end);
            Packer<global::UnityEngine.Vector2Int>.Write(stream, value.guestsPerHour);
            Packer<bool>.Write(stream, value.useWindowTotal);
            Packer<global::UnityEngine.Vector2Int>.Write(stream, value.guestsPerWindow);
            // randomGuests and quotas are packed by the packers for their List types, after all
            // the other fields.
            Packer<global::System.Collections.Generic.List<global::DwarfInn.GuestDefinition>>.Write(stream, value.randomGuests);
            Packer<global::System.Collections.Generic.List<global::DwarfInn.ArrivalQuota>>.Write(stream, value.quotas);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Read(BitPacker stream, ref global::DwarfInn.ArrivalWindow value)
        {
            // Fields are filled in place through ref, in Write's order. start and end share the
            // GameClockTime type, and guestsPerHour and guestsPerWindow share Vector2Int. A swap
            // within one method alone would therefore still decode but exchange the two values.
            Packer<global::DwarfInn.GameClockTime>.Read(stream, ref value.start);
            Packer<global::DwarfInn.GameClockTime>.Read(stream, ref value.end);
            Packer<global::UnityEngine.Vector2Int>.Read(stream, ref value.guestsPerHour);
            Packer<bool>.Read(stream, ref value.useWindowTotal);
            Packer<global::UnityEngine.Vector2Int>.Read(stream, ref value.guestsPerWindow);
            // The list fields are passed by ref, so the List packer is able to assign a different
            // list to value.randomGuests and value.quotas.
            Packer<global::System.Collections.Generic.List<global::DwarfInn.GuestDefinition>>.Read(stream, ref value.randomGuests);
            Packer<global::System.Collections.Generic.List<global::DwarfInn.ArrivalQuota>>.Read(stream, ref value.quotas);
        }

        /// <summary>
        /// Returns true when any of the seven fields differs from oldValue, leaving their deltas
        /// after the set bit. Returns false otherwise.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool WriteDelta(BitPacker stream, global::DwarfInn.ArrivalWindow oldValue, global::DwarfInn.ArrivalWindow value)
        {
            // The flag bit is set first and cleared again when no field differs, so an unchanged value
            // costs one bit.
            int flagBit = stream.AdvanceOneBitAndSet();
            bool hasChanges = false;
            // |= keeps every call. A window whose only change is end still runs WriteFunc for the
            // other six fields, in the order ReadDelta reads them.
            hasChanges |= DeltaPacker<global::DwarfInn.GameClockTime>.WriteFunc(stream, oldValue.start, value.start);
            hasChanges |= DeltaPacker<global::DwarfInn.GameClockTime>.WriteFunc(stream, oldValue.end, value.end);
            hasChanges |= DeltaPacker<global::UnityEngine.Vector2Int>.WriteFunc(stream, oldValue.guestsPerHour, value.guestsPerHour);
            hasChanges |= DeltaPacker<bool>.WriteFunc(stream, oldValue.useWindowTotal, value.useWindowTotal);
            hasChanges |= DeltaPacker<global::UnityEngine.Vector2Int>.WriteFunc(stream, oldValue.guestsPerWindow, value.guestsPerWindow);
            // The two lists are compared with oldValue's lists by the delta packers for their List
            // types.
            hasChanges |= DeltaPacker<global::System.Collections.Generic.List<global::DwarfInn.GuestDefinition>>.WriteFunc(stream, oldValue.randomGuests, value.randomGuests);
            hasChanges |= DeltaPacker<global::System.Collections.Generic.List<global::DwarfInn.ArrivalQuota>>.WriteFunc(stream, oldValue.quotas, value.quotas);

            if (!hasChanges)
            {
                // After the reset, ReadDelta sees a cleared bit and copies oldValue instead of
                // reading deltas.
                stream.ResetFlagAtAndMovePosition(flagBit);
                return false;
            }
            return true;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ReadDelta(BitPacker stream, global::DwarfInn.ArrivalWindow oldValue, ref global::DwarfInn.ArrivalWindow value)
        {
            // This is the bit WriteDelta set at flagBit and reset when nothing differed.
            bool hasChanges = stream.ReadBit();
            if (hasChanges)
            {
                // Same order as WriteDelta. Each field is decoded against oldValue's field and
                // written into value's field by ref.
                DeltaPacker<global::DwarfInn.GameClockTime>.ReadFunc(stream, oldValue.start, ref value.start);
                DeltaPacker<global::DwarfInn.GameClockTime>.ReadFunc(stream, oldValue.end, ref value.end);
                DeltaPacker<global::UnityEngine.Vector2Int>.ReadFunc(stream, oldValue.guestsPerHour, ref value.guestsPerHour);
                DeltaPacker<bool>.ReadFunc(stream, oldValue.useWindowTotal, ref value.useWindowTotal);
                DeltaPacker<global::UnityEngine.Vector2Int>.ReadFunc(stream, oldValue.guestsPerWindow, ref value.guestsPerWindow);
                // The list deltas are decoded with oldValue's lists as the baseline. The ref
                // allows value's list fields to receive the result.
                DeltaPacker<global::System.Collections.Generic.List<global::DwarfInn.GuestDefinition>>.ReadFunc(stream, oldValue.randomGuests, ref value.randomGuests);
                DeltaPacker<global::System.Collections.Generic.List<global::DwarfInn.ArrivalQuota>>.ReadFunc(stream, oldValue.quotas, ref value.quotas);
            }
            else
                value = Packer.Copy(ref oldValue);
        }
    }
}
