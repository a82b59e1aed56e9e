using System.Runtime.CompilerServices;
using PurrNet.Packing;

namespace Lorrenix.PurrNet.CodeGen.Serializers
{
    using PurrEquality = global::PurrNet.Packing.PurrEquality;
    /// <summary>
    /// Auto-generated serializer for Lorrenix.LorrenixFireArea.
    /// </summary>
    [GeneratedByIL, UnityEngine.Scripting.PreserveAttribute]
    public static partial class Lorrenix_LorrenixFireArea_Serializer
    {
        /// <summary>
        /// LorrenixFireArea is packed by value using partial methods, and it also gets an equality
        /// override.
        /// </summary>
        [RegisterPackersAttribute(-1)]
        internal static void Register_Type_Generated_PurrNet()
        {
            Packer<LorrenixFireArea>.RegisterWriter(Write);
            DeltaWriteFunc<LorrenixFireArea> deltaWriter_ = WriteDelta;
            DeltaPacker<LorrenixFireArea>.RegisterWriter(deltaWriter_);
            NativeDeltaPacker<LorrenixFireArea>.RegisterWriter(deltaWriter_);
            Packer<LorrenixFireArea>.RegisterReader(Read);
            DeltaReadFunc<LorrenixFireArea> deltaReader_ = ReadDelta;
            DeltaPacker<LorrenixFireArea>.RegisterReader(deltaReader_);
            NativeDeltaPacker<LorrenixFireArea>.RegisterReader(deltaReader_);
            // This overrides how PurrNet compares LorrenixFireArea values, for example when it
            // checks for changes.
            PurrEquality.Override<LorrenixFireArea>();
        }
    }
}
