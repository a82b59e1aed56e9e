// Written half of the generator's serializer: Write, Read, WriteDelta and ReadDelta for Actors.ActorInventory.Entry, field by field as in DwarfInn_DayArrivals_Serializer.
using System.Runtime.CompilerServices;
using PurrNet.Packing;

namespace Actors.PurrNet.CodeGen.Serializers
{
    public static partial class Actors_ActorInventory_Entry_Serializer
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Write(BitPacker stream, global::Actors.ActorInventory.Entry value)
        {
            // Fields in declaration order; Read consumes them in the same order.
            Packer<global::Physical.PhysicalItem>.Write(stream, value.prefab);
            Packer<int>.Write(stream, value.count);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Read(BitPacker stream, ref global::Actors.ActorInventory.Entry value)
        {
            Packer<global::Physical.PhysicalItem>.Read(stream, ref value.prefab);
            Packer<int>.Read(stream, ref value.count);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool WriteDelta(BitPacker stream, global::Actors.ActorInventory.Entry oldValue, global::Actors.ActorInventory.Entry value)
        {
            // The flag bit is set first and cleared again when no field differs, so an unchanged value
            // costs one bit.
            int flagBit = stream.AdvanceOneBitAndSet();
            bool hasChanges = false;
            hasChanges |= DeltaPacker<global::Physical.PhysicalItem>.WriteFunc(stream, oldValue.prefab, value.prefab);
            hasChanges |= DeltaPacker<int>.WriteFunc(stream, oldValue.count, value.count);

            if (!hasChanges)
            {
                stream.ResetFlagAtAndMovePosition(flagBit);
                return false;
            }
            return true;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ReadDelta(BitPacker stream, global::Actors.ActorInventory.Entry oldValue, ref global::Actors.ActorInventory.Entry value)
        {
            bool hasChanges = stream.ReadBit();
            if (hasChanges)
            {
                DeltaPacker<global::Physical.PhysicalItem>.ReadFunc(stream, oldValue.prefab, ref value.prefab);
                DeltaPacker<int>.ReadFunc(stream, oldValue.count, ref value.count);
            }
            else
                value = Packer.Copy(ref oldValue);
        }
    }
}
