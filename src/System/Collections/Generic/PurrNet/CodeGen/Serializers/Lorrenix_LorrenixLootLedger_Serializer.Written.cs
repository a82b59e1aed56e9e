// Written half of the generator's serializer: Write, Read, WriteDelta and ReadDelta for Lorrenix.LorrenixLootLedger, field by field as in DwarfInn_DayArrivals_Serializer.
using System.Runtime.CompilerServices;
using PurrNet.Packing;
using System.Reflection;

namespace Lorrenix.PurrNet.CodeGen.Serializers
{
    public static partial class Lorrenix_LorrenixLootLedger_Serializer
    {
        /// <summary>
        /// Each FieldInfo is resolved once, when the class is first used, and all four methods
        /// share it. GetField returns null for a name that does not match, and any GetValue or
        /// SetValue on that FieldInfo then throws.
        /// </summary>
        private static readonly FieldInfo @credited_Field = typeof(global::Lorrenix.LorrenixLootLedger).GetField("credited", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo @penalty_Field = typeof(global::Lorrenix.LorrenixLootLedger).GetField("penalty", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Gross is reached through its backing field by that exact name, not through the property,
        /// so Write and Read get and set the stored int directly.
        /// </summary>
        private static readonly FieldInfo @_Gross_k__BackingField_Field = typeof(global::Lorrenix.LorrenixLootLedger).GetField("<Gross>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Write(BitPacker stream, global::Lorrenix.LorrenixLootLedger value)
        {
            // A null reference is written as its null flag only, with no fields after it.
            if (!stream.WriteIsNull<global::Lorrenix.LorrenixLootLedger>(value))
                return;

            // Private members go through reflection, as the generator's accessors are not in the type.
            Packer<global::System.Collections.Generic.HashSet<string>>.Write(stream, (global::System.Collections.Generic.HashSet<string>)@credited_Field.GetValue(value));
            // penalty and Gross come back boxed from GetValue. The (int) cast unboxes them and
            // throws InvalidCastException if the field's type is anything other than int.
            Packer<int>.Write(stream, (int)@penalty_Field.GetValue(value));
            Packer<int>.Write(stream, (int)@_Gross_k__BackingField_Field.GetValue(value));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Read(BitPacker stream, ref global::Lorrenix.LorrenixLootLedger value)
        {
            // On a null flag no fields follow; otherwise an instance exists to read into.
            if (!stream.ReadIsNull<global::Lorrenix.LorrenixLootLedger>(ref value))
                return;

            // The temps receive each member, and SetValue stores it on the instance left in value;
            // the int temps are boxed by SetValue.
            global::System.Collections.Generic.HashSet<string> @credited_Temp = default;
            Packer<global::System.Collections.Generic.HashSet<string>>.Read(stream, ref @credited_Temp);
            @credited_Field.SetValue(value, @credited_Temp);
            int @penalty_Temp = default;
            Packer<int>.Read(stream, ref @penalty_Temp);
            @penalty_Field.SetValue(value, @penalty_Temp);
            int @_Gross_k__BackingField_Temp = default;
            Packer<int>.Read(stream, ref @_Gross_k__BackingField_Temp);
            @_Gross_k__BackingField_Field.SetValue(value, @_Gross_k__BackingField_Temp);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool WriteDelta(BitPacker stream, global::Lorrenix.LorrenixLootLedger oldValue, global::Lorrenix.LorrenixLootLedger value)
        {
            // The change flag is reserved before the null handling, so it always comes first.
            // ReadDelta relies on this by calling ReadBit before ReadIsNull.
            var handleIndex = stream.AdvanceOneBitAndSet();
            bool hasChanges = false;
            // A null new value is written here as its null flag and counts as a change.
            if (!stream.HandleNullScenarios(oldValue, value, ref hasChanges))
                return true;
            // All three members are compared using |=, so every WriteFunc runs and the layout
            // stays fixed whichever member changed.
            hasChanges |= DeltaPacker<global::System.Collections.Generic.HashSet<string>>.WriteFunc(stream, (global::System.Collections.Generic.HashSet<string>)@credited_Field.GetValue(oldValue), (global::System.Collections.Generic.HashSet<string>)@credited_Field.GetValue(value));
            hasChanges |= DeltaPacker<int>.WriteFunc(stream, (int)@penalty_Field.GetValue(oldValue), (int)@penalty_Field.GetValue(value));
            hasChanges |= DeltaPacker<int>.WriteFunc(stream, (int)@_Gross_k__BackingField_Field.GetValue(oldValue), (int)@_Gross_k__BackingField_Field.GetValue(value));
            // For example, if penalty goes from 0 to 5 and the other two stay equal, the penalty
            // call returns true, the flag stays set, and WriteDelta returns true. If all three are
            // equal, the flag is cleared and only one bit remains.
            if (!hasChanges)
            {
                stream.ResetFlagAtAndMovePosition(handleIndex);
                return false;
            }
            return true;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ReadDelta(BitPacker stream, global::Lorrenix.LorrenixLootLedger oldValue, ref global::Lorrenix.LorrenixLootLedger value)
        {
            // A clear bit means no change was written, so value takes oldValue through Packer.Copy
            // and the null flag is not read.
            if (!stream.ReadBit())
            {
                value = Packer.Copy(ref oldValue);
                return;
            }
            // The null flag follows the change bit, as the writer put it.
            if (!stream.ReadIsNull<global::Lorrenix.LorrenixLootLedger>(ref value))
                return;
            // Members are delta-read against oldValue's private fields in WriteDelta's order
            // (credited, penalty, Gross) and stored on value through SetValue.
            global::System.Collections.Generic.HashSet<string> @credited_Temp = default;
            DeltaPacker<global::System.Collections.Generic.HashSet<string>>.ReadFunc(stream, (global::System.Collections.Generic.HashSet<string>)@credited_Field.GetValue(oldValue), ref @credited_Temp);
            @credited_Field.SetValue(value, @credited_Temp);
            int @penalty_Temp = default;
            DeltaPacker<int>.ReadFunc(stream, (int)@penalty_Field.GetValue(oldValue), ref @penalty_Temp);
            @penalty_Field.SetValue(value, @penalty_Temp);
            int @_Gross_k__BackingField_Temp = default;
            DeltaPacker<int>.ReadFunc(stream, (int)@_Gross_k__BackingField_Field.GetValue(oldValue), ref @_Gross_k__BackingField_Temp);
            @_Gross_k__BackingField_Field.SetValue(value, @_Gross_k__BackingField_Temp);
        }
    }
}
