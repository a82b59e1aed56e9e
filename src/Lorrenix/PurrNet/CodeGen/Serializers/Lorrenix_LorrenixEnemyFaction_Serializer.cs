using System.Runtime.CompilerServices;
using PurrNet.Packing;

namespace Lorrenix.PurrNet.CodeGen.Serializers
{
    using PurrEquality = global::PurrNet.Packing.PurrEquality;
    /// <summary>
    /// Auto-generated serializer for Lorrenix.LorrenixEnemyFaction.
    /// </summary>
    [GeneratedByIL, UnityEngine.Scripting.PreserveAttribute]
    public static partial class Lorrenix_LorrenixEnemyFaction_Serializer
    {
        /// <summary>
        /// Unlike the types registered by identity, LorrenixEnemyFaction is packed by value.
        /// Write, WriteDelta, Read and ReadDelta are defined in another part of this partial class.
        /// </summary>
        [RegisterPackersAttribute(-1)]
        internal static void Register_Type_Generated_PurrNet()
        {
            Packer<LorrenixEnemyFaction>.RegisterWriter(Write);
            DeltaWriteFunc<LorrenixEnemyFaction> deltaWriter_ = WriteDelta;
            DeltaPacker<LorrenixEnemyFaction>.RegisterWriter(deltaWriter_);
            NativeDeltaPacker<LorrenixEnemyFaction>.RegisterWriter(deltaWriter_);
            Packer<LorrenixEnemyFaction>.RegisterReader(Read);
            DeltaReadFunc<LorrenixEnemyFaction> deltaReader_ = ReadDelta;
            DeltaPacker<LorrenixEnemyFaction>.RegisterReader(deltaReader_);
            // No PurrEquality override is registered for this type, unlike for LorrenixFireArea.
            NativeDeltaPacker<LorrenixEnemyFaction>.RegisterReader(deltaReader_);
        }
    }
}
