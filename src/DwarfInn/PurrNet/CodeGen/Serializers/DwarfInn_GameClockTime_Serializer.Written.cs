// Written serializer for DwarfInn.GameClockTime (the generator's class is absent; DayPhaseWindow's half calls it), field by field as in DwarfInn_DayArrivals_Serializer.
using System.Runtime.CompilerServices;
using PurrNet.Packing;

namespace DwarfInn.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL]
    [UnityEngine.Scripting.Preserve]
    public static partial class DwarfInn_GameClockTime_Serializer
    {
        /// <summary>
        /// Writes hour, then minute, as two ints with no range check, so an odd value such as
        /// minute 75 travels unchanged; Read takes them back in the same order.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Write(BitPacker stream, global::DwarfInn.GameClockTime value)
        {
            // Fields in declaration order; Read consumes them in the same order.
            Packer<int>.Write(stream, value.hour);
            Packer<int>.Write(stream, value.minute);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Read(BitPacker stream, ref global::DwarfInn.GameClockTime value)
        {
            Packer<int>.Read(stream, ref value.hour);
            Packer<int>.Read(stream, ref value.minute);
        }

        /// <summary>
        /// Returns false only when both hour and minute match oldValue. A change from 9:30 to 9:45
        /// alters only minute, yet still returns true.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool WriteDelta(BitPacker stream, global::DwarfInn.GameClockTime oldValue, global::DwarfInn.GameClockTime value)
        {
            // The flag bit is set first and cleared again when no field differs, so an unchanged value
            // costs one bit.
            int flagBit = stream.AdvanceOneBitAndSet();
            bool hasChanges = false;
            // The |= keeps the minute writer running even when hour has already changed, which
            // matches the two reads in ReadDelta.
            hasChanges |= DeltaPacker<int>.WriteFunc(stream, oldValue.hour, value.hour);
            hasChanges |= DeltaPacker<int>.WriteFunc(stream, oldValue.minute, value.minute);

            if (!hasChanges)
            {
                stream.ResetFlagAtAndMovePosition(flagBit);
                return false;
            }
            return true;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ReadDelta(BitPacker stream, global::DwarfInn.GameClockTime oldValue, ref global::DwarfInn.GameClockTime value)
        {
            // A clear bit means WriteDelta found no change, so value is just copied from oldValue.
            bool hasChanges = stream.ReadBit();
            if (hasChanges)
            {
                DeltaPacker<int>.ReadFunc(stream, oldValue.hour, ref value.hour);
                DeltaPacker<int>.ReadFunc(stream, oldValue.minute, ref value.minute);
            }
            else
                value = Packer.Copy(ref oldValue);
        }

        /// <summary>
        /// Registers the four methods with Packer, DeltaPacker and NativeDeltaPacker for
        /// GameClockTime. Calls made through those types, such as DayTimelineEvent's start and end
        /// times, then reach these methods.
        /// </summary>
        [RegisterPackers(-1)]
        internal static void Register_Type_Generated_PurrNet()
        {
            Packer<global::DwarfInn.GameClockTime>.RegisterWriter(Write);

            // One delegate instance serves both DeltaPacker and NativeDeltaPacker, so both paths
            // encode deltas the same way; the reader pair below is registered the same way.
            DeltaWriteFunc<global::DwarfInn.GameClockTime> func = WriteDelta;
            DeltaPacker<global::DwarfInn.GameClockTime>.RegisterWriter(func);
            NativeDeltaPacker<global::DwarfInn.GameClockTime>.RegisterWriter(func);

            Packer<global::DwarfInn.GameClockTime>.RegisterReader(Read);

            DeltaReadFunc<global::DwarfInn.GameClockTime> readFunc = ReadDelta;
            DeltaPacker<global::DwarfInn.GameClockTime>.RegisterReader(readFunc);
            NativeDeltaPacker<global::DwarfInn.GameClockTime>.RegisterReader(readFunc);
        }
    }
}
