/*
 * Registers PurrNet packing for Player.SpectatorView. Packer receives the full Write and Read
 * pair, and both DeltaPacker and NativeDeltaPacker receive the WriteDelta and ReadDelta delegates.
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
public static partial class Player_SpectatorView_Serializer {
/// <summary>
/// Registers delegates only and makes no PurrEquality.Override call for SpectatorView.
/// </summary>
[RegisterPackers(-1)]
internal static void Register_Type_Generated_PurrNet()
{
Packer<global::Player.SpectatorView>.RegisterWriter(Write);
DeltaWriteFunc<global::Player.SpectatorView> Write_wrapper = WriteDelta;
DeltaPacker<global::Player.SpectatorView>.RegisterWriter(Write_wrapper);
NativeDeltaPacker<global::Player.SpectatorView>.RegisterWriter(Write_wrapper);
Packer<global::Player.SpectatorView>.RegisterReader(Read);
DeltaReadFunc<global::Player.SpectatorView> Read_wrapper = ReadDelta;
DeltaPacker<global::Player.SpectatorView>.RegisterReader(Read_wrapper);
NativeDeltaPacker<global::Player.SpectatorView>.RegisterReader(Read_wrapper);
}
}
}
