/*
 * Hooks DisposalKind into PurrNet's packing by handing this class's whole-value and delta write
 * and read functions to Packer, DeltaPacker and NativeDeltaPacker, so generic packing of that type
 * resolves to them.
 */
using System.Runtime.CompilerServices;
using PurrNet.Logging;
using PurrNet.Packing;
using PurrNet.Pooling;

namespace DwarfInn.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL]
    [UnityEngine.Scripting.PreserveAttribute]
    public static partial class DwarfInn_DisposalKind_Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register_Type_Generated_PurrNet()
        {
            {
                WriteFunc<DisposalKind> writer = Write;
                Packer<DisposalKind>.RegisterWriter(writer);
                DeltaWriteFunc<DisposalKind> deltaWriter = WriteDelta;
                DeltaPacker<DisposalKind>.RegisterWriter(deltaWriter);
                // The native delta packer gets the same delta writer as DeltaPacker, so both delta
                // paths encode a change the same way.
                NativeDeltaPacker<DisposalKind>.RegisterWriter(deltaWriter);
            }
            {
                ReadFunc<DisposalKind> reader = Read;
                Packer<DisposalKind>.RegisterReader(reader);
                DeltaReadFunc<DisposalKind> deltaReader = ReadDelta;
                DeltaPacker<DisposalKind>.RegisterReader(deltaReader);
                NativeDeltaPacker<DisposalKind>.RegisterReader(deltaReader);
            }
        }
    }
}
