/*
 * Registers EvidenceKind with PurrNet: the class's Write and Read handle whole values, WriteDelta
 * and ReadDelta handle changes against a previous value, and each goes to the matching generic
 * packer.
 */
using System.Runtime.CompilerServices;
using PurrNet.Logging;
using PurrNet.Packing;
using PurrNet.Pooling;

namespace DwarfInn.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL]
    [UnityEngine.Scripting.PreserveAttribute]
    public static partial class DwarfInn_EvidenceKind_Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register_Type_Generated_PurrNet()
        {
            {
                WriteFunc<EvidenceKind> writer = Write;
                Packer<EvidenceKind>.RegisterWriter(writer);
                DeltaWriteFunc<EvidenceKind> deltaWriter = WriteDelta;
                DeltaPacker<EvidenceKind>.RegisterWriter(deltaWriter);
                NativeDeltaPacker<EvidenceKind>.RegisterWriter(deltaWriter);
            }
            {
                // Each reader pairs with the writer registered above for the same packer, and both
                // come from this class.
                ReadFunc<EvidenceKind> reader = Read;
                Packer<EvidenceKind>.RegisterReader(reader);
                DeltaReadFunc<EvidenceKind> deltaReader = ReadDelta;
                DeltaPacker<EvidenceKind>.RegisterReader(deltaReader);
                NativeDeltaPacker<EvidenceKind>.RegisterReader(deltaReader);
            }
        }
    }
}
