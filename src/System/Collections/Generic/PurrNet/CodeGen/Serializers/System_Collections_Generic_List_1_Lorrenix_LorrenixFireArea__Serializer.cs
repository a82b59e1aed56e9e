using System.Collections.Generic;
using System.Runtime.CompilerServices;
using PurrNet.Packing;

namespace System.Collections.Generic.PurrNet.CodeGen.Serializers
{
    using PackCollections = global::PurrNet.Packing.PackCollections;
    /// <summary>
    /// Auto-generated serializer for System.Collections.Generic.List`1[Lorrenix.LorrenixFireArea].
    /// </summary>
    [GeneratedByIL, UnityEngine.Scripting.PreserveAttribute]
    public static class System_Collections_Generic_List_1_Lorrenix_LorrenixFireArea__Serializer
    {
        /// <summary>
        /// This packs List&lt;LorrenixFireArea&gt; by reusing the element packer registered for
        /// LorrenixFireArea.
        /// </summary>
        [RegisterPackersAttribute(-1)]
        internal static void Register() => PackCollections.RegisterList<Lorrenix.LorrenixFireArea>();
    }
}
