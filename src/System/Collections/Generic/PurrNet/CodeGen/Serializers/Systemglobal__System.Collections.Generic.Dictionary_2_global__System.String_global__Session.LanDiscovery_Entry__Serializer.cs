/*
 * Makes Dictionary<string, Session.LanDiscovery.Entry> packable through
 * PackCollections.RegisterDictionary.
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
public static class System_Collections_Generic_Dictionary_2_System_String_Session_LanDiscovery_Entry__Serializer {
/// <summary>
/// Holds no per-entry code of its own; PackCollections supplies the dictionary's reading and
/// writing.
/// </summary>
[RegisterPackers(-1)]
internal static void Register()
{
PackCollections.RegisterDictionary<string, global::Session.LanDiscovery.Entry>();
}
}
}
