/*
 * Registers DwarfInn.DayTimelineEvent with PurrNet. The full Write and Read go into Packer, and
 * WriteDelta and ReadDelta go into DeltaPacker and NativeDeltaPacker through one shared delegate
 * each.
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
public static partial class DwarfInn_DayTimelineEvent_Serializer {
/// <summary>
/// Each delta delegate is built once and reused for both delta registries, and the method ends by
/// passing the type to PurrEquality.Override.
/// </summary>
[RegisterPackers(-1)]
internal static void Register_Type_Generated_PurrNet()
{
Packer<global::DwarfInn.DayTimelineEvent>.RegisterWriter(Write);
DeltaWriteFunc<global::DwarfInn.DayTimelineEvent> Write_wrapper = WriteDelta;
DeltaPacker<global::DwarfInn.DayTimelineEvent>.RegisterWriter(Write_wrapper);
NativeDeltaPacker<global::DwarfInn.DayTimelineEvent>.RegisterWriter(Write_wrapper);
Packer<global::DwarfInn.DayTimelineEvent>.RegisterReader(Read);
DeltaReadFunc<global::DwarfInn.DayTimelineEvent> Read_wrapper = ReadDelta;
DeltaPacker<global::DwarfInn.DayTimelineEvent>.RegisterReader(Read_wrapper);
NativeDeltaPacker<global::DwarfInn.DayTimelineEvent>.RegisterReader(Read_wrapper);
PurrEquality.Override<global::DwarfInn.DayTimelineEvent>();
}
}
}
