/*
 * Makes Dictionary<Player.NetworkPlayer, float> packable by registering it with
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
public static class System_Collections_Generic_Dictionary_2_Player_NetworkPlayer_System_Single__Serializer {
/// <summary>
/// Holds no Write or Read methods; all encoding for this dictionary type comes from what
/// RegisterDictionary sets up.
/// </summary>
[RegisterPackers(-1)]
internal static void Register()
{
PackCollections.RegisterDictionary<global::Player.NetworkPlayer, global::System.Single>();
}
}
}
