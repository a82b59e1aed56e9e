/*
 * Registers the nested InnCombatPose.Arm type with PurrNet's packers, giving Packer, DeltaPacker
 * and NativeDeltaPacker this class's matching write or read function, then overrides equality for
 * Arm.
 */
using System.Runtime.CompilerServices;
using PurrNet.Logging;
using PurrNet.Packing;
using PurrNet.Pooling;

namespace DwarfInn.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL]
    [UnityEngine.Scripting.PreserveAttribute]
    public static partial class DwarfInn_InnCombatPose_Arm_Serializer
    {
        /// <summary>
        /// The RegisterPackers attribute lets PurrNet find and run this method during its packer
        /// setup.
        /// </summary>
        [RegisterPackers(-1)]
        internal static void Register_Type_Generated_PurrNet()
        {
            {
                WriteFunc<InnCombatPose.Arm> writer = Write;
                Packer<InnCombatPose.Arm>.RegisterWriter(writer);
                DeltaWriteFunc<InnCombatPose.Arm> deltaWriter = WriteDelta;
                DeltaPacker<InnCombatPose.Arm>.RegisterWriter(deltaWriter);
                NativeDeltaPacker<InnCombatPose.Arm>.RegisterWriter(deltaWriter);
            }
            {
                ReadFunc<InnCombatPose.Arm> reader = Read;
                Packer<InnCombatPose.Arm>.RegisterReader(reader);
                DeltaReadFunc<InnCombatPose.Arm> deltaReader = ReadDelta;
                DeltaPacker<InnCombatPose.Arm>.RegisterReader(deltaReader);
                NativeDeltaPacker<InnCombatPose.Arm>.RegisterReader(deltaReader);
            }
            // Only equality is overridden here; Arm gets no PurrCopy override, unlike Impact and
            // PlannedArrival in this document.
            PurrEquality.Override<InnCombatPose.Arm>();
        }
    }
}
