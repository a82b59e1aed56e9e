/*
 * Wires the nested GuestKnowledge.PendingSight type into PurrNet: full-value and delta serializers
 * go to Packer, DeltaPacker and NativeDeltaPacker, and the type then gets copy and equality
 * overrides.
 */
using System.Runtime.CompilerServices;
using PurrNet.Logging;
using PurrNet.Packing;
using PurrNet.Pooling;

namespace DwarfInn.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL]
    [UnityEngine.Scripting.PreserveAttribute]
    public static partial class DwarfInn_GuestKnowledge_PendingSight_Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register_Type_Generated_PurrNet()
        {
            {
                WriteFunc<GuestKnowledge.PendingSight> writer = Write;
                Packer<GuestKnowledge.PendingSight>.RegisterWriter(writer);
                // The delta writer delegate is created once and handed to both DeltaPacker and
                // NativeDeltaPacker.
                DeltaWriteFunc<GuestKnowledge.PendingSight> deltaWriter = WriteDelta;
                DeltaPacker<GuestKnowledge.PendingSight>.RegisterWriter(deltaWriter);
                NativeDeltaPacker<GuestKnowledge.PendingSight>.RegisterWriter(deltaWriter);
            }
            {
                ReadFunc<GuestKnowledge.PendingSight> reader = Read;
                Packer<GuestKnowledge.PendingSight>.RegisterReader(reader);
                DeltaReadFunc<GuestKnowledge.PendingSight> deltaReader = ReadDelta;
                DeltaPacker<GuestKnowledge.PendingSight>.RegisterReader(deltaReader);
                NativeDeltaPacker<GuestKnowledge.PendingSight>.RegisterReader(deltaReader);
            }
            // Adds a PurrCopy override for PendingSight, with the equality override on the next
            // line; EvidenceMemory gets only the equality one.
            PurrCopy.Override<GuestKnowledge.PendingSight>();
            PurrEquality.Override<GuestKnowledge.PendingSight>();
        }
    }
}
