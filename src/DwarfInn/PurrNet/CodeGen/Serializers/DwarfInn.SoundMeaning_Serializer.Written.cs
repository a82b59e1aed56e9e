// Written half of the generator's serializer: Write and Read for DwarfInn.SoundMeaning, field by field as in DwarfInn_DayArrivals_Serializer.
using System.Runtime.CompilerServices;
using PurrNet.Packing;

namespace DwarfInn.PurrNet.CodeGen.Serializers
{
    public static partial class DwarfInn_SoundMeaning_Serializer
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Write(BitPacker stream, global::DwarfInn.SoundMeaning value)
        {
            // Fields in declaration order; Read consumes them in the same order.
            Packer<global::Perception.PerceptionEventType>.Write(stream, value.type);
            global::DwarfInn.PurrNet.CodeGen.Serializers.DwarfInn_EvidenceSeverity_Serializer.Write(stream, value.severity);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Read(BitPacker stream, ref global::DwarfInn.SoundMeaning value)
        {
            Packer<global::Perception.PerceptionEventType>.Read(stream, ref value.type);
            global::DwarfInn.PurrNet.CodeGen.Serializers.DwarfInn_EvidenceSeverity_Serializer.Read(stream, ref value.severity);
        }
    }
}
