/*
 * Makes Dictionary<PurrNet.Transports.Connection, Session.SessionJoinRequest> packable through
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
public static class System_Collections_Generic_Dictionary_2_PurrNet_Transports_Connection_Session_SessionJoinRequest__Serializer {
/// <summary>
/// Holds no Write or Read methods; the dictionary encoding comes entirely from PackCollections.
/// </summary>
[RegisterPackers(-1)]
internal static void Register()
{
PackCollections.RegisterDictionary<global::PurrNet.Transports.Connection, global::Session.SessionJoinRequest>();
}
}
}
