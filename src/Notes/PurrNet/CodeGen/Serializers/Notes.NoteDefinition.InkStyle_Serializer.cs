/*
 * Registers the nested NoteDefinition.InkStyle type with PurrNet by passing this class's
 * full-value and delta write and read functions to Packer, DeltaPacker and NativeDeltaPacker; it
 * gets no copy or equality override.
 */
using System.Runtime.CompilerServices;
using PurrNet.Logging;
using PurrNet.Packing;
using PurrNet.Pooling;

namespace Notes.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL]
    [UnityEngine.Scripting.PreserveAttribute]
    public static partial class Notes_NoteDefinition_InkStyle_Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register_Type_Generated_PurrNet()
        {
            {
                // Full-value writer, used when a complete InkStyle is packed.
                WriteFunc<NoteDefinition.InkStyle> writer = Write;
                Packer<NoteDefinition.InkStyle>.RegisterWriter(writer);
                // Delta writer shared by both delta packers, encoding an InkStyle against a
                // previous one.
                DeltaWriteFunc<NoteDefinition.InkStyle> deltaWriter = WriteDelta;
                DeltaPacker<NoteDefinition.InkStyle>.RegisterWriter(deltaWriter);
                NativeDeltaPacker<NoteDefinition.InkStyle>.RegisterWriter(deltaWriter);
            }
            {
                ReadFunc<NoteDefinition.InkStyle> reader = Read;
                Packer<NoteDefinition.InkStyle>.RegisterReader(reader);
                DeltaReadFunc<NoteDefinition.InkStyle> deltaReader = ReadDelta;
                DeltaPacker<NoteDefinition.InkStyle>.RegisterReader(deltaReader);
                NativeDeltaPacker<NoteDefinition.InkStyle>.RegisterReader(deltaReader);
            }
        }
    }
}
