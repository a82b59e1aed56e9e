/*
 * Registers EvidenceMemory's whole-value and delta serializers with PurrNet's Packer, DeltaPacker
 * and NativeDeltaPacker, then overrides its equality handling.
 */
using System.Runtime.CompilerServices;
using PurrNet.Logging;
using PurrNet.Packing;
using PurrNet.Pooling;

namespace DwarfInn.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL]
    [UnityEngine.Scripting.PreserveAttribute]
    public static partial class DwarfInn_EvidenceMemory_Serializer
    {
        /// <summary>
        /// The attribute marks this method for PurrNet's packer registration.
        /// </summary>
        [RegisterPackers(-1)]
        internal static void Register_Type_Generated_PurrNet()
        {
            {
                WriteFunc<EvidenceMemory> writer = Write;
                Packer<EvidenceMemory>.RegisterWriter(writer);
                DeltaWriteFunc<EvidenceMemory> deltaWriter = WriteDelta;
                DeltaPacker<EvidenceMemory>.RegisterWriter(deltaWriter);
                NativeDeltaPacker<EvidenceMemory>.RegisterWriter(deltaWriter);
            }
            {
                ReadFunc<EvidenceMemory> reader = Read;
                Packer<EvidenceMemory>.RegisterReader(reader);
                DeltaReadFunc<EvidenceMemory> deltaReader = ReadDelta;
                DeltaPacker<EvidenceMemory>.RegisterReader(deltaReader);
                NativeDeltaPacker<EvidenceMemory>.RegisterReader(deltaReader);
            }
            // Runs after the packers are registered; EvidenceMemory gets an equality override but,
            // unlike some types in this document, no PurrCopy override.
            PurrEquality.Override<EvidenceMemory>();
        }
    }
}
