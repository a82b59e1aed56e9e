/*
 * Registers List of Perception.PerceptionEventType for PurrNet packing; single values of that type
 * are delta-written by the SoundMeaning serializer in this document.
 */
using System.Runtime.CompilerServices;
using PurrNet.Logging;
using PurrNet.Packing;
using PurrNet.Pooling;

namespace System.Collections.Generic.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL]
    [UnityEngine.Scripting.PreserveAttribute]
    public static class System_Collections_Generic_List_1_Perception_PerceptionEventType__Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register()
        {
            PackCollections.RegisterList<Perception.PerceptionEventType>();
        }
    }
}
