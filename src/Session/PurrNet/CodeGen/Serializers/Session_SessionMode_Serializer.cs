/*
 * Registers PurrNet packing for Session.SessionMode. Write and Read go into Packer, and WriteDelta
 * and ReadDelta, each wrapped once, go into DeltaPacker and NativeDeltaPacker.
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
public static partial class Session_SessionMode_Serializer {
/// <summary>
/// Makes no PurrEquality.Override call, so SessionMode only gains the writer and reader
/// registrations.
/// </summary>
[RegisterPackers(-1)]
internal static void Register_Type_Generated_PurrNet()
{
Packer<global::Session.SessionMode>.RegisterWriter(Write);
DeltaWriteFunc<global::Session.SessionMode> Write_wrapper = WriteDelta;
DeltaPacker<global::Session.SessionMode>.RegisterWriter(Write_wrapper);
NativeDeltaPacker<global::Session.SessionMode>.RegisterWriter(Write_wrapper);
Packer<global::Session.SessionMode>.RegisterReader(Read);
DeltaReadFunc<global::Session.SessionMode> Read_wrapper = ReadDelta;
DeltaPacker<global::Session.SessionMode>.RegisterReader(Read_wrapper);
NativeDeltaPacker<global::Session.SessionMode>.RegisterReader(Read_wrapper);
}
}
}
