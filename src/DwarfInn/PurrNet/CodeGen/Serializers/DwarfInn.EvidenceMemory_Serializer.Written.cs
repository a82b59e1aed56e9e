// Written half of the generator's serializer: Write, Read, WriteDelta and ReadDelta for DwarfInn.EvidenceMemory, field by field as in DwarfInn_DayArrivals_Serializer.
using System.Runtime.CompilerServices;
using PurrNet.Packing;

namespace DwarfInn.PurrNet.CodeGen.Serializers
{
    public static partial class DwarfInn_EvidenceMemory_Serializer
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Write(BitPacker stream, global::DwarfInn.EvidenceMemory value)
        {
            // Members in declaration order; the type is read-only, so Read rebuilds it through its constructor.
            Packer<global::DwarfInn.EvidenceSeverity>.Write(stream, value.Strongest);
            Packer<float>.Write(stream, value.FirstSeenAt);
        }

        /// <summary>
        /// Both members go into locals first because the type is rebuilt only through its
        /// constructor. Its arguments must stay in the order (Strongest, FirstSeenAt), the same
        /// order Write emits them in.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Read(BitPacker stream, ref global::DwarfInn.EvidenceMemory value)
        {
            global::DwarfInn.EvidenceSeverity @Strongest_Temp = default;
            Packer<global::DwarfInn.EvidenceSeverity>.Read(stream, ref @Strongest_Temp);
            float @FirstSeenAt_Temp = default;
            Packer<float>.Read(stream, ref @FirstSeenAt_Temp);
            // The caller's value is replaced whole by the new instance, so nothing it held before
            // survives.
            value = new global::DwarfInn.EvidenceMemory(@Strongest_Temp, @FirstSeenAt_Temp);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool WriteDelta(BitPacker stream, global::DwarfInn.EvidenceMemory oldValue, global::DwarfInn.EvidenceMemory value)
        {
            // flagBit holds the position of the change bit. It stays set unless both members match
            // oldValue.
            int flagBit = stream.AdvanceOneBitAndSet();
            bool hasChanges = false;
            // Using |= rather than || makes every WriteFunc run, even after a difference is
            // already found. Each member therefore always leaves its delta in the stream, in the
            // order ReadDelta reads them; skipping one would shift every later read.
            hasChanges |= DeltaPacker<global::DwarfInn.EvidenceSeverity>.WriteFunc(stream, oldValue.Strongest, value.Strongest);
            hasChanges |= DeltaPacker<float>.WriteFunc(stream, oldValue.FirstSeenAt, value.FirstSeenAt);

            if (!hasChanges)
            {
                stream.ResetFlagAtAndMovePosition(flagBit);
                return false;
            }
            return true;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ReadDelta(BitPacker stream, global::DwarfInn.EvidenceMemory oldValue, ref global::DwarfInn.EvidenceMemory value)
        {
            // A cleared change bit means no member data follows, so value takes oldValue through
            // Packer.Copy and nothing more is read.
            if (!stream.ReadBit())
            {
                value = Packer.Copy(ref oldValue);
                return;
            }
            global::DwarfInn.EvidenceSeverity @Strongest_Temp = default;
            // Each ReadFunc decodes against the matching member of oldValue as its baseline and
            // fills the default-initialised temp. The temps then go to the constructor, as in
            // Read.
            DeltaPacker<global::DwarfInn.EvidenceSeverity>.ReadFunc(stream, oldValue.Strongest, ref @Strongest_Temp);
            float @FirstSeenAt_Temp = default;
            DeltaPacker<float>.ReadFunc(stream, oldValue.FirstSeenAt, ref @FirstSeenAt_Temp);
            value = new global::DwarfInn.EvidenceMemory(@Strongest_Temp, @FirstSeenAt_Temp);
        }
    }
}
