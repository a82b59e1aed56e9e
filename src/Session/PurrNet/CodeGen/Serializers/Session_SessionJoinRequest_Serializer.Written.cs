// Written half of the generator's serializer: Write, Read, WriteDelta and ReadDelta for Session.SessionJoinRequest, field by field as in DwarfInn_DayArrivals_Serializer.
using System.Runtime.CompilerServices;
using PurrNet.Packing;

namespace Session.PurrNet.CodeGen.Serializers
{
    public static partial class Session_SessionJoinRequest_Serializer
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Write(BitPacker stream, global::Session.SessionJoinRequest value)
        {
            // Fields in declaration order; Read consumes them in the same order.
            Packer<string>.Write(stream, value.username);
            Packer<byte>.Write(stream, value.preferredColor);
            Packer<global::Session.SessionRole>.Write(stream, value.role);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Read(BitPacker stream, ref global::Session.SessionJoinRequest value)
        {
            // Each ref writes straight into the caller's struct, consuming the stream in the order
            // Write produced it.
            Packer<string>.Read(stream, ref value.username);
            Packer<byte>.Read(stream, ref value.preferredColor);
            Packer<global::Session.SessionRole>.Read(stream, ref value.role);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool WriteDelta(BitPacker stream, global::Session.SessionJoinRequest oldValue, global::Session.SessionJoinRequest value)
        {
            // The flag bit is set first and cleared again when no field differs, so an unchanged value
            // costs one bit.
            int flagBit = stream.AdvanceOneBitAndSet();
            bool hasChanges = false;
            // The bool |= never short-circuits, so every field's WriteFunc runs and writes its own
            // change bit even after an earlier field changed; ReadDelta expects all three in this
            // order. For example, a new username with the same colour and role gives flag 1, the
            // username's bit and data, then two clear bits.
            hasChanges |= DeltaPacker<string>.WriteFunc(stream, oldValue.username, value.username);
            hasChanges |= DeltaPacker<byte>.WriteFunc(stream, oldValue.preferredColor, value.preferredColor);
            hasChanges |= DeltaPacker<global::Session.SessionRole>.WriteFunc(stream, oldValue.role, value.role);

            if (!hasChanges)
            {
                // Returning false tells the caller that nothing in this value differs from
                // oldValue.
                stream.ResetFlagAtAndMovePosition(flagBit);
                return false;
            }
            return true;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ReadDelta(BitPacker stream, global::Session.SessionJoinRequest oldValue, ref global::Session.SessionJoinRequest value)
        {
            // This consumes the flag bit from WriteDelta; when it is set, the three per-field
            // deltas follow.
            bool hasChanges = stream.ReadBit();
            // When the flag is clear, no field bits follow, and the value becomes a copy of
            // oldValue.
            if (hasChanges)
            {
                // Each field is rebuilt against its old counterpart, so oldValue must be the same
                // one the writer compared against.
                DeltaPacker<string>.ReadFunc(stream, oldValue.username, ref value.username);
                DeltaPacker<byte>.ReadFunc(stream, oldValue.preferredColor, ref value.preferredColor);
                DeltaPacker<global::Session.SessionRole>.ReadFunc(stream, oldValue.role, ref value.role);
            }
            else
                value = Packer.Copy(ref oldValue);
        }
    }
}
