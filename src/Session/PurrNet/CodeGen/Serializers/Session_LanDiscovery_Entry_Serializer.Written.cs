// Written half of the generator's serializer: Write, Read, WriteDelta and ReadDelta for Session.LanDiscovery.Entry, field by field as in DwarfInn_DayArrivals_Serializer.
using System.Runtime.CompilerServices;
using PurrNet.Packing;

namespace Session.PurrNet.CodeGen.Serializers
{
    public static partial class Session_LanDiscovery_Entry_Serializer
    {
        /// <summary>
        /// Only two members go out, Session and then ExpiresAt, with no null flag in front of them.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Write(BitPacker stream, global::Session.LanDiscovery.Entry value)
        {
            // Members in declaration order; the type is read-only, so Read rebuilds it through its constructor.
            Packer<global::Session.LanSessionInfo>.Write(stream, value.Session);
            Packer<float>.Write(stream, value.ExpiresAt);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Read(BitPacker stream, ref global::Session.LanDiscovery.Entry value)
        {
            // The temps hold each member until both have been read, because the constructor call
            // at the end needs them together to build the Entry in one step.
            global::Session.LanSessionInfo @Session_Temp = default;
            Packer<global::Session.LanSessionInfo>.Read(stream, ref @Session_Temp);
            float @ExpiresAt_Temp = default;
            Packer<float>.Read(stream, ref @ExpiresAt_Temp);
            value = new global::Session.LanDiscovery.Entry(@Session_Temp, @ExpiresAt_Temp);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool WriteDelta(BitPacker stream, global::Session.LanDiscovery.Entry oldValue, global::Session.LanDiscovery.Entry value)
        {
            // This reserves the change flag. If neither member reports a change, the flag is
            // cleared, an unchanged Entry costs one bit, and the method returns false.
            int flagBit = stream.AdvanceOneBitAndSet();
            bool hasChanges = false;
            // Using |= keeps both WriteFunc calls running, so the ExpiresAt entry is still written
            // when Session has already changed; ReadDelta reads both whenever the flag is set.
            hasChanges |= DeltaPacker<global::Session.LanSessionInfo>.WriteFunc(stream, oldValue.Session, value.Session);
            hasChanges |= DeltaPacker<float>.WriteFunc(stream, oldValue.ExpiresAt, value.ExpiresAt);

            if (!hasChanges)
            {
                stream.ResetFlagAtAndMovePosition(flagBit);
                return false;
            }
            return true;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ReadDelta(BitPacker stream, global::Session.LanDiscovery.Entry oldValue, ref global::Session.LanDiscovery.Entry value)
        {
            // A clear flag means WriteDelta wrote nothing more for this Entry. The old value is
            // taken through Packer.Copy and no further bits are read.
            if (!stream.ReadBit())
            {
                value = Packer.Copy(ref oldValue);
                return;
            }
            // Each member is delta-read against the matching member of oldValue, in WriteDelta's
            // order, and the Entry is then rebuilt through its constructor as in Read.
            global::Session.LanSessionInfo @Session_Temp = default;
            DeltaPacker<global::Session.LanSessionInfo>.ReadFunc(stream, oldValue.Session, ref @Session_Temp);
            float @ExpiresAt_Temp = default;
            DeltaPacker<float>.ReadFunc(stream, oldValue.ExpiresAt, ref @ExpiresAt_Temp);
            value = new global::Session.LanDiscovery.Entry(@Session_Temp, @ExpiresAt_Temp);
        }
    }
}
