// Written half of the generator's serializer: Write, Read, WriteDelta and ReadDelta for Player.SpectatorVoiceMode, field by field as in DwarfInn_DayArrivals_Serializer.
using System.Runtime.CompilerServices;
using PurrNet.Packing;

namespace Player.PurrNet.CodeGen.Serializers
{
    public static partial class Player_SpectatorVoiceMode_Serializer
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Write(BitPacker stream, global::Player.SpectatorVoiceMode value)
        {
            // The enum travels as its underlying byte.
            Packer<byte>.Write(stream, (byte)value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Read(BitPacker stream, ref global::Player.SpectatorVoiceMode value)
        {
            byte raw = default;
            Packer<byte>.Read(stream, ref raw);
            value = (global::Player.SpectatorVoiceMode)raw;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool WriteDelta(BitPacker stream, global::Player.SpectatorVoiceMode oldValue, global::Player.SpectatorVoiceMode value)
        {
            // One change bit, then the new value only when it differs.
            return DeltaPacker<byte>.WriteFunc(stream, (byte)oldValue, (byte)value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ReadDelta(BitPacker stream, global::Player.SpectatorVoiceMode oldValue, ref global::Player.SpectatorVoiceMode value)
        {
            byte raw = default;
            DeltaPacker<byte>.ReadFunc(stream, (byte)oldValue, ref raw);
            value = (global::Player.SpectatorVoiceMode)raw;
        }
    }
}
