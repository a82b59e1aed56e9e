// Written half of the generator's serializer: Write, Read, WriteDelta and ReadDelta for DwarfInn.PlannedArrival, field by field as in DwarfInn_DayArrivals_Serializer.
using System.Runtime.CompilerServices;
using PurrNet.Packing;

namespace DwarfInn.PurrNet.CodeGen.Serializers
{
    public static partial class DwarfInn_PlannedArrival_Serializer
    {
        /// <summary>
        /// Writes Minute, Guest and Window in that order. Guest is handed to the GuestDefinition
        /// packer as is, with no null flag added here.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Write(BitPacker stream, global::DwarfInn.PlannedArrival value)
        {
            // Members in declaration order; the type is read-only, so Read rebuilds it through its constructor.
            Packer<float>.Write(stream, value.Minute);
            Packer<global::DwarfInn.GuestDefinition>.Write(stream, value.Guest);
            Packer<int>.Write(stream, value.Window);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Read(BitPacker stream, ref global::DwarfInn.PlannedArrival value)
        {
            // Locals collect the three members because the type is rebuilt only through its
            // constructor. That constructor takes them as (float Minute, GuestDefinition Guest,
            // int Window), matching Write's order.
            float @Minute_Temp = default;
            Packer<float>.Read(stream, ref @Minute_Temp);
            global::DwarfInn.GuestDefinition @Guest_Temp = default;
            Packer<global::DwarfInn.GuestDefinition>.Read(stream, ref @Guest_Temp);
            int @Window_Temp = default;
            Packer<int>.Read(stream, ref @Window_Temp);
            // The caller's value is replaced whole by the newly built instance.
            value = new global::DwarfInn.PlannedArrival(@Minute_Temp, @Guest_Temp, @Window_Temp);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool WriteDelta(BitPacker stream, global::DwarfInn.PlannedArrival oldValue, global::DwarfInn.PlannedArrival value)
        {
            // flagBit keeps the change bit's position so it can be reset when no member differs.
            int flagBit = stream.AdvanceOneBitAndSet();
            bool hasChanges = false;
            // |= without short-circuit makes all three WriteFunc calls run. The reader therefore
            // always finds Minute, Guest and Window deltas in this order when the bit stays set.
            hasChanges |= DeltaPacker<float>.WriteFunc(stream, oldValue.Minute, value.Minute);
            hasChanges |= DeltaPacker<global::DwarfInn.GuestDefinition>.WriteFunc(stream, oldValue.Guest, value.Guest);
            hasChanges |= DeltaPacker<int>.WriteFunc(stream, oldValue.Window, value.Window);

            if (!hasChanges)
            {
                stream.ResetFlagAtAndMovePosition(flagBit);
                return false;
            }
            return true;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ReadDelta(BitPacker stream, global::DwarfInn.PlannedArrival oldValue, ref global::DwarfInn.PlannedArrival value)
        {
            // A cleared bit means no member data follows, and value takes oldValue through
            // Packer.Copy.
            if (!stream.ReadBit())
            {
                value = Packer.Copy(ref oldValue);
                return;
            }
            float @Minute_Temp = default;
            // Each temp starts at default and is filled from the delta against oldValue's member.
            // The temps then go to the constructor, as Read does.
            DeltaPacker<float>.ReadFunc(stream, oldValue.Minute, ref @Minute_Temp);
            global::DwarfInn.GuestDefinition @Guest_Temp = default;
            DeltaPacker<global::DwarfInn.GuestDefinition>.ReadFunc(stream, oldValue.Guest, ref @Guest_Temp);
            int @Window_Temp = default;
            DeltaPacker<int>.ReadFunc(stream, oldValue.Window, ref @Window_Temp);
            value = new global::DwarfInn.PlannedArrival(@Minute_Temp, @Guest_Temp, @Window_Temp);
        }
    }
}
