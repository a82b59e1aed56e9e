/*
 * Registers PurrNet list packing for List of the IAudioHandle interface type from Mosaic.Audios;
 * the registration is made against the interface, not a concrete handle class.
 */
using System.Runtime.CompilerServices;
using PurrNet.Logging;
using PurrNet.Packing;
using PurrNet.Pooling;

namespace System.Collections.Generic.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL]
    [UnityEngine.Scripting.PreserveAttribute]
    public static class System_Collections_Generic_List_1_Mosaic_Audios_Runtime_Core_Handles_Abstractions_IAudioHandle__Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register()
        {
            PackCollections.RegisterList<Mosaic.Audios.Runtime.Core.Handles.Abstractions.IAudioHandle>();
        }
    }
}
