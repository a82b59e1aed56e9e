// Written half of the generator's serializer: Write, Read, WriteDelta and ReadDelta for DwarfInn.DayTimelineEvent, field by field as in DwarfInn_DayArrivals_Serializer.
using System.Runtime.CompilerServices;
using PurrNet.Packing;

namespace DwarfInn.PurrNet.CodeGen.Serializers
{
    public static partial class DwarfInn_DayTimelineEvent_Serializer
    {
        /// <summary>
        /// Each field goes through its own Packer&lt;T&gt;, so its size in the stream depends on
        /// that type's writer; the two GameClockTime fields use the Write registered by
        /// DwarfInn_GameClockTime_Serializer.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Write(BitPacker stream, global::DwarfInn.DayTimelineEvent value)
        {
            // Fields in declaration order; Read consumes them in the same order.
            Packer<string>.Write(stream, value.label);
            Packer<global::DwarfInn.DayEventKind>.Write(stream, value.kind);
            Packer<global::DwarfInn.GameClockTime>.Write(stream, value.startTime);
            Packer<global::DwarfInn.GameClockTime>.Write(stream, value.endTime);
            Packer<global::UnityEngine.Sprite>.Write(stream, value.icon);
            Packer<bool>.Write(stream, value.important);
            Packer<global::UnityEngine.Color>.Write(stream, value.color);
        }

        /// <summary>
        /// Overwrites each field of the caller's value through ref, in the same order Write sent
        /// them. Adding, removing or reordering a field here without the same change in Write
        /// shifts every later field: swapping kind and label, for example, would decode the label's
        /// bits as a DayEventKind.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Read(BitPacker stream, ref global::DwarfInn.DayTimelineEvent value)
        {
            Packer<string>.Read(stream, ref value.label);
            Packer<global::DwarfInn.DayEventKind>.Read(stream, ref value.kind);
            Packer<global::DwarfInn.GameClockTime>.Read(stream, ref value.startTime);
            Packer<global::DwarfInn.GameClockTime>.Read(stream, ref value.endTime);
            Packer<global::UnityEngine.Sprite>.Read(stream, ref value.icon);
            Packer<bool>.Read(stream, ref value.important);
            Packer<global::UnityEngine.Color>.Read(stream, ref value.color);
        }

        /// <summary>
        /// Returns true when at least one field differs from oldValue. Returns false when the whole
        /// value shrank to the single cleared flag bit.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool WriteDelta(BitPacker stream, global::DwarfInn.DayTimelineEvent oldValue, global::DwarfInn.DayTimelineEvent value)
        {
            // The flag bit is set first and cleared again when no field differs, so an unchanged value
            // costs one bit.
            int flagBit = stream.AdvanceOneBitAndSet();
            bool hasChanges = false;
            // Uses |= rather than ||, so every field's delta writer still runs after an earlier
            // field has reported a change. This keeps the field sequence that ReadDelta walks
            // complete.
            hasChanges |= DeltaPacker<string>.WriteFunc(stream, oldValue.label, value.label);
            hasChanges |= DeltaPacker<global::DwarfInn.DayEventKind>.WriteFunc(stream, oldValue.kind, value.kind);
            hasChanges |= DeltaPacker<global::DwarfInn.GameClockTime>.WriteFunc(stream, oldValue.startTime, value.startTime);
            hasChanges |= DeltaPacker<global::DwarfInn.GameClockTime>.WriteFunc(stream, oldValue.endTime, value.endTime);
            hasChanges |= DeltaPacker<global::UnityEngine.Sprite>.WriteFunc(stream, oldValue.icon, value.icon);
            hasChanges |= DeltaPacker<bool>.WriteFunc(stream, oldValue.important, value.important);
            hasChanges |= DeltaPacker<global::UnityEngine.Color>.WriteFunc(stream, oldValue.color, value.color);

            if (!hasChanges)
            {
                stream.ResetFlagAtAndMovePosition(flagBit);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Mirrors WriteDelta. The first bit is the change flag WriteDelta left set or cleared, and
        /// each field delta is decoded against the matching field of oldValue.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ReadDelta(BitPacker stream, global::DwarfInn.DayTimelineEvent oldValue, ref global::DwarfInn.DayTimelineEvent value)
        {
            // When the flag is clear no field data follows, so value becomes a copy of oldValue
            // and nothing more is read from the stream.
            bool hasChanges = stream.ReadBit();
            if (hasChanges)
            {
                DeltaPacker<string>.ReadFunc(stream, oldValue.label, ref value.label);
                DeltaPacker<global::DwarfInn.DayEventKind>.ReadFunc(stream, oldValue.kind, ref value.kind);
                DeltaPacker<global::DwarfInn.GameClockTime>.ReadFunc(stream, oldValue.startTime, ref value.startTime);
                DeltaPacker<global::DwarfInn.GameClockTime>.ReadFunc(stream, oldValue.endTime, ref value.endTime);
                DeltaPacker<global::UnityEngine.Sprite>.ReadFunc(stream, oldValue.icon, ref value.icon);
                DeltaPacker<bool>.ReadFunc(stream, oldValue.important, ref value.important);
                DeltaPacker<global::UnityEngine.Color>.ReadFunc(stream, oldValue.color, ref value.color);
            }
            else
                value = Packer.Copy(ref oldValue);
        }
    }
}
