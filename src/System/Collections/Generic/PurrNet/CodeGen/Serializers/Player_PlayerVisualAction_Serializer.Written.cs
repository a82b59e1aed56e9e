// Written half of the generator's serializer: Write, Read, WriteDelta and ReadDelta for Player.PlayerVisualAction, field by field as in DwarfInn_DayArrivals_Serializer.
using System.Runtime.CompilerServices;
using PurrNet.Packing;

namespace Player.PurrNet.CodeGen.Serializers
{
    public static partial class Player_PlayerVisualAction_Serializer
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Write(BitPacker stream, global::Player.PlayerVisualAction value)
        {
            // The enum travels as its underlying byte.
            Packer<byte>.Write(stream, (byte)value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Read(BitPacker stream, ref global::Player.PlayerVisualAction value)
        {
            byte raw = default;
            Packer<byte>.Read(stream, ref raw);
            value = (global::Player.PlayerVisualAction)raw;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool WriteDelta(BitPacker stream, global::Player.PlayerVisualAction oldValue, global::Player.PlayerVisualAction value)
        {
            // One change bit, then the new value only when it differs.
            return DeltaPacker<byte>.WriteFunc(stream, (byte)oldValue, (byte)value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ReadDelta(BitPacker stream, global::Player.PlayerVisualAction oldValue, ref global::Player.PlayerVisualAction value)
        {
            byte raw = default;
            DeltaPacker<byte>.ReadFunc(stream, (byte)oldValue, ref raw);
            value = (global::Player.PlayerVisualAction)raw;
        }
    }
}
