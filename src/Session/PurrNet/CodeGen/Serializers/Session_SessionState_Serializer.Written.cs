// Written half of the generator's serializer: Write, Read, WriteDelta and ReadDelta for Session.SessionState, field by field as in DwarfInn_DayArrivals_Serializer.
using System.Runtime.CompilerServices;
using PurrNet.Packing;

namespace Session.PurrNet.CodeGen.Serializers
{
    public static partial class Session_SessionState_Serializer
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Write(BitPacker stream, global::Session.SessionState value)
        {
            // The enum travels as its underlying byte.
            Packer<byte>.Write(stream, (byte)value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Read(BitPacker stream, ref global::Session.SessionState value)
        {
            byte raw = default;
            Packer<byte>.Read(stream, ref raw);
            value = (global::Session.SessionState)raw;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool WriteDelta(BitPacker stream, global::Session.SessionState oldValue, global::Session.SessionState value)
        {
            // One change bit, then the new value only when it differs.
            return DeltaPacker<byte>.WriteFunc(stream, (byte)oldValue, (byte)value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ReadDelta(BitPacker stream, global::Session.SessionState oldValue, ref global::Session.SessionState value)
        {
            byte raw = default;
            DeltaPacker<byte>.ReadFunc(stream, (byte)oldValue, ref raw);
            value = (global::Session.SessionState)raw;
        }
    }
}
