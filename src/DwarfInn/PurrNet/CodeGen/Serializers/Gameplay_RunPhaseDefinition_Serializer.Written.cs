// Written half of the generator's serializer: Write, Read, WriteDelta and ReadDelta for Gameplay.RunPhaseDefinition, field by field as in DwarfInn_DayArrivals_Serializer.
using System.Runtime.CompilerServices;
using PurrNet.Packing;

namespace Gameplay.PurrNet.CodeGen.Serializers
{
    public static partial class Gameplay_RunPhaseDefinition_Serializer
    {
        /// <summary>
        /// RunPhaseDefinition is handled as a reference, so unlike the struct serializers it must
        /// account for null before touching any field.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Write(BitPacker stream, global::Gameplay.RunPhaseDefinition value)
        {
            // A null reference is written as its null flag only, with no fields after it.
            if (!stream.WriteIsNull<global::Gameplay.RunPhaseDefinition>(value))
                return;

            // Field order here is the contract Read keeps: id, displayName, duration, the two
            // flags, objectiveGroup, then the transitions list.
            Packer<string>.Write(stream, value.id);
            Packer<string>.Write(stream, value.displayName);
            Packer<float>.Write(stream, value.duration);
            Packer<bool>.Write(stream, value.allowsIncidents);
            Packer<bool>.Write(stream, value.advancesDayOnExit);
            Packer<string>.Write(stream, value.objectiveGroup);
            // The list goes through Packer<List<RunTransition>>, so changing RunTransition's
            // layout changes what this field takes up in the stream.
            Packer<global::System.Collections.Generic.List<global::Gameplay.RunTransition>>.Write(stream, value.transitions);
        }

        /// <summary>
        /// Reads the fields back in the exact order Write used, so a field moved in one method must
        /// be moved in the other.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Read(BitPacker stream, ref global::Gameplay.RunPhaseDefinition value)
        {
            // On a null flag no fields follow; otherwise an instance exists to read into.
            if (!stream.ReadIsNull<global::Gameplay.RunPhaseDefinition>(ref value))
                return;

            Packer<string>.Read(stream, ref value.id);
            Packer<string>.Read(stream, ref value.displayName);
            Packer<float>.Read(stream, ref value.duration);
            Packer<bool>.Read(stream, ref value.allowsIncidents);
            Packer<bool>.Read(stream, ref value.advancesDayOnExit);
            Packer<string>.Read(stream, ref value.objectiveGroup);
            Packer<global::System.Collections.Generic.List<global::Gameplay.RunTransition>>.Read(stream, ref value.transitions);
        }

        /// <summary>
        /// Returns true when the null handling stops early or when any field differs. Returns false
        /// only after all seven field writers report no change.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool WriteDelta(BitPacker stream, global::Gameplay.RunPhaseDefinition oldValue, global::Gameplay.RunPhaseDefinition value)
        {
            // The change bit is set before the null handling. An early return in the null case
            // therefore leaves it set, and that set bit is what tells ReadDelta to go on and read
            // the null flag.
            var handleIndex = stream.AdvanceOneBitAndSet();
            bool hasChanges = false;
            // A null new value is written here as its null flag and counts as a change.
            if (!stream.HandleNullScenarios(oldValue, value, ref hasChanges))
                return true;
            // From here on, members of both oldValue and value are read, so these lines rely on
            // HandleNullScenarios having returned true. The |= keeps every field writer running
            // after the first change.
            hasChanges |= DeltaPacker<string>.WriteFunc(stream, oldValue.id, value.id);
            hasChanges |= DeltaPacker<string>.WriteFunc(stream, oldValue.displayName, value.displayName);
            hasChanges |= DeltaPacker<float>.WriteFunc(stream, oldValue.duration, value.duration);
            hasChanges |= DeltaPacker<bool>.WriteFunc(stream, oldValue.allowsIncidents, value.allowsIncidents);
            hasChanges |= DeltaPacker<bool>.WriteFunc(stream, oldValue.advancesDayOnExit, value.advancesDayOnExit);
            hasChanges |= DeltaPacker<string>.WriteFunc(stream, oldValue.objectiveGroup, value.objectiveGroup);
            hasChanges |= DeltaPacker<global::System.Collections.Generic.List<global::Gameplay.RunTransition>>.WriteFunc(stream, oldValue.transitions, value.transitions);
            if (!hasChanges)
            {
                stream.ResetFlagAtAndMovePosition(handleIndex);
                return false;
            }
            return true;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ReadDelta(BitPacker stream, global::Gameplay.RunPhaseDefinition oldValue, ref global::Gameplay.RunPhaseDefinition value)
        {
            // A clear change bit means nothing else follows, and value becomes a copy of oldValue.
            if (!stream.ReadBit())
            {
                value = Packer.Copy(ref oldValue);
                return;
            }
            // The null flag follows the change bit, as the writer put it.
            if (!stream.ReadIsNull<global::Gameplay.RunPhaseDefinition>(ref value))
                return;
            // Each field is decoded against oldValue's field, so oldValue must hold the state the
            // writer compared against.
            DeltaPacker<string>.ReadFunc(stream, oldValue.id, ref value.id);
            DeltaPacker<string>.ReadFunc(stream, oldValue.displayName, ref value.displayName);
            DeltaPacker<float>.ReadFunc(stream, oldValue.duration, ref value.duration);
            DeltaPacker<bool>.ReadFunc(stream, oldValue.allowsIncidents, ref value.allowsIncidents);
            DeltaPacker<bool>.ReadFunc(stream, oldValue.advancesDayOnExit, ref value.advancesDayOnExit);
            DeltaPacker<string>.ReadFunc(stream, oldValue.objectiveGroup, ref value.objectiveGroup);
            DeltaPacker<global::System.Collections.Generic.List<global::Gameplay.RunTransition>>.ReadFunc(stream, oldValue.transitions, ref value.transitions);
        }
    }
}
