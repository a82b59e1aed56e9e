/*
 * Makes List<DwarfInn.DayTimelineEvent> packable through PackCollections.RegisterList.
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

namespace System.Collections.Generic.PurrNet.CodeGen.Serializers {
[GeneratedByIL]
[global::UnityEngine.Scripting.Preserve]
public static class System_Collections_Generic_List_1_DwarfInn_DayTimelineEvent__Serializer {
/// <summary>
/// Holds no element code of its own; PackCollections supplies the list's reading and writing.
/// </summary>
[RegisterPackers(-1)]
internal static void Register()
{
PackCollections.RegisterList<global::DwarfInn.DayTimelineEvent>();
}
}
}
