/*
 * Registers value packers for SessionJoinRequest: full and delta writers and readers from this
 * partial class, plus an equality override.
 */
using System.Runtime.CompilerServices;
using PurrNet.Packing;

namespace Session.PurrNet.CodeGen.Serializers
{
    using PurrEquality = global::PurrNet.Packing.PurrEquality;
    /// <summary>
    /// Auto-generated serializer for Session.SessionJoinRequest.
    /// </summary>
    [GeneratedByIL, UnityEngine.Scripting.PreserveAttribute]
    public static partial class Session_SessionJoinRequest_Serializer
    {
        [RegisterPackersAttribute(-1)]
        internal static void Register_Type_Generated_PurrNet()
        {
            Packer<SessionJoinRequest>.RegisterWriter(Write);
            // The delta writer is stored once so that DeltaPacker and NativeDeltaPacker both
            // receive the same delegate instance. The delta reader below is handled the same way.
            DeltaWriteFunc<SessionJoinRequest> deltaWriter_ = WriteDelta;
            DeltaPacker<SessionJoinRequest>.RegisterWriter(deltaWriter_);
            NativeDeltaPacker<SessionJoinRequest>.RegisterWriter(deltaWriter_);
            Packer<SessionJoinRequest>.RegisterReader(Read);
            DeltaReadFunc<SessionJoinRequest> deltaReader_ = ReadDelta;
            DeltaPacker<SessionJoinRequest>.RegisterReader(deltaReader_);
            NativeDeltaPacker<SessionJoinRequest>.RegisterReader(deltaReader_);
            // Runs after the packers are registered, replacing PurrNet's default comparison of
            // SessionJoinRequest values.
            PurrEquality.Override<SessionJoinRequest>();
        }
    }
}
