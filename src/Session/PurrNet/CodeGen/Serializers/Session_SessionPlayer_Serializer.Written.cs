// Written half of the generator's serializer: Write, Read, WriteDelta and ReadDelta for Session.SessionPlayer, field by field as in DwarfInn_DayArrivals_Serializer.
using System.Runtime.CompilerServices;
using PurrNet.Packing;

namespace Session.PurrNet.CodeGen.Serializers
{
    public static partial class Session_SessionPlayer_Serializer
    {
        /// <summary>
        /// Seven members are written with no null flag: two strings, three bools, then ColorId and
        /// Role, each through its own Packer.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Write(BitPacker stream, global::Session.SessionPlayer value)
        {
            // Members in declaration order; the type is read-only, so Read rebuilds it through its constructor.
            Packer<string>.Write(stream, value.Id);
            Packer<string>.Write(stream, value.Username);
            Packer<bool>.Write(stream, value.IsHost);
            Packer<bool>.Write(stream, value.IsLocal);
            Packer<bool>.Write(stream, value.IsSpeaking);
            Packer<global::Session.PlayerColorId>.Write(stream, value.ColorId);
            Packer<global::Session.SessionRole>.Write(stream, value.Role);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Read(BitPacker stream, ref global::Session.SessionPlayer value)
        {
            // The temps gather every member before the constructor runs. The three adjacent bools,
            // IsHost, IsLocal and IsSpeaking, are interchangeable to the compiler, so their order
            // here, in Write and in the constructor call must agree; swapping IsHost and IsLocal,
            // for example, would turn a remote host into a local non-host.
            string @Id_Temp = default;
            Packer<string>.Read(stream, ref @Id_Temp);
            string @Username_Temp = default;
            Packer<string>.Read(stream, ref @Username_Temp);
            bool @IsHost_Temp = default;
            Packer<bool>.Read(stream, ref @IsHost_Temp);
            bool @IsLocal_Temp = default;
            Packer<bool>.Read(stream, ref @IsLocal_Temp);
            bool @IsSpeaking_Temp = default;
            Packer<bool>.Read(stream, ref @IsSpeaking_Temp);
            global::Session.PlayerColorId @ColorId_Temp = default;
            Packer<global::Session.PlayerColorId>.Read(stream, ref @ColorId_Temp);
            global::Session.SessionRole @Role_Temp = default;
            Packer<global::Session.SessionRole>.Read(stream, ref @Role_Temp);
            value = new global::Session.SessionPlayer(@Id_Temp, @Username_Temp, @IsHost_Temp, @IsLocal_Temp, @IsSpeaking_Temp, @ColorId_Temp, @Role_Temp);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool WriteDelta(BitPacker stream, global::Session.SessionPlayer oldValue, global::Session.SessionPlayer value)
        {
            // This reserves the change flag. If no member differs, the flag is cleared, an
            // unchanged SessionPlayer costs one bit, and the method returns false.
            int flagBit = stream.AdvanceOneBitAndSet();
            bool hasChanges = false;
            // The |= chain never short-circuits, so all seven WriteFunc calls run even after Id
            // reports a change. ReadDelta reads seven entries whenever the flag is set.
            hasChanges |= DeltaPacker<string>.WriteFunc(stream, oldValue.Id, value.Id);
            hasChanges |= DeltaPacker<string>.WriteFunc(stream, oldValue.Username, value.Username);
            hasChanges |= DeltaPacker<bool>.WriteFunc(stream, oldValue.IsHost, value.IsHost);
            hasChanges |= DeltaPacker<bool>.WriteFunc(stream, oldValue.IsLocal, value.IsLocal);
            hasChanges |= DeltaPacker<bool>.WriteFunc(stream, oldValue.IsSpeaking, value.IsSpeaking);
            hasChanges |= DeltaPacker<global::Session.PlayerColorId>.WriteFunc(stream, oldValue.ColorId, value.ColorId);
            // Role is the last entry, and ReadDelta reads it last.
            hasChanges |= DeltaPacker<global::Session.SessionRole>.WriteFunc(stream, oldValue.Role, value.Role);

            if (!hasChanges)
            {
                stream.ResetFlagAtAndMovePosition(flagBit);
                return false;
            }
            return true;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ReadDelta(BitPacker stream, global::Session.SessionPlayer oldValue, ref global::Session.SessionPlayer value)
        {
            // A clear bit means WriteDelta found no change, so value becomes oldValue through
            // Packer.Copy and nothing more is read.
            if (!stream.ReadBit())
            {
                value = Packer.Copy(ref oldValue);
                return;
            }
            // Each member is delta-read against oldValue's matching member in WriteDelta's order.
            // The player is then rebuilt through the seven-argument constructor, as in Read.
            string @Id_Temp = default;
            DeltaPacker<string>.ReadFunc(stream, oldValue.Id, ref @Id_Temp);
            string @Username_Temp = default;
            DeltaPacker<string>.ReadFunc(stream, oldValue.Username, ref @Username_Temp);
            bool @IsHost_Temp = default;
            DeltaPacker<bool>.ReadFunc(stream, oldValue.IsHost, ref @IsHost_Temp);
            bool @IsLocal_Temp = default;
            DeltaPacker<bool>.ReadFunc(stream, oldValue.IsLocal, ref @IsLocal_Temp);
            bool @IsSpeaking_Temp = default;
            DeltaPacker<bool>.ReadFunc(stream, oldValue.IsSpeaking, ref @IsSpeaking_Temp);
            global::Session.PlayerColorId @ColorId_Temp = default;
            DeltaPacker<global::Session.PlayerColorId>.ReadFunc(stream, oldValue.ColorId, ref @ColorId_Temp);
            global::Session.SessionRole @Role_Temp = default;
            DeltaPacker<global::Session.SessionRole>.ReadFunc(stream, oldValue.Role, ref @Role_Temp);
            value = new global::Session.SessionPlayer(@Id_Temp, @Username_Temp, @IsHost_Temp, @IsLocal_Temp, @IsSpeaking_Temp, @ColorId_Temp, @Role_Temp);
        }
    }
}
