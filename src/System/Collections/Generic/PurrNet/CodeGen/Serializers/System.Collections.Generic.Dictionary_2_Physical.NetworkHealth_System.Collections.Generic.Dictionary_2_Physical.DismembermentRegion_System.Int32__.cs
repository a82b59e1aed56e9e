/*
 * Registers PurrNet dictionary packing from Physical.NetworkHealth to an inner Dictionary of
 * DismembermentRegion to int, whose own registration is in this document; the extra
 * System.Collections.Generic import names the inner type.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using PurrNet.Logging;
using PurrNet.Packing;
using PurrNet.Pooling;

namespace System.Collections.Generic.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL]
    [UnityEngine.Scripting.PreserveAttribute]
    public static class System_Collections_Generic_Dictionary_2_Physical_NetworkHealth_System_Collections_Generic_Dictionary_2_Physical_DismembermentRegion_System_Int32___Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register()
        {
            PackCollections.RegisterDictionary<Physical.NetworkHealth, Dictionary<Physical.DismembermentRegion, int>>();
        }
    }
}
