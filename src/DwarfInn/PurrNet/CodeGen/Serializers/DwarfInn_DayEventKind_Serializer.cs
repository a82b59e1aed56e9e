/*
 * Registers PurrNet packing for DwarfInn.DayEventKind. Write and Read go into Packer, and
 * WriteDelta and ReadDelta, held as DeltaWriteFunc and DeltaReadFunc delegates, go into both
 * DeltaPacker and NativeDeltaPacker.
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
public static partial class DwarfInn_DayEventKind_Serializer {
/// <summary>
/// Makes no PurrEquality.Override call for DayEventKind, while the Lease and DayPhaseWindow
/// registrations do.
/// </summary>
[RegisterPackers(-1)]
internal static void Register_Type_Generated_PurrNet()
{
Packer<global::DwarfInn.DayEventKind>.RegisterWriter(Write);
DeltaWriteFunc<global::DwarfInn.DayEventKind> Write_wrapper = WriteDelta;
DeltaPacker<global::DwarfInn.DayEventKind>.RegisterWriter(Write_wrapper);
NativeDeltaPacker<global::DwarfInn.DayEventKind>.RegisterWriter(Write_wrapper);
Packer<global::DwarfInn.DayEventKind>.RegisterReader(Read);
DeltaReadFunc<global::DwarfInn.DayEventKind> Read_wrapper = ReadDelta;
DeltaPacker<global::DwarfInn.DayEventKind>.RegisterReader(Read_wrapper);
NativeDeltaPacker<global::DwarfInn.DayEventKind>.RegisterReader(Read_wrapper);
}
}
}
