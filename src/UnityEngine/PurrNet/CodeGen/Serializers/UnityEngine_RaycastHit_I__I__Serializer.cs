/*
 * Makes RaycastHit[] packable through PackCollections.RegisterArray.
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

namespace UnityEngine.PurrNet.CodeGen.Serializers {
[GeneratedByIL]
[global::UnityEngine.Scripting.Preserve]
public static class UnityEngine_RaycastHit_I__I__Serializer {
/// <summary>
/// Holds no element code of its own; the array encoding comes from what RegisterArray sets up.
/// </summary>
[RegisterPackers(-1)]
internal static void Register()
{
PackCollections.RegisterArray<RaycastHit>();
}
}
}
