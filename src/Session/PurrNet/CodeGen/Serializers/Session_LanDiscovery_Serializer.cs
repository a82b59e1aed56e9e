/*
 * Registers PurrNet packing for Session.LanDiscovery. Write and Read are placed in Packer, and the
 * delta pair is placed in DeltaPacker and NativeDeltaPacker as shared delegates.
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
public static partial class Session_LanDiscovery_Serializer {
/// <summary>
/// After the six packer registrations, the method passes LanDiscovery to PurrEquality.Override.
/// </summary>
[RegisterPackers(-1)]
internal static void Register_Type_Generated_PurrNet()
{
Packer<global::Session.LanDiscovery>.RegisterWriter(Write);
DeltaWriteFunc<global::Session.LanDiscovery> Write_wrapper = WriteDelta;
DeltaPacker<global::Session.LanDiscovery>.RegisterWriter(Write_wrapper);
NativeDeltaPacker<global::Session.LanDiscovery>.RegisterWriter(Write_wrapper);
Packer<global::Session.LanDiscovery>.RegisterReader(Read);
DeltaReadFunc<global::Session.LanDiscovery> Read_wrapper = ReadDelta;
DeltaPacker<global::Session.LanDiscovery>.RegisterReader(Read_wrapper);
NativeDeltaPacker<global::Session.LanDiscovery>.RegisterReader(Read_wrapper);
PurrEquality.Override<global::Session.LanDiscovery>();
}
}
}
