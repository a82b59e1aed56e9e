/*
 * Delta-encodes DwarfInn.DayPhaseWindow field by field: phaseId as a string delta, then startTime
 * and endTime through DwarfInn_GameClockTime_Serializer. WriteDelta reserves a flag bit, writes
 * the three deltas, and resets the flag when none changed. ReadDelta reads that bit and either
 * takes oldValue whole or decodes the three fields in the same order. Registration places both
 * methods beside Write and Read in the packer registries.
 */
using System;
using System.Runtime.CompilerServices;
using PurrNet.Modules;
using PurrNet.Categories;
using PurrNet.Packing;
using PurrNet;
using PurrNet.Logging;
using PurrNet.Pooling;
using PurrNet.Transports;
using UnityEngine;
using UnityEngine.Scripting;
using UnityEngine.Playables;
using Session;
using Object = UnityEngine.Object;

namespace DwarfInn.PurrNet.CodeGen.Serializers {
[GeneratedByIL]
[global::UnityEngine.Scripting.Preserve]
public static partial class DwarfInn_DayPhaseWindow_Serializer {
[MethodImpl(MethodImplOptions.AggressiveInlining)]
public static bool WriteDelta(global::PurrNet.Packing.BitPacker stream, global::DwarfInn.DayPhaseWindow oldValue, global::DwarfInn.DayPhaseWindow value) {
// handleIndex marks the reserved bit, so it can be reset once all three fields compare equal.
int handleIndex = stream.AdvanceOneBitAndSet();
bool hasChanges = false;
// Because |= does not short-circuit, every field's delta is always written; with || a later write
// would be skipped and ReadDelta would read fields that are not on the stream.
hasChanges |= global::PurrNet.Packing.DeltaPacker<string>.WriteFunc(stream, oldValue.phaseId, value.phaseId);
hasChanges |= global::DwarfInn.PurrNet.CodeGen.Serializers.DwarfInn_GameClockTime_Serializer.WriteDelta(stream, oldValue.startTime, value.startTime);
hasChanges |= global::DwarfInn.PurrNet.CodeGen.Serializers.DwarfInn_GameClockTime_Serializer.WriteDelta(stream, oldValue.endTime, value.endTime);
if (!hasChanges)
{
stream.ResetFlagAtAndMovePosition(handleIndex);
return false;
}
return true;
}
[MethodImpl(MethodImplOptions.AggressiveInlining)]
public static void ReadDelta(global::PurrNet.Packing.BitPacker stream, global::DwarfInn.DayPhaseWindow oldValue, ref global::DwarfInn.DayPhaseWindow value)
{
// A clear bit means WriteDelta found no change, so oldValue is returned as is and nothing more is
// read.
if (!stream.ReadBit())
{
value = oldValue;
return;
}
// Fields are decoded straight into value by ref, in the order phaseId, startTime, endTime, to
// match WriteDelta.
global::PurrNet.Packing.DeltaPacker<string>.ReadFunc(stream, oldValue.phaseId, ref value.phaseId);
global::DwarfInn.PurrNet.CodeGen.Serializers.DwarfInn_GameClockTime_Serializer.ReadDelta(stream, oldValue.startTime, ref value.startTime);
global::DwarfInn.PurrNet.CodeGen.Serializers.DwarfInn_GameClockTime_Serializer.ReadDelta(stream, oldValue.endTime, ref value.endTime);
}
[RegisterPackers(-1)]
internal static void Register_Type_Generated_PurrNet()
{
Packer<global::DwarfInn.DayPhaseWindow>.RegisterWriter(Write);
DeltaWriteFunc<global::DwarfInn.DayPhaseWindow> Write_wrapper = WriteDelta;
DeltaPacker<global::DwarfInn.DayPhaseWindow>.RegisterWriter(Write_wrapper);
NativeDeltaPacker<global::DwarfInn.DayPhaseWindow>.RegisterWriter(Write_wrapper);
Packer<global::DwarfInn.DayPhaseWindow>.RegisterReader(Read);
DeltaReadFunc<global::DwarfInn.DayPhaseWindow> Read_wrapper = ReadDelta;
DeltaPacker<global::DwarfInn.DayPhaseWindow>.RegisterReader(Read_wrapper);
NativeDeltaPacker<global::DwarfInn.DayPhaseWindow>.RegisterReader(Read_wrapper);
// DayPhaseWindow equality is also handed to PurrEquality.Override after the packers are
// registered.
PurrEquality.Override<global::DwarfInn.DayPhaseWindow>();
}
}
}
