/*
 * Registers PurrNet list packing for List of Interaction.InteractionController through
 * PackCollections.RegisterList, run as part of the RegisterPackers(-1) setup.
 */
using System.Runtime.CompilerServices;
using PurrNet.Logging;
using PurrNet.Packing;
using PurrNet.Pooling;

namespace System.Collections.Generic.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL]
    [UnityEngine.Scripting.PreserveAttribute]
    public static class System_Collections_Generic_List_1_Interaction_InteractionController__Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register()
        {
            PackCollections.RegisterList<Interaction.InteractionController>();
        }
    }
}
