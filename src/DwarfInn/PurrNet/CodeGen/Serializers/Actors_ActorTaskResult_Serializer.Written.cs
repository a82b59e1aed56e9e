// Written half of the generator's serializer: Write, Read, WriteDelta and ReadDelta for Actors.ActorTaskResult, field by field as in DwarfInn_DayArrivals_Serializer.
using System.Runtime.CompilerServices;
using PurrNet.Packing;

namespace Actors.PurrNet.CodeGen.Serializers
{
    public static partial class Actors_ActorTaskResult_Serializer
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Write(BitPacker stream, global::Actors.ActorTaskResult value)
        {
            // The enum travels as its underlying byte.
            Packer<byte>.Write(stream, (byte)value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Read(BitPacker stream, ref global::Actors.ActorTaskResult value)
        {
            byte raw = default;
            Packer<byte>.Read(stream, ref raw);
            value = (global::Actors.ActorTaskResult)raw;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool WriteDelta(BitPacker stream, global::Actors.ActorTaskResult oldValue, global::Actors.ActorTaskResult value)
        {
            // One change bit, then the new value only when it differs.
            return DeltaPacker<byte>.WriteFunc(stream, (byte)oldValue, (byte)value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ReadDelta(BitPacker stream, global::Actors.ActorTaskResult oldValue, ref global::Actors.ActorTaskResult value)
        {
            byte raw = default;
            DeltaPacker<byte>.ReadFunc(stream, (byte)oldValue, ref raw);
            value = (global::Actors.ActorTaskResult)raw;
        }
    }
}
