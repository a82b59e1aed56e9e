// Written half of the generator's serializer: Write, Read, WriteDelta and ReadDelta for Actors.PointOfInterestPose, field by field as in DwarfInn_DayArrivals_Serializer.
using System.Runtime.CompilerServices;
using PurrNet.Packing;

namespace Actors.PurrNet.CodeGen.Serializers
{
    public static partial class Actors_PointOfInterestPose_Serializer
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Write(BitPacker stream, global::Actors.PointOfInterestPose value)
        {
            // The enum travels as its underlying byte.
            Packer<byte>.Write(stream, (byte)value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Read(BitPacker stream, ref global::Actors.PointOfInterestPose value)
        {
            byte raw = default;
            Packer<byte>.Read(stream, ref raw);
            value = (global::Actors.PointOfInterestPose)raw;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool WriteDelta(BitPacker stream, global::Actors.PointOfInterestPose oldValue, global::Actors.PointOfInterestPose value)
        {
            // One change bit, then the new value only when it differs.
            return DeltaPacker<byte>.WriteFunc(stream, (byte)oldValue, (byte)value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ReadDelta(BitPacker stream, global::Actors.PointOfInterestPose oldValue, ref global::Actors.PointOfInterestPose value)
        {
            byte raw = default;
            DeltaPacker<byte>.ReadFunc(stream, (byte)oldValue, ref raw);
            value = (global::Actors.PointOfInterestPose)raw;
        }
    }
}
