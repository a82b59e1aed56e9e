// Written half of the generator's serializer: Write, Read, WriteDelta and ReadDelta for Session.LanDiscovery, field by field as in DwarfInn_DayArrivals_Serializer.
using System.Runtime.CompilerServices;
using PurrNet.Packing;
using System.Reflection;

namespace Session.PurrNet.CodeGen.Serializers
{
    public static partial class Session_LanDiscovery_Serializer
    {
        /// <summary>
        /// Each FieldInfo is resolved once, when the class is first used, and all four methods
        /// share it. The names must match LanDiscovery's private instance fields exactly: GetField
        /// returns null for a missing name, and every later GetValue or SetValue on that FieldInfo
        /// then throws.
        /// </summary>
        private static readonly FieldInfo @received_Field = typeof(global::Session.LanDiscovery).GetField("received", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo @sessions_Field = typeof(global::Session.LanDiscovery).GetField("sessions", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo @socket_Field = typeof(global::Session.LanDiscovery).GetField("socket", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo @cancellation_Field = typeof(global::Session.LanDiscovery).GetField("cancellation", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo @advertisement_Field = typeof(global::Session.LanDiscovery).GetField("advertisement", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// nextBroadcast and scanning hold value types, so GetValue returns them boxed and the
        /// (float) and (bool) casts unbox them. An unboxing cast throws InvalidCastException unless
        /// it names the field's exact type.
        /// </summary>
        private static readonly FieldInfo @nextBroadcast_Field = typeof(global::Session.LanDiscovery).GetField("nextBroadcast", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo @scanning_Field = typeof(global::Session.LanDiscovery).GetField("scanning", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// After the null flag, seven members follow in a fixed order: received, sessions, socket,
        /// cancellation, advertisement, nextBroadcast and scanning. Read, WriteDelta and ReadDelta
        /// walk the same list in the same order.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Write(BitPacker stream, global::Session.LanDiscovery value)
        {
            // A null reference is written as its null flag only, with no fields after it.
            if (!stream.WriteIsNull<global::Session.LanDiscovery>(value))
                return;

            // Private members go through reflection, as the generator's accessors are not in the type.
            Packer<global::System.Collections.Concurrent.ConcurrentQueue<global::Session.LanSessionInfo>>.Write(stream, (global::System.Collections.Concurrent.ConcurrentQueue<global::Session.LanSessionInfo>)@received_Field.GetValue(value));
            Packer<global::System.Collections.Generic.Dictionary<string, global::Session.LanDiscovery.Entry>>.Write(stream, (global::System.Collections.Generic.Dictionary<string, global::Session.LanDiscovery.Entry>)@sessions_Field.GetValue(value));
            Packer<global::System.Net.Sockets.UdpClient>.Write(stream, (global::System.Net.Sockets.UdpClient)@socket_Field.GetValue(value));
            Packer<global::System.Threading.CancellationTokenSource>.Write(stream, (global::System.Threading.CancellationTokenSource)@cancellation_Field.GetValue(value));
            Packer<byte[]>.Write(stream, (byte[])@advertisement_Field.GetValue(value));
            Packer<float>.Write(stream, (float)@nextBroadcast_Field.GetValue(value));
            Packer<bool>.Write(stream, (bool)@scanning_Field.GetValue(value));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Read(BitPacker stream, ref global::Session.LanDiscovery value)
        {
            // On a null flag no fields follow; otherwise an instance exists to read into.
            if (!stream.ReadIsNull<global::Session.LanDiscovery>(ref value))
                return;

            // Each member is read into a typed temp and then stored with SetValue, because a
            // private field reached through reflection cannot be passed by ref. Value-typed temps
            // are boxed on the way in.
            global::System.Collections.Concurrent.ConcurrentQueue<global::Session.LanSessionInfo> @received_Temp = default;
            Packer<global::System.Collections.Concurrent.ConcurrentQueue<global::Session.LanSessionInfo>>.Read(stream, ref @received_Temp);
            @received_Field.SetValue(value, @received_Temp);
            global::System.Collections.Generic.Dictionary<string, global::Session.LanDiscovery.Entry> @sessions_Temp = default;
            Packer<global::System.Collections.Generic.Dictionary<string, global::Session.LanDiscovery.Entry>>.Read(stream, ref @sessions_Temp);
            @sessions_Field.SetValue(value, @sessions_Temp);
            global::System.Net.Sockets.UdpClient @socket_Temp = default;
            Packer<global::System.Net.Sockets.UdpClient>.Read(stream, ref @socket_Temp);
            @socket_Field.SetValue(value, @socket_Temp);
            global::System.Threading.CancellationTokenSource @cancellation_Temp = default;
            Packer<global::System.Threading.CancellationTokenSource>.Read(stream, ref @cancellation_Temp);
            @cancellation_Field.SetValue(value, @cancellation_Temp);
            byte[] @advertisement_Temp = default;
            Packer<byte[]>.Read(stream, ref @advertisement_Temp);
            @advertisement_Field.SetValue(value, @advertisement_Temp);
            float @nextBroadcast_Temp = default;
            Packer<float>.Read(stream, ref @nextBroadcast_Temp);
            @nextBroadcast_Field.SetValue(value, @nextBroadcast_Temp);
            bool @scanning_Temp = default;
            Packer<bool>.Read(stream, ref @scanning_Temp);
            @scanning_Field.SetValue(value, @scanning_Temp);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool WriteDelta(BitPacker stream, global::Session.LanDiscovery oldValue, global::Session.LanDiscovery value)
        {
            // The change flag is reserved before the null handling, so it always comes first in
            // the stream. This matches ReadDelta, which calls ReadBit before ReadIsNull.
            var handleIndex = stream.AdvanceOneBitAndSet();
            bool hasChanges = false;
            // A null new value is written here as its null flag and counts as a change.
            if (!stream.HandleNullScenarios(oldValue, value, ref hasChanges))
                return true;
            // From here on, old and new are both read through the same FieldInfo objects. The |=
            // chain keeps all seven WriteFunc calls running, so the layout does not depend on
            // which member changed first.
            hasChanges |= DeltaPacker<global::System.Collections.Concurrent.ConcurrentQueue<global::Session.LanSessionInfo>>.WriteFunc(stream, (global::System.Collections.Concurrent.ConcurrentQueue<global::Session.LanSessionInfo>)@received_Field.GetValue(oldValue), (global::System.Collections.Concurrent.ConcurrentQueue<global::Session.LanSessionInfo>)@received_Field.GetValue(value));
            hasChanges |= DeltaPacker<global::System.Collections.Generic.Dictionary<string, global::Session.LanDiscovery.Entry>>.WriteFunc(stream, (global::System.Collections.Generic.Dictionary<string, global::Session.LanDiscovery.Entry>)@sessions_Field.GetValue(oldValue), (global::System.Collections.Generic.Dictionary<string, global::Session.LanDiscovery.Entry>)@sessions_Field.GetValue(value));
            hasChanges |= DeltaPacker<global::System.Net.Sockets.UdpClient>.WriteFunc(stream, (global::System.Net.Sockets.UdpClient)@socket_Field.GetValue(oldValue), (global::System.Net.Sockets.UdpClient)@socket_Field.GetValue(value));
            hasChanges |= DeltaPacker<global::System.Threading.CancellationTokenSource>.WriteFunc(stream, (global::System.Threading.CancellationTokenSource)@cancellation_Field.GetValue(oldValue), (global::System.Threading.CancellationTokenSource)@cancellation_Field.GetValue(value));
            hasChanges |= DeltaPacker<byte[]>.WriteFunc(stream, (byte[])@advertisement_Field.GetValue(oldValue), (byte[])@advertisement_Field.GetValue(value));
            hasChanges |= DeltaPacker<float>.WriteFunc(stream, (float)@nextBroadcast_Field.GetValue(oldValue), (float)@nextBroadcast_Field.GetValue(value));
            hasChanges |= DeltaPacker<bool>.WriteFunc(stream, (bool)@scanning_Field.GetValue(oldValue), (bool)@scanning_Field.GetValue(value));
            // When no member changed, the flag is cleared so that an unchanged LanDiscovery costs
            // a single bit, and WriteDelta reports false.
            if (!hasChanges)
            {
                stream.ResetFlagAtAndMovePosition(handleIndex);
                return false;
            }
            return true;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ReadDelta(BitPacker stream, global::Session.LanDiscovery oldValue, ref global::Session.LanDiscovery value)
        {
            // A clear bit means the writer found no member change. value takes oldValue through
            // Packer.Copy, and neither the null flag nor any member is read.
            if (!stream.ReadBit())
            {
                value = Packer.Copy(ref oldValue);
                return;
            }
            // The null flag follows the change bit, as the writer put it.
            if (!stream.ReadIsNull<global::Session.LanDiscovery>(ref value))
                return;
            // Each member is delta-read against the same private field of oldValue, using its
            // FieldInfo, and the result is stored on value. The order must stay exactly as
            // WriteDelta wrote it, or every later read shifts.
            global::System.Collections.Concurrent.ConcurrentQueue<global::Session.LanSessionInfo> @received_Temp = default;
            DeltaPacker<global::System.Collections.Concurrent.ConcurrentQueue<global::Session.LanSessionInfo>>.ReadFunc(stream, (global::System.Collections.Concurrent.ConcurrentQueue<global::Session.LanSessionInfo>)@received_Field.GetValue(oldValue), ref @received_Temp);
            @received_Field.SetValue(value, @received_Temp);
            global::System.Collections.Generic.Dictionary<string, global::Session.LanDiscovery.Entry> @sessions_Temp = default;
            DeltaPacker<global::System.Collections.Generic.Dictionary<string, global::Session.LanDiscovery.Entry>>.ReadFunc(stream, (global::System.Collections.Generic.Dictionary<string, global::Session.LanDiscovery.Entry>)@sessions_Field.GetValue(oldValue), ref @sessions_Temp);
            @sessions_Field.SetValue(value, @sessions_Temp);
            global::System.Net.Sockets.UdpClient @socket_Temp = default;
            DeltaPacker<global::System.Net.Sockets.UdpClient>.ReadFunc(stream, (global::System.Net.Sockets.UdpClient)@socket_Field.GetValue(oldValue), ref @socket_Temp);
            @socket_Field.SetValue(value, @socket_Temp);
            global::System.Threading.CancellationTokenSource @cancellation_Temp = default;
            DeltaPacker<global::System.Threading.CancellationTokenSource>.ReadFunc(stream, (global::System.Threading.CancellationTokenSource)@cancellation_Field.GetValue(oldValue), ref @cancellation_Temp);
            @cancellation_Field.SetValue(value, @cancellation_Temp);
            byte[] @advertisement_Temp = default;
            DeltaPacker<byte[]>.ReadFunc(stream, (byte[])@advertisement_Field.GetValue(oldValue), ref @advertisement_Temp);
            @advertisement_Field.SetValue(value, @advertisement_Temp);
            float @nextBroadcast_Temp = default;
            DeltaPacker<float>.ReadFunc(stream, (float)@nextBroadcast_Field.GetValue(oldValue), ref @nextBroadcast_Temp);
            @nextBroadcast_Field.SetValue(value, @nextBroadcast_Temp);
            bool @scanning_Temp = default;
            DeltaPacker<bool>.ReadFunc(stream, (bool)@scanning_Field.GetValue(oldValue), ref @scanning_Temp);
            // scanning is the last entry; after this SetValue, all seven private members on value
            // have been replaced from the stream.
            @scanning_Field.SetValue(value, @scanning_Temp);
        }
    }
}
