/*
 * Registers EvidenceSeverity's full and delta write and read functions with PurrNet's three packer
 * registries so values of that type can be packed whole or as deltas.
 */
using System.Runtime.CompilerServices;
using PurrNet.Logging;
using PurrNet.Packing;
using PurrNet.Pooling;

namespace DwarfInn.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL]
    [UnityEngine.Scripting.PreserveAttribute]
    public static partial class DwarfInn_EvidenceSeverity_Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register_Type_Generated_PurrNet()
        {
            {
                WriteFunc<EvidenceSeverity> writer = Write;
                Packer<EvidenceSeverity>.RegisterWriter(writer);
                // The SoundMeaning serializer in this document also calls this class's WriteDelta
                // and ReadDelta directly for its severity field, so their bit layout is shared.
                DeltaWriteFunc<EvidenceSeverity> deltaWriter = WriteDelta;
                DeltaPacker<EvidenceSeverity>.RegisterWriter(deltaWriter);
                NativeDeltaPacker<EvidenceSeverity>.RegisterWriter(deltaWriter);
            }
            {
                ReadFunc<EvidenceSeverity> reader = Read;
                Packer<EvidenceSeverity>.RegisterReader(reader);
                DeltaReadFunc<EvidenceSeverity> deltaReader = ReadDelta;
                DeltaPacker<EvidenceSeverity>.RegisterReader(deltaReader);
                NativeDeltaPacker<EvidenceSeverity>.RegisterReader(deltaReader);
            }
        }
    }
}
