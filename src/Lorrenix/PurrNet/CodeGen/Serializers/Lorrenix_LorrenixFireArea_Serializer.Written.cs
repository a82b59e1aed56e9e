// Written half of the generator's serializer: Write, Read, WriteDelta and ReadDelta for Lorrenix.LorrenixFireArea, field by field as in DwarfInn_DayArrivals_Serializer.
using System.Runtime.CompilerServices;
using PurrNet.Packing;

namespace Lorrenix.PurrNet.CodeGen.Serializers
{
    public static partial class Lorrenix_LorrenixFireArea_Serializer
    {
        /// <summary>
        /// Write puts out six fields with no null flag or header, so every LorrenixFireArea costs
        /// the same fixed run of bits: an int, a Vector3, a float, two bools and then a double. Any
        /// change to this order must be made in Read, WriteDelta and ReadDelta as well.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Write(BitPacker stream, global::Lorrenix.LorrenixFireArea value)
        {
            // Fields in declaration order; Read consumes them in the same order.
            Packer<int>.Write(stream, value.id);
            Packer<global::UnityEngine.Vector3>.Write(stream, value.point);
            Packer<float>.Write(stream, value.radius);
            Packer<bool>.Write(stream, value.aboard);
            Packer<bool>.Write(stream, value.burning);
            Packer<double>.Write(stream, value.expires);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Read(BitPacker stream, ref global::Lorrenix.LorrenixFireArea value)
        {
            // Each Packer.Read writes straight into the caller's struct through ref, so the fields
            // are overwritten in place, in the same order Write produced them.
            Packer<int>.Read(stream, ref value.id);
            Packer<global::UnityEngine.Vector3>.Read(stream, ref value.point);
            Packer<float>.Read(stream, ref value.radius);
            Packer<bool>.Read(stream, ref value.aboard);
            Packer<bool>.Read(stream, ref value.burning);
            Packer<double>.Read(stream, ref value.expires);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool WriteDelta(BitPacker stream, global::Lorrenix.LorrenixFireArea oldValue, global::Lorrenix.LorrenixFireArea value)
        {
            // The flag bit is set first and cleared again when no field differs, so an unchanged value
            // costs one bit.
            int flagBit = stream.AdvanceOneBitAndSet();
            bool hasChanges = false;
            // The |= operator never short-circuits, unlike ||, so every WriteFunc still runs after
            // an earlier field has reported a change. Skipping one would leave ReadDelta reading a
            // different layout from the one written.
            hasChanges |= DeltaPacker<int>.WriteFunc(stream, oldValue.id, value.id);
            hasChanges |= DeltaPacker<global::UnityEngine.Vector3>.WriteFunc(stream, oldValue.point, value.point);
            hasChanges |= DeltaPacker<float>.WriteFunc(stream, oldValue.radius, value.radius);
            hasChanges |= DeltaPacker<bool>.WriteFunc(stream, oldValue.aboard, value.aboard);
            hasChanges |= DeltaPacker<bool>.WriteFunc(stream, oldValue.burning, value.burning);
            hasChanges |= DeltaPacker<double>.WriteFunc(stream, oldValue.expires, value.expires);

            // For example, if only radius moves from 2.5 to 3, the radius call returns true and
            // hasChanges ends true. The flag then stays set and the method returns true, while an
            // all-equal value takes this branch instead.
            if (!hasChanges)
            {
                stream.ResetFlagAtAndMovePosition(flagBit);
                return false;
            }
            return true;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ReadDelta(BitPacker stream, global::Lorrenix.LorrenixFireArea oldValue, ref global::Lorrenix.LorrenixFireArea value)
        {
            // This bit must be read before anything else, since it is the flag WriteDelta reserved
            // first. A set bit means the six per-field entries follow.
            bool hasChanges = stream.ReadBit();
            if (hasChanges)
            {
                // Fields are read in the same order WriteDelta wrote them, each one against the
                // matching field of oldValue.
                DeltaPacker<int>.ReadFunc(stream, oldValue.id, ref value.id);
                DeltaPacker<global::UnityEngine.Vector3>.ReadFunc(stream, oldValue.point, ref value.point);
                DeltaPacker<float>.ReadFunc(stream, oldValue.radius, ref value.radius);
                DeltaPacker<bool>.ReadFunc(stream, oldValue.aboard, ref value.aboard);
                DeltaPacker<bool>.ReadFunc(stream, oldValue.burning, ref value.burning);
                DeltaPacker<double>.ReadFunc(stream, oldValue.expires, ref value.expires);
            }
            else
                value = Packer.Copy(ref oldValue);
        }
    }
}
