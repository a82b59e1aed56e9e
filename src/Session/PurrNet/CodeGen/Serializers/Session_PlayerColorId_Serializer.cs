/*
 * Registers PurrNet packing for Session.PlayerColorId. Packer receives Write and Read, and
 * DeltaPacker and NativeDeltaPacker share the WriteDelta and ReadDelta delegates.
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
public static partial class Session_PlayerColorId_Serializer {
/// <summary>
/// Registers delegates only; no PurrEquality.Override call is made for PlayerColorId.
/// </summary>
[RegisterPackers(-1)]
internal static void Register_Type_Generated_PurrNet()
{
Packer<global::Session.PlayerColorId>.RegisterWriter(Write);
DeltaWriteFunc<global::Session.PlayerColorId> Write_wrapper = WriteDelta;
DeltaPacker<global::Session.PlayerColorId>.RegisterWriter(Write_wrapper);
NativeDeltaPacker<global::Session.PlayerColorId>.RegisterWriter(Write_wrapper);
Packer<global::Session.PlayerColorId>.RegisterReader(Read);
DeltaReadFunc<global::Session.PlayerColorId> Read_wrapper = ReadDelta;
DeltaPacker<global::Session.PlayerColorId>.RegisterReader(Read_wrapper);
NativeDeltaPacker<global::Session.PlayerColorId>.RegisterReader(Read_wrapper);
}
}
}
