/*
 * Registers PurrNet packing for Session.LanSessionInfo. The full writer and reader go into Packer,
 * and the delta writer and reader go into both delta registries through one delegate each.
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

namespace Session.PurrNet.CodeGen.Serializers {
[GeneratedByIL]
[global::UnityEngine.Scripting.Preserve]
public static partial class Session_LanSessionInfo_Serializer {
/// <summary>
/// Ends with a PurrEquality.Override call for LanSessionInfo, following the six packer
/// registrations.
/// </summary>
[RegisterPackers(-1)]
internal static void Register_Type_Generated_PurrNet()
{
Packer<global::Session.LanSessionInfo>.RegisterWriter(Write);
DeltaWriteFunc<global::Session.LanSessionInfo> Write_wrapper = WriteDelta;
DeltaPacker<global::Session.LanSessionInfo>.RegisterWriter(Write_wrapper);
NativeDeltaPacker<global::Session.LanSessionInfo>.RegisterWriter(Write_wrapper);
Packer<global::Session.LanSessionInfo>.RegisterReader(Read);
DeltaReadFunc<global::Session.LanSessionInfo> Read_wrapper = ReadDelta;
DeltaPacker<global::Session.LanSessionInfo>.RegisterReader(Read_wrapper);
NativeDeltaPacker<global::Session.LanSessionInfo>.RegisterReader(Read_wrapper);
PurrEquality.Override<global::Session.LanSessionInfo>();
}
}
}
