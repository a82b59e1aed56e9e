/*
 * Registers List of UnityEngine.EntityId with PurrNet's collection packing; EntityId is also the
 * key type of a dictionary registered in this document.
 */
using System.Runtime.CompilerServices;
using PurrNet.Logging;
using PurrNet.Packing;
using PurrNet.Pooling;

namespace System.Collections.Generic.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL]
    [UnityEngine.Scripting.PreserveAttribute]
    public static class System_Collections_Generic_List_1_UnityEngine_EntityId__Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register()
        {
            PackCollections.RegisterList<UnityEngine.EntityId>();
        }
    }
}
