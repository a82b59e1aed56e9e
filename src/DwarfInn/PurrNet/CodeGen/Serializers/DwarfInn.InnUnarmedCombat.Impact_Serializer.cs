/*
 * Registers InnUnarmedCombat.Impact's whole-value and delta serializers with PurrNet, then adds
 * copy and equality overrides for the type.
 */
using System.Runtime.CompilerServices;
using PurrNet.Logging;
using PurrNet.Packing;
using PurrNet.Pooling;

namespace DwarfInn.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL]
    [UnityEngine.Scripting.PreserveAttribute]
    public static partial class DwarfInn_InnUnarmedCombat_Impact_Serializer
    {
        [RegisterPackers(-1)]
        internal static void Register_Type_Generated_PurrNet()
        {
            {
                // Write packs a full Impact; WriteDelta packs it relative to an older value, and
                // that delta form goes to both delta registries.
                WriteFunc<InnUnarmedCombat.Impact> writer = Write;
                Packer<InnUnarmedCombat.Impact>.RegisterWriter(writer);
                DeltaWriteFunc<InnUnarmedCombat.Impact> deltaWriter = WriteDelta;
                DeltaPacker<InnUnarmedCombat.Impact>.RegisterWriter(deltaWriter);
                NativeDeltaPacker<InnUnarmedCombat.Impact>.RegisterWriter(deltaWriter);
            }
            {
                ReadFunc<InnUnarmedCombat.Impact> reader = Read;
                Packer<InnUnarmedCombat.Impact>.RegisterReader(reader);
                DeltaReadFunc<InnUnarmedCombat.Impact> deltaReader = ReadDelta;
                DeltaPacker<InnUnarmedCombat.Impact>.RegisterReader(deltaReader);
                NativeDeltaPacker<InnUnarmedCombat.Impact>.RegisterReader(deltaReader);
            }
            // The copy override is registered before the equality one, the same order used for
            // PendingSight, PlannedArrival and SoundMeaning.
            PurrCopy.Override<InnUnarmedCombat.Impact>();
            PurrEquality.Override<InnUnarmedCombat.Impact>();
        }
    }
}
