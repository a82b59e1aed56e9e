/*
 * Registers PurrNet binary serializers for game data types and for the lists, dictionaries and
 * hash sets that carry them. DayArrivals has its full and delta methods written out here. The full
 * pair streams label and then windows. The delta pair writes a leading change flag followed by
 * per-field deltas against a previous value. Every class has a static method tagged
 * RegisterPackers(-1) that hands a type's Write, Read, WriteDelta and ReadDelta to Packer,
 * DeltaPacker and NativeDeltaPacker, or makes one PackCollections call for a collection type. The
 * read side consumes bits in the order the write side produced them, so each write/read pair must
 * keep the same field order.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using PurrNet;
using PurrNet.Packing;
using UnityEngine.Scripting;

namespace DwarfInn.PurrNet.CodeGen.Serializers
{
    /// <summary>
    /// Packs DayArrivals, whose windows field is a List&lt;ArrivalWindow&gt;. That list relies on
    /// the list and element registrations further down to find a packer.
    /// </summary>
    [GeneratedByIL]
    [Preserve]
    public static class DwarfInn_DayArrivals_Serializer
    {
        /// <summary>
        /// Writes the value with no header or change flag, field after field. It is the form Read
        /// expects and the form Packer&lt;DayArrivals&gt; hands out after registration.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Write(BitPacker stream, DayArrivals value)
        {
            // Label goes first and windows second. Swapping these two lines changes the wire
            // layout and breaks any reader that still expects the current order.
            Packer<string>.Write(stream, value.label);
            Packer<List<ArrivalWindow>>.Write(stream, value.windows);
        }

        /// <summary>
        /// Mirrors Write exactly, reading label then windows into the fields of value through ref.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Read(BitPacker stream, ref DayArrivals value)
        {
            Packer<string>.Read(stream, ref value.label);
            Packer<List<ArrivalWindow>>.Read(stream, ref value.windows);
        }

        /// <summary>
        /// Encodes value against oldValue as one flag bit followed by each field's delta output. It
        /// returns true when at least one field differs. For example, if only windows changed, the
        /// flag stays set, the label delta writes its unchanged form, the windows delta writes the
        /// change, and the result is true.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool WriteDelta(BitPacker stream, DayArrivals oldValue, DayArrivals value)
        {
            // Reserves the leading bit, set ahead of time, and keeps its position in flagBit so it
            // can be cleared if no field changes.
            int flagBit = stream.AdvanceOneBitAndSet();
            bool hasChanges = false;

            // Uses |= rather than || so the second field writer still runs after the first reports
            // a change. Short-circuiting would leave windows out of the stream, and ReadDelta
            // would then read the wrong bits.
            hasChanges |= DeltaPacker<string>.WriteFunc(stream, oldValue.label, value.label);
            hasChanges |= DeltaPacker<List<ArrivalWindow>>.WriteFunc(stream, oldValue.windows, value.windows);

            // Every field matched its old value, so the bits already written for them are not
            // needed.
            if (!hasChanges)
            {
                // Clears the flag at flagBit and moves the stream position. The reader then sees a
                // 0 and reads no field data, as ReadDelta's else branch expects.
                stream.ResetFlagAtAndMovePosition(flagBit);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reverses WriteDelta. A set flag means each field is decoded against the matching old
        /// field, in the same order it was written. A clear flag means value becomes a copy of
        /// oldValue and nothing more is read.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ReadDelta(BitPacker stream, DayArrivals oldValue, ref DayArrivals value)
        {
            // This bit is the flag WriteDelta reserved, so it must be read before any field data.
            bool hasChanges = stream.ReadBit();

            if (hasChanges)
            {
                // Each field is rebuilt from its old value plus whatever DeltaPacker<string> wrote
                // for it, so oldValue must be the same baseline the writer used.
                DeltaPacker<string>.ReadFunc(stream, oldValue.label, ref value.label);
                DeltaPacker<List<ArrivalWindow>>.ReadFunc(stream, oldValue.windows, ref value.windows);
            }
            else
                value = Packer.Copy(ref oldValue);
        }

        /// <summary>
        /// Wires DayArrivals into the packing system. The delta pair registered here only works on
        /// streams produced by this same WriteDelta.
        /// </summary>
        [RegisterPackers(-1)]
        internal static void Register_Type_Generated_PurrNet()
        {
            Packer<DayArrivals>.RegisterWriter(Write);

            // One delegate instance is given to both DeltaPacker and NativeDeltaPacker, so both
            // delta paths encode DayArrivals the same way.
            DeltaWriteFunc<DayArrivals> func = WriteDelta;
            DeltaPacker<DayArrivals>.RegisterWriter(func);
            NativeDeltaPacker<DayArrivals>.RegisterWriter(func);

            // The reader is registered after the writers. Each of the two must match its
            // counterpart registered above.
            Packer<DayArrivals>.RegisterReader(Read);

            DeltaReadFunc<DayArrivals> readFunc = ReadDelta;
            DeltaPacker<DayArrivals>.RegisterReader(readFunc);
            NativeDeltaPacker<DayArrivals>.RegisterReader(readFunc);

            // DayArrivals, ArrivalWindow and ArrivalQuota are the only types here with both copy
            // and equality overrides. DamageHit, RunPhaseDefinition, RunTransition and
            // PlayerCountScalingValues get only the equality one, and the rest get neither.
            PurrCopy.Override<DayArrivals>();
            PurrEquality.Override<DayArrivals>();
        }
    }
}

namespace System.Collections.Generic.PurrNet.CodeGen.Serializers
{
    /// <summary>
    /// Registers a packer for List&lt;ArrivalWindow&gt;, the type Write and Read above use for
    /// DayArrivals.windows.
    /// </summary>
    [GeneratedByIL]
    [Preserve]
    public static class System_Collections_Generic_List_1_DwarfInn_ArrivalWindow__Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register()
        {
            // The list packer handles each element through Packer<ArrivalWindow>, which the next
            // registration supplies.
            PackCollections.RegisterList<DwarfInn.ArrivalWindow>();
        }
    }
}

namespace DwarfInn.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL]
    [Preserve]
    public static partial class DwarfInn_ArrivalWindow_Serializer
    {
        /// <summary>
        /// Hooks ArrivalWindow's Write, Read, WriteDelta and ReadDelta into the three packers,
        /// following the same pattern as DayArrivals, and adds copy and equality overrides.
        /// </summary>
        [RegisterPackers(-1)]
        internal static void Register_Type_Generated_PurrNet()
        {
            Packer<ArrivalWindow>.RegisterWriter(Write);

            DeltaWriteFunc<ArrivalWindow> func = WriteDelta;
            DeltaPacker<ArrivalWindow>.RegisterWriter(func);
            NativeDeltaPacker<ArrivalWindow>.RegisterWriter(func);

            Packer<ArrivalWindow>.RegisterReader(Read);

            DeltaReadFunc<ArrivalWindow> readFunc = ReadDelta;
            DeltaPacker<ArrivalWindow>.RegisterReader(readFunc);
            NativeDeltaPacker<ArrivalWindow>.RegisterReader(readFunc);

            PurrCopy.Override<ArrivalWindow>();
            PurrEquality.Override<ArrivalWindow>();
        }
    }
}

namespace System.Collections.Generic.PurrNet.CodeGen.Serializers
{
    /// <summary>
    /// Makes List&lt;ArrivalQuota&gt; packable. Its elements come from the ArrivalQuota
    /// registration below.
    /// </summary>
    [GeneratedByIL]
    [Preserve]
    public static class System_Collections_Generic_List_1_DwarfInn_ArrivalQuota__Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register()
        {
            PackCollections.RegisterList<DwarfInn.ArrivalQuota>();
        }
    }
}

namespace DwarfInn.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL]
    [Preserve]
    public static partial class DwarfInn_ArrivalQuota_Serializer
    {
        /// <summary>
        /// Registers ArrivalQuota's full and delta packers together with copy and equality
        /// overrides.
        /// </summary>
        [RegisterPackers(-1)]
        internal static void Register_Type_Generated_PurrNet()
        {
            Packer<ArrivalQuota>.RegisterWriter(Write);

            DeltaWriteFunc<ArrivalQuota> func = WriteDelta;
            DeltaPacker<ArrivalQuota>.RegisterWriter(func);
            NativeDeltaPacker<ArrivalQuota>.RegisterWriter(func);

            Packer<ArrivalQuota>.RegisterReader(Read);

            DeltaReadFunc<ArrivalQuota> readFunc = ReadDelta;
            DeltaPacker<ArrivalQuota>.RegisterReader(readFunc);
            NativeDeltaPacker<ArrivalQuota>.RegisterReader(readFunc);

            PurrCopy.Override<ArrivalQuota>();
            PurrEquality.Override<ArrivalQuota>();
        }
    }

    [GeneratedByIL]
    [Preserve]
    public static partial class DwarfInn_QuotaMode_Serializer
    {
        /// <summary>
        /// QuotaMode registers full and delta packers but no copy or equality override.
        /// </summary>
        [RegisterPackers(-1)]
        internal static void Register_Type_Generated_PurrNet()
        {
            Packer<QuotaMode>.RegisterWriter(Write);

            DeltaWriteFunc<QuotaMode> func = WriteDelta;
            DeltaPacker<QuotaMode>.RegisterWriter(func);
            NativeDeltaPacker<QuotaMode>.RegisterWriter(func);

            Packer<QuotaMode>.RegisterReader(Read);

            DeltaReadFunc<QuotaMode> readFunc = ReadDelta;
            DeltaPacker<QuotaMode>.RegisterReader(readFunc);
            NativeDeltaPacker<QuotaMode>.RegisterReader(readFunc);
        }
    }
}

namespace System.Collections.Generic.PurrNet.CodeGen.Serializers
{
    /// <summary>
    /// Registers lists of collider pairs held as value tuples. The elements are UnityEngine
    /// component references, so packing them depends on whatever packer exists for Collider.
    /// </summary>
    [GeneratedByIL]
    [Preserve]
    public static class System_Collections_Generic_List_1_System_ValueTuple_2_UnityEngine_Collider_UnityEngine_Collider___Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register()
        {
            PackCollections.RegisterList<(UnityEngine.Collider, UnityEngine.Collider)>();
        }
    }

    /// <summary>
    /// Registers lists of value-tuple triples made of a Rigidbody and two Colliders.
    /// </summary>
    [GeneratedByIL]
    [Preserve]
    public static class System_Collections_Generic_List_1_System_ValueTuple_3_UnityEngine_Rigidbody_UnityEngine_Collider_UnityEngine_Collider___Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register()
        {
            PackCollections.RegisterList<(UnityEngine.Rigidbody, UnityEngine.Collider, UnityEngine.Collider)>();
        }
    }

    /// <summary>
    /// Registers List&lt;byte&gt; as a collection of single bytes.
    /// </summary>
    [GeneratedByIL]
    [Preserve]
    public static class System_Collections_Generic_List_1_System_Byte__Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register()
        {
            PackCollections.RegisterList<System.Byte>();
        }
    }

    /// <summary>
    /// Registers lists of SyncArrayChange&lt;byte&gt;, the change entries that go with byte data.
    /// </summary>
    [GeneratedByIL]
    [Preserve]
    public static class System_Collections_Generic_List_1_PurrNet_SyncArrayChange_1_System_Byte___Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register()
        {
            PackCollections.RegisterList<global::PurrNet.SyncArrayChange<System.Byte>>();
        }
    }
}

namespace Physical.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL]
    [Preserve]
    public static partial class Physical_DamageHit_Serializer
    {
        /// <summary>
        /// DamageHit gets full and delta packers plus an equality override, but no copy override.
        /// </summary>
        [RegisterPackers(-1)]
        internal static void Register_Type_Generated_PurrNet()
        {
            Packer<DamageHit>.RegisterWriter(Write);

            DeltaWriteFunc<DamageHit> func = WriteDelta;
            DeltaPacker<DamageHit>.RegisterWriter(func);
            NativeDeltaPacker<DamageHit>.RegisterWriter(func);

            Packer<DamageHit>.RegisterReader(Read);

            DeltaReadFunc<DamageHit> readFunc = ReadDelta;
            DeltaPacker<DamageHit>.RegisterReader(readFunc);
            NativeDeltaPacker<DamageHit>.RegisterReader(readFunc);

            PurrEquality.Override<DamageHit>();
        }
    }
}

namespace Actors.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL]
    [Preserve]
    public static partial class Actors_RestraintFlags_Serializer
    {
        /// <summary>
        /// Registers full and delta packers for RestraintFlags, with no copy or equality override.
        /// </summary>
        [RegisterPackers(-1)]
        internal static void Register_Type_Generated_PurrNet()
        {
            Packer<RestraintFlags>.RegisterWriter(Write);

            DeltaWriteFunc<RestraintFlags> func = WriteDelta;
            DeltaPacker<RestraintFlags>.RegisterWriter(func);
            NativeDeltaPacker<RestraintFlags>.RegisterWriter(func);

            Packer<RestraintFlags>.RegisterReader(Read);

            DeltaReadFunc<RestraintFlags> readFunc = ReadDelta;
            DeltaPacker<RestraintFlags>.RegisterReader(readFunc);
            NativeDeltaPacker<RestraintFlags>.RegisterReader(readFunc);
        }
    }
}

namespace System.Collections.Generic.PurrNet.CodeGen.Serializers
{
    /// <summary>
    /// Makes List&lt;PointOfInterest&gt; packable. No element registration for PointOfInterest
    /// appears among these classes.
    /// </summary>
    [GeneratedByIL]
    [Preserve]
    public static class System_Collections_Generic_List_1_Actors_PointOfInterest__Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register()
        {
            PackCollections.RegisterList<Actors.PointOfInterest>();
        }
    }
}

namespace Actors.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL]
    [Preserve]
    public static partial class Actors_PointOfInterestPose_Serializer
    {
        /// <summary>
        /// Registers PointOfInterestPose's full and delta packers, with no copy or equality
        /// override.
        /// </summary>
        [RegisterPackers(-1)]
        internal static void Register_Type_Generated_PurrNet()
        {
            Packer<PointOfInterestPose>.RegisterWriter(Write);

            DeltaWriteFunc<PointOfInterestPose> func = WriteDelta;
            DeltaPacker<PointOfInterestPose>.RegisterWriter(func);
            NativeDeltaPacker<PointOfInterestPose>.RegisterWriter(func);

            Packer<PointOfInterestPose>.RegisterReader(Read);

            DeltaReadFunc<PointOfInterestPose> readFunc = ReadDelta;
            DeltaPacker<PointOfInterestPose>.RegisterReader(readFunc);
            NativeDeltaPacker<PointOfInterestPose>.RegisterReader(readFunc);
        }
    }
}

namespace System.Collections.Generic.PurrNet.CodeGen.Serializers
{
    /// <summary>
    /// Registers dictionaries mapping BasicActor keys to int values. The key and value types each
    /// need their own packer.
    /// </summary>
    [GeneratedByIL]
    [Preserve]
    public static class System_Collections_Generic_Dictionary_2_Actors_BasicActor_System_Int32__Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register()
        {
            PackCollections.RegisterDictionary<Actors.BasicActor, System.Int32>();
        }
    }
}

namespace Actors.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL]
    [Preserve]
    public static partial class Actors_ActorTaskResult_Serializer
    {
        /// <summary>
        /// Registers ActorTaskResult's full and delta packers, with no copy or equality override.
        /// </summary>
        [RegisterPackers(-1)]
        internal static void Register_Type_Generated_PurrNet()
        {
            Packer<ActorTaskResult>.RegisterWriter(Write);

            DeltaWriteFunc<ActorTaskResult> func = WriteDelta;
            DeltaPacker<ActorTaskResult>.RegisterWriter(func);
            NativeDeltaPacker<ActorTaskResult>.RegisterWriter(func);

            Packer<ActorTaskResult>.RegisterReader(Read);

            DeltaReadFunc<ActorTaskResult> readFunc = ReadDelta;
            DeltaPacker<ActorTaskResult>.RegisterReader(readFunc);
            NativeDeltaPacker<ActorTaskResult>.RegisterReader(readFunc);
        }
    }
}

namespace System.Collections.Generic.PurrNet.CodeGen.Serializers
{
    /// <summary>
    /// Registers HashSet&lt;BasicActor&gt;, which uses the same BasicActor element type as the
    /// dictionary above.
    /// </summary>
    [GeneratedByIL]
    [Preserve]
    public static class System_Collections_Generic_HashSet_1_Actors_BasicActor__Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register()
        {
            PackCollections.RegisterHashSet<Actors.BasicActor>();
        }
    }

    /// <summary>
    /// Makes List&lt;RunPhaseDefinition&gt; packable. The element packers come from the
    /// registration that follows.
    /// </summary>
    [GeneratedByIL]
    [Preserve]
    public static class System_Collections_Generic_List_1_Gameplay_RunPhaseDefinition__Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register()
        {
            PackCollections.RegisterList<Gameplay.RunPhaseDefinition>();
        }
    }
}

namespace Gameplay.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL]
    [Preserve]
    public static partial class Gameplay_RunPhaseDefinition_Serializer
    {
        /// <summary>
        /// Registers RunPhaseDefinition's full and delta packers plus an equality override.
        /// </summary>
        [RegisterPackers(-1)]
        internal static void Register_Type_Generated_PurrNet()
        {
            Packer<RunPhaseDefinition>.RegisterWriter(Write);

            DeltaWriteFunc<RunPhaseDefinition> func = WriteDelta;
            DeltaPacker<RunPhaseDefinition>.RegisterWriter(func);
            NativeDeltaPacker<RunPhaseDefinition>.RegisterWriter(func);

            Packer<RunPhaseDefinition>.RegisterReader(Read);

            DeltaReadFunc<RunPhaseDefinition> readFunc = ReadDelta;
            DeltaPacker<RunPhaseDefinition>.RegisterReader(readFunc);
            NativeDeltaPacker<RunPhaseDefinition>.RegisterReader(readFunc);

            PurrEquality.Override<RunPhaseDefinition>();
        }
    }
}

namespace System.Collections.Generic.PurrNet.CodeGen.Serializers
{
    /// <summary>
    /// Registers List&lt;RunTransition&gt;, whose elements come from the RunTransition registration
    /// below.
    /// </summary>
    [GeneratedByIL]
    [Preserve]
    public static class System_Collections_Generic_List_1_Gameplay_RunTransition__Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register()
        {
            PackCollections.RegisterList<Gameplay.RunTransition>();
        }
    }
}

namespace Gameplay.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL]
    [Preserve]
    public static partial class Gameplay_RunTransition_Serializer
    {
        /// <summary>
        /// Registers RunTransition's full and delta packers plus an equality override.
        /// </summary>
        [RegisterPackers(-1)]
        internal static void Register_Type_Generated_PurrNet()
        {
            Packer<RunTransition>.RegisterWriter(Write);

            DeltaWriteFunc<RunTransition> func = WriteDelta;
            DeltaPacker<RunTransition>.RegisterWriter(func);
            NativeDeltaPacker<RunTransition>.RegisterWriter(func);

            Packer<RunTransition>.RegisterReader(Read);

            DeltaReadFunc<RunTransition> readFunc = ReadDelta;
            DeltaPacker<RunTransition>.RegisterReader(readFunc);
            NativeDeltaPacker<RunTransition>.RegisterReader(readFunc);

            PurrEquality.Override<RunTransition>();
        }
    }

    [GeneratedByIL]
    [Preserve]
    public static partial class Gameplay_RunTransitionTrigger_Serializer
    {
        /// <summary>
        /// Registers RunTransitionTrigger's full and delta packers, with no copy or equality
        /// override.
        /// </summary>
        [RegisterPackers(-1)]
        internal static void Register_Type_Generated_PurrNet()
        {
            Packer<RunTransitionTrigger>.RegisterWriter(Write);

            DeltaWriteFunc<RunTransitionTrigger> func = WriteDelta;
            DeltaPacker<RunTransitionTrigger>.RegisterWriter(func);
            NativeDeltaPacker<RunTransitionTrigger>.RegisterWriter(func);

            Packer<RunTransitionTrigger>.RegisterReader(Read);

            DeltaReadFunc<RunTransitionTrigger> readFunc = ReadDelta;
            DeltaPacker<RunTransitionTrigger>.RegisterReader(readFunc);
            NativeDeltaPacker<RunTransitionTrigger>.RegisterReader(readFunc);
        }
    }

    [GeneratedByIL]
    [Preserve]
    public static partial class Gameplay_RunTransitionOutcome_Serializer
    {
        /// <summary>
        /// Registers RunTransitionOutcome's full and delta packers, with no copy or equality
        /// override.
        /// </summary>
        [RegisterPackers(-1)]
        internal static void Register_Type_Generated_PurrNet()
        {
            Packer<RunTransitionOutcome>.RegisterWriter(Write);

            DeltaWriteFunc<RunTransitionOutcome> func = WriteDelta;
            DeltaPacker<RunTransitionOutcome>.RegisterWriter(func);
            NativeDeltaPacker<RunTransitionOutcome>.RegisterWriter(func);

            Packer<RunTransitionOutcome>.RegisterReader(Read);

            DeltaReadFunc<RunTransitionOutcome> readFunc = ReadDelta;
            DeltaPacker<RunTransitionOutcome>.RegisterReader(readFunc);
            NativeDeltaPacker<RunTransitionOutcome>.RegisterReader(readFunc);
        }
    }

    [GeneratedByIL]
    [Preserve]
    public static partial class Gameplay_PlayerCountScalingValues_Serializer
    {
        /// <summary>
        /// Registers PlayerCountScalingValues' full and delta packers plus an equality override.
        /// </summary>
        [RegisterPackers(-1)]
        internal static void Register_Type_Generated_PurrNet()
        {
            Packer<PlayerCountScalingValues>.RegisterWriter(Write);

            DeltaWriteFunc<PlayerCountScalingValues> func = WriteDelta;
            DeltaPacker<PlayerCountScalingValues>.RegisterWriter(func);
            NativeDeltaPacker<PlayerCountScalingValues>.RegisterWriter(func);

            Packer<PlayerCountScalingValues>.RegisterReader(Read);

            DeltaReadFunc<PlayerCountScalingValues> readFunc = ReadDelta;
            DeltaPacker<PlayerCountScalingValues>.RegisterReader(readFunc);
            NativeDeltaPacker<PlayerCountScalingValues>.RegisterReader(readFunc);

            PurrEquality.Override<PlayerCountScalingValues>();
        }
    }
}

namespace System.Collections.Generic.PurrNet.CodeGen.Serializers
{
    /// <summary>
    /// Registers List&lt;Objective&gt;, using whatever packer is registered for Objective.
    /// </summary>
    [GeneratedByIL]
    [Preserve]
    public static class System_Collections_Generic_List_1_Gameplay_Objective__Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register()
        {
            PackCollections.RegisterList<Gameplay.Objective>();
        }
    }

    /// <summary>
    /// Registers List&lt;IncidentDefinition&gt;. The same element type is also used as a dictionary
    /// key below.
    /// </summary>
    [GeneratedByIL]
    [Preserve]
    public static class System_Collections_Generic_List_1_Gameplay_IncidentDefinition__Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register()
        {
            PackCollections.RegisterList<Gameplay.IncidentDefinition>();
        }
    }

    /// <summary>
    /// Registers List&lt;NetworkIncident&gt;.
    /// </summary>
    [GeneratedByIL]
    [Preserve]
    public static class System_Collections_Generic_List_1_Gameplay_NetworkIncident__Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register()
        {
            PackCollections.RegisterList<Gameplay.NetworkIncident>();
        }
    }
}

namespace Gameplay.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL]
    [Preserve]
    public static partial class Gameplay_RequirementResult_Serializer
    {
        /// <summary>
        /// Registers RequirementResult's full and delta packers, with no copy or equality override.
        /// </summary>
        [RegisterPackers(-1)]
        internal static void Register_Type_Generated_PurrNet()
        {
            Packer<RequirementResult>.RegisterWriter(Write);

            DeltaWriteFunc<RequirementResult> func = WriteDelta;
            DeltaPacker<RequirementResult>.RegisterWriter(func);
            NativeDeltaPacker<RequirementResult>.RegisterWriter(func);

            Packer<RequirementResult>.RegisterReader(Read);

            DeltaReadFunc<RequirementResult> readFunc = ReadDelta;
            DeltaPacker<RequirementResult>.RegisterReader(readFunc);
            NativeDeltaPacker<RequirementResult>.RegisterReader(readFunc);
        }
    }
}

namespace System.Collections.Generic.PurrNet.CodeGen.Serializers
{
    /// <summary>
    /// Registers dictionaries that map IncidentDefinition keys to float values.
    /// </summary>
    [GeneratedByIL]
    [Preserve]
    public static class System_Collections_Generic_Dictionary_2_Gameplay_IncidentDefinition_System_Single__Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register()
        {
            PackCollections.RegisterDictionary<Gameplay.IncidentDefinition, System.Single>();
        }
    }

    /// <summary>
    /// Registers List&lt;SessionPlayer&gt;, the last collection registration in this set.
    /// </summary>
    [GeneratedByIL]
    [Preserve]
    public static class System_Collections_Generic_List_1_Session_SessionPlayer__Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register()
        {
            PackCollections.RegisterList<Session.SessionPlayer>();
        }
    }
}
