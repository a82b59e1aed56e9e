// Written half of the generator's serializer: Write, Read, WriteDelta and ReadDelta for Physical.DamageHit, field by field as in DwarfInn_DayArrivals_Serializer.
using System.Runtime.CompilerServices;
using PurrNet.Packing;

namespace Physical.PurrNet.CodeGen.Serializers
{
    public static partial class Physical_DamageHit_Serializer
    {
        /// <summary>
        /// Amount, Point, Direction and Region are written in the order the constructor takes them,
        /// which is also the order Read passes them back.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Write(BitPacker stream, global::Physical.DamageHit value)
        {
            // Members in declaration order; the type is read-only, so Read rebuilds it through its constructor.
            Packer<float>.Write(stream, value.Amount);
            Packer<global::UnityEngine.Vector3>.Write(stream, value.Point);
            Packer<global::UnityEngine.Vector3>.Write(stream, value.Direction);
            Packer<global::Physical.DismembermentRegion>.Write(stream, value.Region);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Read(BitPacker stream, ref global::Physical.DamageHit value)
        {
            // Each member is read into a local first, because value is replaced as a whole by the
            // constructor at the end. The locals start at default and are filled in stream order.
            float @Amount_Temp = default;
            Packer<float>.Read(stream, ref @Amount_Temp);
            global::UnityEngine.Vector3 @Point_Temp = default;
            Packer<global::UnityEngine.Vector3>.Read(stream, ref @Point_Temp);
            global::UnityEngine.Vector3 @Direction_Temp = default;
            Packer<global::UnityEngine.Vector3>.Read(stream, ref @Direction_Temp);
            global::Physical.DismembermentRegion @Region_Temp = default;
            Packer<global::Physical.DismembermentRegion>.Read(stream, ref @Region_Temp);
            // The arguments are positional, and Point and Direction are both Vector3. A change to
            // the constructor's parameter order would therefore swap them silently instead of
            // failing to compile.
            value = new global::Physical.DamageHit(@Amount_Temp, @Point_Temp, @Direction_Temp, @Region_Temp);
        }

        /// <summary>
        /// Returns false only when all four members match oldValue, after giving back the flag bit
        /// it took at the start.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool WriteDelta(BitPacker stream, global::Physical.DamageHit oldValue, global::Physical.DamageHit value)
        {
            int flagBit = stream.AdvanceOneBitAndSet();
            bool hasChanges = false;
            // Using |= rather than || keeps the Point, Direction and Region writers running after
            // Amount changes. A new Amount alone still runs all four writers, as ReadDelta
            // expects.
            hasChanges |= DeltaPacker<float>.WriteFunc(stream, oldValue.Amount, value.Amount);
            hasChanges |= DeltaPacker<global::UnityEngine.Vector3>.WriteFunc(stream, oldValue.Point, value.Point);
            hasChanges |= DeltaPacker<global::UnityEngine.Vector3>.WriteFunc(stream, oldValue.Direction, value.Direction);
            hasChanges |= DeltaPacker<global::Physical.DismembermentRegion>.WriteFunc(stream, oldValue.Region, value.Region);

            if (!hasChanges)
            {
                stream.ResetFlagAtAndMovePosition(flagBit);
                return false;
            }
            return true;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ReadDelta(BitPacker stream, global::Physical.DamageHit oldValue, ref global::Physical.DamageHit value)
        {
            // A clear flag means no member changed, so the previous hit is copied and no further
            // bits are read.
            if (!stream.ReadBit())
            {
                value = Packer.Copy(ref oldValue);
                return;
            }
            // Members are decoded into locals against oldValue's members. The hit is then rebuilt
            // through the same constructor call Read uses, rather than by assigning members one by
            // one.
            float @Amount_Temp = default;
            DeltaPacker<float>.ReadFunc(stream, oldValue.Amount, ref @Amount_Temp);
            global::UnityEngine.Vector3 @Point_Temp = default;
            DeltaPacker<global::UnityEngine.Vector3>.ReadFunc(stream, oldValue.Point, ref @Point_Temp);
            global::UnityEngine.Vector3 @Direction_Temp = default;
            DeltaPacker<global::UnityEngine.Vector3>.ReadFunc(stream, oldValue.Direction, ref @Direction_Temp);
            global::Physical.DismembermentRegion @Region_Temp = default;
            DeltaPacker<global::Physical.DismembermentRegion>.ReadFunc(stream, oldValue.Region, ref @Region_Temp);
            value = new global::Physical.DamageHit(@Amount_Temp, @Point_Temp, @Direction_Temp, @Region_Temp);
        }
    }
}
