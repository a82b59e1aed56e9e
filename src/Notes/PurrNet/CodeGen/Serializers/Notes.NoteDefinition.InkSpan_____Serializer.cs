/*
 * Registers PurrNet array packing for NoteDefinition.InkSpan through
 * PackCollections.RegisterArray, so InkSpan arrays can be written and read as one value.
 */
using System.Runtime.CompilerServices;
using PurrNet.Logging;
using PurrNet.Packing;
using PurrNet.Pooling;

namespace Notes.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL]
    [UnityEngine.Scripting.PreserveAttribute]
    public static class Notes_NoteDefinition_InkSpan_I__I__Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register()
        {
            PackCollections.RegisterArray<NoteDefinition.InkSpan>();
        }
    }
}
