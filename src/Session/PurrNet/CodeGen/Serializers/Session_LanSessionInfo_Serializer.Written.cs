// Written half of the generator's serializer: Write, Read, WriteDelta and ReadDelta for Session.LanSessionInfo, field by field as in DwarfInn_DayArrivals_Serializer.
using System.Runtime.CompilerServices;
using PurrNet.Packing;

namespace Session.PurrNet.CodeGen.Serializers
{
    public static partial class Session_LanSessionInfo_Serializer
    {
        /// <summary>
        /// Nine members are always written, with no null flag: Address, Port, HostUsername,
        /// PlayerCount, MaxPlayers, SpectatorCount, MaxSpectators, IsJoinable and GameScene.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Write(BitPacker stream, global::Session.LanSessionInfo value)
        {
            // Members in declaration order; the type is read-only, so Read rebuilds it through its constructor.
            Packer<string>.Write(stream, value.Address);
            Packer<ushort>.Write(stream, value.Port);
            Packer<string>.Write(stream, value.HostUsername);
            Packer<int>.Write(stream, value.PlayerCount);
            Packer<int>.Write(stream, value.MaxPlayers);
            Packer<int>.Write(stream, value.SpectatorCount);
            Packer<int>.Write(stream, value.MaxSpectators);
            Packer<bool>.Write(stream, value.IsJoinable);
            Packer<string>.Write(stream, value.GameScene);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Read(BitPacker stream, ref global::Session.LanSessionInfo value)
        {
            // The temps hold each member until all nine are read, and then one constructor call
            // builds the value. Because neighbours share types (four ints, three strings),
            // swapping two of them here or in the argument list still compiles but puts values
            // into the wrong member.
            string @Address_Temp = default;
            Packer<string>.Read(stream, ref @Address_Temp);
            ushort @Port_Temp = default;
            Packer<ushort>.Read(stream, ref @Port_Temp);
            string @HostUsername_Temp = default;
            Packer<string>.Read(stream, ref @HostUsername_Temp);
            int @PlayerCount_Temp = default;
            Packer<int>.Read(stream, ref @PlayerCount_Temp);
            int @MaxPlayers_Temp = default;
            Packer<int>.Read(stream, ref @MaxPlayers_Temp);
            int @SpectatorCount_Temp = default;
            Packer<int>.Read(stream, ref @SpectatorCount_Temp);
            int @MaxSpectators_Temp = default;
            Packer<int>.Read(stream, ref @MaxSpectators_Temp);
            bool @IsJoinable_Temp = default;
            Packer<bool>.Read(stream, ref @IsJoinable_Temp);
            string @GameScene_Temp = default;
            Packer<string>.Read(stream, ref @GameScene_Temp);
            // For example, if PlayerCount and MaxPlayers traded places in this argument list, a
            // session written as 3 of 8 players would read back as 8 of 3.
            value = new global::Session.LanSessionInfo(@Address_Temp, @Port_Temp, @HostUsername_Temp, @PlayerCount_Temp, @MaxPlayers_Temp, @SpectatorCount_Temp, @MaxSpectators_Temp, @IsJoinable_Temp, @GameScene_Temp);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool WriteDelta(BitPacker stream, global::Session.LanSessionInfo oldValue, global::Session.LanSessionInfo value)
        {
            // This reserves the change flag. If none of the nine members differs, the flag is
            // cleared, the value leaves one bit in the stream, and the method returns false.
            int flagBit = stream.AdvanceOneBitAndSet();
            bool hasChanges = false;
            // Using |= rather than || keeps all nine WriteFunc calls running. A change in Address
            // must not stop Port through GameScene from writing their entries, since ReadDelta
            // reads all nine whenever the flag is set.
            hasChanges |= DeltaPacker<string>.WriteFunc(stream, oldValue.Address, value.Address);
            hasChanges |= DeltaPacker<ushort>.WriteFunc(stream, oldValue.Port, value.Port);
            hasChanges |= DeltaPacker<string>.WriteFunc(stream, oldValue.HostUsername, value.HostUsername);
            hasChanges |= DeltaPacker<int>.WriteFunc(stream, oldValue.PlayerCount, value.PlayerCount);
            hasChanges |= DeltaPacker<int>.WriteFunc(stream, oldValue.MaxPlayers, value.MaxPlayers);
            hasChanges |= DeltaPacker<int>.WriteFunc(stream, oldValue.SpectatorCount, value.SpectatorCount);
            hasChanges |= DeltaPacker<int>.WriteFunc(stream, oldValue.MaxSpectators, value.MaxSpectators);
            hasChanges |= DeltaPacker<bool>.WriteFunc(stream, oldValue.IsJoinable, value.IsJoinable);
            hasChanges |= DeltaPacker<string>.WriteFunc(stream, oldValue.GameScene, value.GameScene);

            if (!hasChanges)
            {
                stream.ResetFlagAtAndMovePosition(flagBit);
                return false;
            }
            return true;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ReadDelta(BitPacker stream, global::Session.LanSessionInfo oldValue, ref global::Session.LanSessionInfo value)
        {
            // A clear flag means nothing else was written for this value, so value becomes
            // oldValue through Packer.Copy.
            if (!stream.ReadBit())
            {
                value = Packer.Copy(ref oldValue);
                return;
            }
            // Delta reads follow WriteDelta's member order exactly, each against the matching
            // member of oldValue; a mismatch would shift every read after it.
            string @Address_Temp = default;
            DeltaPacker<string>.ReadFunc(stream, oldValue.Address, ref @Address_Temp);
            ushort @Port_Temp = default;
            DeltaPacker<ushort>.ReadFunc(stream, oldValue.Port, ref @Port_Temp);
            string @HostUsername_Temp = default;
            DeltaPacker<string>.ReadFunc(stream, oldValue.HostUsername, ref @HostUsername_Temp);
            int @PlayerCount_Temp = default;
            DeltaPacker<int>.ReadFunc(stream, oldValue.PlayerCount, ref @PlayerCount_Temp);
            int @MaxPlayers_Temp = default;
            DeltaPacker<int>.ReadFunc(stream, oldValue.MaxPlayers, ref @MaxPlayers_Temp);
            int @SpectatorCount_Temp = default;
            DeltaPacker<int>.ReadFunc(stream, oldValue.SpectatorCount, ref @SpectatorCount_Temp);
            int @MaxSpectators_Temp = default;
            DeltaPacker<int>.ReadFunc(stream, oldValue.MaxSpectators, ref @MaxSpectators_Temp);
            bool @IsJoinable_Temp = default;
            DeltaPacker<bool>.ReadFunc(stream, oldValue.IsJoinable, ref @IsJoinable_Temp);
            string @GameScene_Temp = default;
            DeltaPacker<string>.ReadFunc(stream, oldValue.GameScene, ref @GameScene_Temp);
            // This uses the same nine-argument construction as Read, so the argument order must
            // match there too.
            value = new global::Session.LanSessionInfo(@Address_Temp, @Port_Temp, @HostUsername_Temp, @PlayerCount_Temp, @MaxPlayers_Temp, @SpectatorCount_Temp, @MaxSpectators_Temp, @IsJoinable_Temp, @GameScene_Temp);
        }
    }
}
