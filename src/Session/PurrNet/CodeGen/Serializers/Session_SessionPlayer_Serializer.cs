/*
 * Registers PurrNet packing for Session.SessionPlayer. The full pair goes into Packer and the
 * delta pair into both delta registries. The type is then passed to PurrEquality.Override.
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
public static partial class Session_SessionPlayer_Serializer {
/// <summary>
/// Each delta method is converted to a delegate once, so both delta registries hold the same
/// instance.
/// </summary>
[RegisterPackers(-1)]
internal static void Register_Type_Generated_PurrNet()
{
Packer<global::Session.SessionPlayer>.RegisterWriter(Write);
DeltaWriteFunc<global::Session.SessionPlayer> Write_wrapper = WriteDelta;
DeltaPacker<global::Session.SessionPlayer>.RegisterWriter(Write_wrapper);
NativeDeltaPacker<global::Session.SessionPlayer>.RegisterWriter(Write_wrapper);
Packer<global::Session.SessionPlayer>.RegisterReader(Read);
DeltaReadFunc<global::Session.SessionPlayer> Read_wrapper = ReadDelta;
DeltaPacker<global::Session.SessionPlayer>.RegisterReader(Read_wrapper);
NativeDeltaPacker<global::Session.SessionPlayer>.RegisterReader(Read_wrapper);
PurrEquality.Override<global::Session.SessionPlayer>();
}
}
}
