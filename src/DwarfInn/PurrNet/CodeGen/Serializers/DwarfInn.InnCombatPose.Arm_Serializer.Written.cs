// Written half of the generator's serializer: Write, Read, WriteDelta and ReadDelta for DwarfInn.InnCombatPose.Arm, field by field as in DwarfInn_DayArrivals_Serializer.
using System.Runtime.CompilerServices;
using PurrNet.Packing;
using System.Reflection;

namespace DwarfInn.PurrNet.CodeGen.Serializers
{
    public static partial class DwarfInn_InnCombatPose_Arm_Serializer
    {
        /// <summary>
        /// Each FieldInfo is looked up once, when the class is first used, and then reused by every
        /// call below. The lookups ask for private instance fields by their exact names. If one of
        /// these fields is renamed in Arm, GetField returns null and the first Write or Read that
        /// touches it throws.
        /// </summary>
        private static readonly FieldInfo @fingerAxis_Field = typeof(global::DwarfInn.InnCombatPose.Arm).GetField("fingerAxis", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo @palmAxis_Field = typeof(global::DwarfInn.InnCombatPose.Arm).GetField("palmAxis", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo @restLower_Field = typeof(global::DwarfInn.InnCombatPose.Arm).GetField("restLower", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo @restHand_Field = typeof(global::DwarfInn.InnCombatPose.Arm).GetField("restHand", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo @side_Field = typeof(global::DwarfInn.InnCombatPose.Arm).GetField("side", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo @body_Field = typeof(global::DwarfInn.InnCombatPose.Arm).GetField("body", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// fingers, restFingers and curlAxes are jagged arrays. They are packed as whole
        /// Transform[][], Quaternion[][] and Vector3[][] values by the packers for those types.
        /// </summary>
        private static readonly FieldInfo @fingers_Field = typeof(global::DwarfInn.InnCombatPose.Arm).GetField("fingers", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo @restFingers_Field = typeof(global::DwarfInn.InnCombatPose.Arm).GetField("restFingers", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo @curlAxes_Field = typeof(global::DwarfInn.InnCombatPose.Arm).GetField("curlAxes", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Writes the null flag, then the three public Transform fields, then the nine private
        /// fields fetched by reflection, in the FieldInfo order above. Read, WriteDelta and
        /// ReadDelta all depend on this same twelve-field order.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Write(BitPacker stream, global::DwarfInn.InnCombatPose.Arm value)
        {
            // A null reference is written as its null flag only, with no fields after it.
            if (!stream.WriteIsNull<global::DwarfInn.InnCombatPose.Arm>(value))
                return;

            // Private members go through reflection, as the generator's accessors are not in the type.
            Packer<global::UnityEngine.Transform>.Write(stream, value.Upper);
            Packer<global::UnityEngine.Transform>.Write(stream, value.Lower);
            Packer<global::UnityEngine.Transform>.Write(stream, value.Hand);
            // GetValue returns object, so each Vector3, and the float side below, comes back boxed
            // and is unboxed by the cast. The cast must name the field's exact declared type, or
            // the unboxing throws InvalidCastException.
            Packer<global::UnityEngine.Vector3>.Write(stream, (global::UnityEngine.Vector3)@fingerAxis_Field.GetValue(value));
            Packer<global::UnityEngine.Vector3>.Write(stream, (global::UnityEngine.Vector3)@palmAxis_Field.GetValue(value));
            Packer<global::UnityEngine.Vector3>.Write(stream, (global::UnityEngine.Vector3)@restLower_Field.GetValue(value));
            Packer<global::UnityEngine.Vector3>.Write(stream, (global::UnityEngine.Vector3)@restHand_Field.GetValue(value));
            Packer<float>.Write(stream, (float)@side_Field.GetValue(value));
            // body goes through reflection like the vectors, unlike the public Upper, Lower and
            // Hand written above.
            Packer<global::UnityEngine.Transform>.Write(stream, (global::UnityEngine.Transform)@body_Field.GetValue(value));
            Packer<global::UnityEngine.Transform[][]>.Write(stream, (global::UnityEngine.Transform[][])@fingers_Field.GetValue(value));
            Packer<global::UnityEngine.Quaternion[][]>.Write(stream, (global::UnityEngine.Quaternion[][])@restFingers_Field.GetValue(value));
            Packer<global::UnityEngine.Vector3[][]>.Write(stream, (global::UnityEngine.Vector3[][])@curlAxes_Field.GetValue(value));
        }

        /// <summary>
        /// value is passed by ref so ReadIsNull can set it. After that call, the fields fill that
        /// instance in place rather than building a new one.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Read(BitPacker stream, ref global::DwarfInn.InnCombatPose.Arm value)
        {
            // On a null flag no fields follow; otherwise an instance exists to read into.
            if (!stream.ReadIsNull<global::DwarfInn.InnCombatPose.Arm>(ref value))
                return;

            // The public fields are read straight into value by ref, with no locals needed.
            Packer<global::UnityEngine.Transform>.Read(stream, ref value.Upper);
            Packer<global::UnityEngine.Transform>.Read(stream, ref value.Lower);
            Packer<global::UnityEngine.Transform>.Read(stream, ref value.Hand);
            // A private field cannot be passed by ref. So each one is read into a
            // default-initialised local and then stored with SetValue, which boxes the struct
            // values on the way in.
            global::UnityEngine.Vector3 @fingerAxis_Temp = default;
            Packer<global::UnityEngine.Vector3>.Read(stream, ref @fingerAxis_Temp);
            @fingerAxis_Field.SetValue(value, @fingerAxis_Temp);
            global::UnityEngine.Vector3 @palmAxis_Temp = default;
            Packer<global::UnityEngine.Vector3>.Read(stream, ref @palmAxis_Temp);
            @palmAxis_Field.SetValue(value, @palmAxis_Temp);
            global::UnityEngine.Vector3 @restLower_Temp = default;
            Packer<global::UnityEngine.Vector3>.Read(stream, ref @restLower_Temp);
            @restLower_Field.SetValue(value, @restLower_Temp);
            global::UnityEngine.Vector3 @restHand_Temp = default;
            Packer<global::UnityEngine.Vector3>.Read(stream, ref @restHand_Temp);
            @restHand_Field.SetValue(value, @restHand_Temp);
            // @side_Temp is declared float so the boxed value passed to SetValue matches the
            // field's type.
            float @side_Temp = default;
            Packer<float>.Read(stream, ref @side_Temp);
            @side_Field.SetValue(value, @side_Temp);
            global::UnityEngine.Transform @body_Temp = default;
            Packer<global::UnityEngine.Transform>.Read(stream, ref @body_Temp);
            @body_Field.SetValue(value, @body_Temp);
            // fingers, restFingers and curlAxes are assigned whole new arrays read from a null
            // local. Whatever arrays value held before are dropped, not filled.
            global::UnityEngine.Transform[][] @fingers_Temp = default;
            Packer<global::UnityEngine.Transform[][]>.Read(stream, ref @fingers_Temp);
            @fingers_Field.SetValue(value, @fingers_Temp);
            global::UnityEngine.Quaternion[][] @restFingers_Temp = default;
            Packer<global::UnityEngine.Quaternion[][]>.Read(stream, ref @restFingers_Temp);
            @restFingers_Field.SetValue(value, @restFingers_Temp);
            global::UnityEngine.Vector3[][] @curlAxes_Temp = default;
            Packer<global::UnityEngine.Vector3[][]>.Read(stream, ref @curlAxes_Temp);
            @curlAxes_Field.SetValue(value, @curlAxes_Temp);
        }

        /// <summary>
        /// Returns true when the new value is null or any of the twelve fields differs from
        /// oldValue. Returns false when everything matches, in which case the change bit is reset.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool WriteDelta(BitPacker stream, global::DwarfInn.InnCombatPose.Arm oldValue, global::DwarfInn.InnCombatPose.Arm value)
        {
            // handleIndex marks the change bit so it can be reset if nothing turns out to differ.
            var handleIndex = stream.AdvanceOneBitAndSet();
            bool hasChanges = false;
            // A null new value is written here as its null flag and counts as a change.
            if (!stream.HandleNullScenarios(oldValue, value, ref hasChanges))
                return true;
            // Fields follow in Write's order, each as a delta against the same field of oldValue.
            hasChanges |= DeltaPacker<global::UnityEngine.Transform>.WriteFunc(stream, oldValue.Upper, value.Upper);
            hasChanges |= DeltaPacker<global::UnityEngine.Transform>.WriteFunc(stream, oldValue.Lower, value.Lower);
            hasChanges |= DeltaPacker<global::UnityEngine.Transform>.WriteFunc(stream, oldValue.Hand, value.Hand);
            // For each private field, both sides are read through the cached FieldInfo and
            // unboxed. Every delta write therefore costs two GetValue calls per private field.
            hasChanges |= DeltaPacker<global::UnityEngine.Vector3>.WriteFunc(stream, (global::UnityEngine.Vector3)@fingerAxis_Field.GetValue(oldValue), (global::UnityEngine.Vector3)@fingerAxis_Field.GetValue(value));
            hasChanges |= DeltaPacker<global::UnityEngine.Vector3>.WriteFunc(stream, (global::UnityEngine.Vector3)@palmAxis_Field.GetValue(oldValue), (global::UnityEngine.Vector3)@palmAxis_Field.GetValue(value));
            hasChanges |= DeltaPacker<global::UnityEngine.Vector3>.WriteFunc(stream, (global::UnityEngine.Vector3)@restLower_Field.GetValue(oldValue), (global::UnityEngine.Vector3)@restLower_Field.GetValue(value));
            hasChanges |= DeltaPacker<global::UnityEngine.Vector3>.WriteFunc(stream, (global::UnityEngine.Vector3)@restHand_Field.GetValue(oldValue), (global::UnityEngine.Vector3)@restHand_Field.GetValue(value));
            hasChanges |= DeltaPacker<float>.WriteFunc(stream, (float)@side_Field.GetValue(oldValue), (float)@side_Field.GetValue(value));
            hasChanges |= DeltaPacker<global::UnityEngine.Transform>.WriteFunc(stream, (global::UnityEngine.Transform)@body_Field.GetValue(oldValue), (global::UnityEngine.Transform)@body_Field.GetValue(value));
            hasChanges |= DeltaPacker<global::UnityEngine.Transform[][]>.WriteFunc(stream, (global::UnityEngine.Transform[][])@fingers_Field.GetValue(oldValue), (global::UnityEngine.Transform[][])@fingers_Field.GetValue(value));
            hasChanges |= DeltaPacker<global::UnityEngine.Quaternion[][]>.WriteFunc(stream, (global::UnityEngine.Quaternion[][])@restFingers_Field.GetValue(oldValue), (global::UnityEngine.Quaternion[][])@restFingers_Field.GetValue(value));
            hasChanges |= DeltaPacker<global::UnityEngine.Vector3[][]>.WriteFunc(stream, (global::UnityEngine.Vector3[][])@curlAxes_Field.GetValue(oldValue), (global::UnityEngine.Vector3[][])@curlAxes_Field.GetValue(value));
            if (!hasChanges)
            {
                // With the bit at handleIndex reset, ReadDelta copies oldValue instead of reading
                // a null flag or any field delta.
                stream.ResetFlagAtAndMovePosition(handleIndex);
                return false;
            }
            return true;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ReadDelta(BitPacker stream, global::DwarfInn.InnCombatPose.Arm oldValue, ref global::DwarfInn.InnCombatPose.Arm value)
        {
            // A cleared change bit means the whole Arm matches oldValue. value takes oldValue
            // through Packer.Copy, and no null flag or field is read.
            if (!stream.ReadBit())
            {
                value = Packer.Copy(ref oldValue);
                return;
            }
            // The null flag follows the change bit, as the writer put it.
            if (!stream.ReadIsNull<global::DwarfInn.InnCombatPose.Arm>(ref value))
                return;
            // Same order as WriteDelta. The public fields are decoded by ref straight into value,
            // each against oldValue's field.
            DeltaPacker<global::UnityEngine.Transform>.ReadFunc(stream, oldValue.Upper, ref value.Upper);
            DeltaPacker<global::UnityEngine.Transform>.ReadFunc(stream, oldValue.Lower, ref value.Lower);
            DeltaPacker<global::UnityEngine.Transform>.ReadFunc(stream, oldValue.Hand, ref value.Hand);
            // Private fields decode into locals with oldValue's field, fetched by reflection, as
            // the baseline. They are then stored with SetValue, as in Read.
            global::UnityEngine.Vector3 @fingerAxis_Temp = default;
            DeltaPacker<global::UnityEngine.Vector3>.ReadFunc(stream, (global::UnityEngine.Vector3)@fingerAxis_Field.GetValue(oldValue), ref @fingerAxis_Temp);
            @fingerAxis_Field.SetValue(value, @fingerAxis_Temp);
            global::UnityEngine.Vector3 @palmAxis_Temp = default;
            DeltaPacker<global::UnityEngine.Vector3>.ReadFunc(stream, (global::UnityEngine.Vector3)@palmAxis_Field.GetValue(oldValue), ref @palmAxis_Temp);
            @palmAxis_Field.SetValue(value, @palmAxis_Temp);
            global::UnityEngine.Vector3 @restLower_Temp = default;
            DeltaPacker<global::UnityEngine.Vector3>.ReadFunc(stream, (global::UnityEngine.Vector3)@restLower_Field.GetValue(oldValue), ref @restLower_Temp);
            @restLower_Field.SetValue(value, @restLower_Temp);
            global::UnityEngine.Vector3 @restHand_Temp = default;
            DeltaPacker<global::UnityEngine.Vector3>.ReadFunc(stream, (global::UnityEngine.Vector3)@restHand_Field.GetValue(oldValue), ref @restHand_Temp);
            @restHand_Field.SetValue(value, @restHand_Temp);
            float @side_Temp = default;
            DeltaPacker<float>.ReadFunc(stream, (float)@side_Field.GetValue(oldValue), ref @side_Temp);
            @side_Field.SetValue(value, @side_Temp);
            global::UnityEngine.Transform @body_Temp = default;
            DeltaPacker<global::UnityEngine.Transform>.ReadFunc(stream, (global::UnityEngine.Transform)@body_Field.GetValue(oldValue), ref @body_Temp);
            @body_Field.SetValue(value, @body_Temp);
            // The decoded arrays replace value's arrays outright, as in Read.
            global::UnityEngine.Transform[][] @fingers_Temp = default;
            DeltaPacker<global::UnityEngine.Transform[][]>.ReadFunc(stream, (global::UnityEngine.Transform[][])@fingers_Field.GetValue(oldValue), ref @fingers_Temp);
            @fingers_Field.SetValue(value, @fingers_Temp);
            global::UnityEngine.Quaternion[][] @restFingers_Temp = default;
            DeltaPacker<global::UnityEngine.Quaternion[][]>.ReadFunc(stream, (global::UnityEngine.Quaternion[][])@restFingers_Field.GetValue(oldValue), ref @restFingers_Temp);
            @restFingers_Field.SetValue(value, @restFingers_Temp);
            global::UnityEngine.Vector3[][] @curlAxes_Temp = default;
            DeltaPacker<global::UnityEngine.Vector3[][]>.ReadFunc(stream, (global::UnityEngine.Vector3[][])@curlAxes_Field.GetValue(oldValue), ref @curlAxes_Temp);
            @curlAxes_Field.SetValue(value, @curlAxes_Temp);
        }
    }
}
