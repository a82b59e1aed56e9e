// Written half of the generator's serializer: Write, Read, WriteDelta and ReadDelta for Session.SessionMode, field by field as in DwarfInn_DayArrivals_Serializer.
using System.Runtime.CompilerServices;
using PurrNet.Packing;

namespace Session.PurrNet.CodeGen.Serializers
{
    public static partial class Session_SessionMode_Serializer
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Write(BitPacker stream, global::Session.SessionMode value)
        {
            // The enum travels as its underlying int.
            Packer<int>.Write(stream, (int)value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Read(BitPacker stream, ref global::Session.SessionMode value)
        {
            int raw = default;
            Packer<int>.Read(stream, ref raw);
            value = (global::Session.SessionMode)raw;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool WriteDelta(BitPacker stream, global::Session.SessionMode oldValue, global::Session.SessionMode value)
        {
            // One change bit, then the new value only when it differs.
            return DeltaPacker<int>.WriteFunc(stream, (int)oldValue, (int)value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ReadDelta(BitPacker stream, global::Session.SessionMode oldValue, ref global::Session.SessionMode value)
        {
            int raw = default;
            DeltaPacker<int>.ReadFunc(stream, (int)oldValue, ref raw);
            value = (global::Session.SessionMode)raw;
        }
    }
}
