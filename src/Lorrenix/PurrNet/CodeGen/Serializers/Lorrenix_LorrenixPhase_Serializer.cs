using System.Runtime.CompilerServices;
using PurrNet.Packing;

namespace Lorrenix.PurrNet.CodeGen.Serializers
{
    using PurrEquality = global::PurrNet.Packing.PurrEquality;
    /// <summary>
    /// Auto-generated serializer for Lorrenix.LorrenixPhase.
    /// </summary>
    [GeneratedByIL, UnityEngine.Scripting.PreserveAttribute]
    public static partial class Lorrenix_LorrenixPhase_Serializer
    {
        /// <summary>
        /// LorrenixPhase is packed by value using the partial Write, WriteDelta, Read and
        /// ReadDelta methods.
        /// </summary>
        [RegisterPackersAttribute(-1)]
        internal static void Register_Type_Generated_PurrNet()
        {
            Packer<LorrenixPhase>.RegisterWriter(Write);
            DeltaWriteFunc<LorrenixPhase> deltaWriter_ = WriteDelta;
            DeltaPacker<LorrenixPhase>.RegisterWriter(deltaWriter_);
            NativeDeltaPacker<LorrenixPhase>.RegisterWriter(deltaWriter_);
            Packer<LorrenixPhase>.RegisterReader(Read);
            DeltaReadFunc<LorrenixPhase> deltaReader_ = ReadDelta;
            DeltaPacker<LorrenixPhase>.RegisterReader(deltaReader_);
            // No PurrEquality override is registered, so LorrenixPhase keeps the default
            // comparison.
            NativeDeltaPacker<LorrenixPhase>.RegisterReader(deltaReader_);
        }
    }
}
