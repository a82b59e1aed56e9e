/*
 * Registers PlannedArrival with PurrNet: its full and delta writers and readers go to Packer,
 * DeltaPacker and NativeDeltaPacker, followed by copy and equality overrides.
 */
using System.Runtime.CompilerServices;
using PurrNet.Logging;
using PurrNet.Packing;
using PurrNet.Pooling;

namespace DwarfInn.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL]
    [UnityEngine.Scripting.PreserveAttribute]
    public static partial class DwarfInn_PlannedArrival_Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register_Type_Generated_PurrNet()
        {
            {
                WriteFunc<PlannedArrival> writer = Write;
                Packer<PlannedArrival>.RegisterWriter(writer);
                DeltaWriteFunc<PlannedArrival> deltaWriter = WriteDelta;
                DeltaPacker<PlannedArrival>.RegisterWriter(deltaWriter);
                NativeDeltaPacker<PlannedArrival>.RegisterWriter(deltaWriter);
            }
            {
                // The read side repeats the write side's pattern with ReadFunc and DeltaReadFunc
                // delegates over this class's Read and ReadDelta.
                ReadFunc<PlannedArrival> reader = Read;
                Packer<PlannedArrival>.RegisterReader(reader);
                DeltaReadFunc<PlannedArrival> deltaReader = ReadDelta;
                DeltaPacker<PlannedArrival>.RegisterReader(deltaReader);
                NativeDeltaPacker<PlannedArrival>.RegisterReader(deltaReader);
            }
            // Both overrides run only after the packers above are in place.
            PurrCopy.Override<PlannedArrival>();
            PurrEquality.Override<PlannedArrival>();
        }
    }
}
