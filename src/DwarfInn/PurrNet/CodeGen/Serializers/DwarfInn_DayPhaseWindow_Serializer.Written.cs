// Written half of the generator's serializer: Write and Read for DwarfInn.DayPhaseWindow, field by field as in DwarfInn_DayArrivals_Serializer.
using System.Runtime.CompilerServices;
using PurrNet.Packing;

namespace DwarfInn.PurrNet.CodeGen.Serializers
{
    public static partial class DwarfInn_DayPhaseWindow_Serializer
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Write(BitPacker stream, global::DwarfInn.DayPhaseWindow value)
        {
            // Fields in declaration order; Read consumes them in the same order.
            Packer<string>.Write(stream, value.phaseId);
            Packer<global::DwarfInn.GameClockTime>.Write(stream, value.startTime);
            Packer<global::DwarfInn.GameClockTime>.Write(stream, value.endTime);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Read(BitPacker stream, ref global::DwarfInn.DayPhaseWindow value)
        {
            Packer<string>.Read(stream, ref value.phaseId);
            Packer<global::DwarfInn.GameClockTime>.Read(stream, ref value.startTime);
            Packer<global::DwarfInn.GameClockTime>.Read(stream, ref value.endTime);
        }
    }
}
