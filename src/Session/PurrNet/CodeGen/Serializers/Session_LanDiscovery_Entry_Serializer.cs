/*
 * Registers PurrNet packing for Session.LanDiscovery.Entry. The full Write and Read go into
 * Packer, and WriteDelta and ReadDelta go into DeltaPacker and NativeDeltaPacker. The type's
 * equality then goes to PurrEquality.Override.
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
public static partial class Session_LanDiscovery_Entry_Serializer {
/// <summary>
/// Registration covers the entry type itself; the Dictionary&lt;string, LanDiscovery.Entry&gt;
/// registration is made separately through PackCollections.
/// </summary>
[RegisterPackers(-1)]
internal static void Register_Type_Generated_PurrNet()
{
Packer<global::Session.LanDiscovery.Entry>.RegisterWriter(Write);
DeltaWriteFunc<global::Session.LanDiscovery.Entry> Write_wrapper = WriteDelta;
DeltaPacker<global::Session.LanDiscovery.Entry>.RegisterWriter(Write_wrapper);
NativeDeltaPacker<global::Session.LanDiscovery.Entry>.RegisterWriter(Write_wrapper);
Packer<global::Session.LanDiscovery.Entry>.RegisterReader(Read);
DeltaReadFunc<global::Session.LanDiscovery.Entry> Read_wrapper = ReadDelta;
DeltaPacker<global::Session.LanDiscovery.Entry>.RegisterReader(Read_wrapper);
NativeDeltaPacker<global::Session.LanDiscovery.Entry>.RegisterReader(Read_wrapper);
PurrEquality.Override<global::Session.LanDiscovery.Entry>();
}
}
}
