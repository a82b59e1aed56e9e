/*
 * Registers PurrNet packing for Session.SessionState. Packer receives the full writer and reader,
 * and both delta registries receive the shared WriteDelta and ReadDelta delegates.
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
public static partial class Session_SessionState_Serializer {
/// <summary>
/// No PurrEquality.Override call is made for SessionState.
/// </summary>
[RegisterPackers(-1)]
internal static void Register_Type_Generated_PurrNet()
{
Packer<global::Session.SessionState>.RegisterWriter(Write);
DeltaWriteFunc<global::Session.SessionState> Write_wrapper = WriteDelta;
DeltaPacker<global::Session.SessionState>.RegisterWriter(Write_wrapper);
NativeDeltaPacker<global::Session.SessionState>.RegisterWriter(Write_wrapper);
Packer<global::Session.SessionState>.RegisterReader(Read);
DeltaReadFunc<global::Session.SessionState> Read_wrapper = ReadDelta;
DeltaPacker<global::Session.SessionState>.RegisterReader(Read_wrapper);
NativeDeltaPacker<global::Session.SessionState>.RegisterReader(Read_wrapper);
}
}
}
