/*
 * Registers PurrNet packing for Player.SpectatorVoiceMode. Write and Read go into Packer, and the
 * delta pair, wrapped once as delegates, goes into both DeltaPacker and NativeDeltaPacker.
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

namespace Player.PurrNet.CodeGen.Serializers {
[GeneratedByIL]
[global::UnityEngine.Scripting.Preserve]
public static partial class Player_SpectatorVoiceMode_Serializer {
/// <summary>
/// No PurrEquality.Override call is made here, so SpectatorVoiceMode only gains the writer and
/// reader registrations.
/// </summary>
[RegisterPackers(-1)]
internal static void Register_Type_Generated_PurrNet()
{
Packer<global::Player.SpectatorVoiceMode>.RegisterWriter(Write);
DeltaWriteFunc<global::Player.SpectatorVoiceMode> Write_wrapper = WriteDelta;
DeltaPacker<global::Player.SpectatorVoiceMode>.RegisterWriter(Write_wrapper);
NativeDeltaPacker<global::Player.SpectatorVoiceMode>.RegisterWriter(Write_wrapper);
Packer<global::Player.SpectatorVoiceMode>.RegisterReader(Read);
DeltaReadFunc<global::Player.SpectatorVoiceMode> Read_wrapper = ReadDelta;
DeltaPacker<global::Player.SpectatorVoiceMode>.RegisterReader(Read_wrapper);
NativeDeltaPacker<global::Player.SpectatorVoiceMode>.RegisterReader(Read_wrapper);
}
}
}
