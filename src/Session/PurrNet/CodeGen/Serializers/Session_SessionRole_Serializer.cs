/*
 * Registers PurrNet packing for Session.SessionRole. Write and Read go into Packer, and the
 * WriteDelta and ReadDelta delegates go into DeltaPacker and NativeDeltaPacker.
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
public static partial class Session_SessionRole_Serializer {
/// <summary>
/// Registers delegates only, with no PurrEquality.Override call for SessionRole.
/// </summary>
[RegisterPackers(-1)]
internal static void Register_Type_Generated_PurrNet()
{
Packer<global::Session.SessionRole>.RegisterWriter(Write);
DeltaWriteFunc<global::Session.SessionRole> Write_wrapper = WriteDelta;
DeltaPacker<global::Session.SessionRole>.RegisterWriter(Write_wrapper);
NativeDeltaPacker<global::Session.SessionRole>.RegisterWriter(Write_wrapper);
Packer<global::Session.SessionRole>.RegisterReader(Read);
DeltaReadFunc<global::Session.SessionRole> Read_wrapper = ReadDelta;
DeltaPacker<global::Session.SessionRole>.RegisterReader(Read_wrapper);
NativeDeltaPacker<global::Session.SessionRole>.RegisterReader(Read_wrapper);
}
}
}
