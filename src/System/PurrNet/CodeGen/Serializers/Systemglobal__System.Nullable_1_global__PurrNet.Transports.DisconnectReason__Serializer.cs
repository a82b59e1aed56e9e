/*
 * Makes the nullable DisconnectReason? packable through PackCollections.RegisterNullable.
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

namespace System.PurrNet.CodeGen.Serializers {
[GeneratedByIL]
[global::UnityEngine.Scripting.Preserve]
public static class System_Nullable_1_PurrNet_Transports_DisconnectReason__Serializer {
/// <summary>
/// Holds no read or write code of its own; PackCollections supplies the nullable encoding.
/// </summary>
[RegisterPackers(-1)]
internal static void Register()
{
PackCollections.RegisterNullable<global::PurrNet.Transports.DisconnectReason>();
}
}
}
