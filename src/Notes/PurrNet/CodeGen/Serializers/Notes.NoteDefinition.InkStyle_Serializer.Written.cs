// Written half of the generator's serializer: Write, Read, WriteDelta and ReadDelta for Notes.NoteDefinition.InkStyle, field by field as in DwarfInn_DayArrivals_Serializer.
using System.Runtime.CompilerServices;
using PurrNet.Packing;

namespace Notes.PurrNet.CodeGen.Serializers
{
    public static partial class Notes_NoteDefinition_InkStyle_Serializer
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Write(BitPacker stream, global::Notes.NoteDefinition.InkStyle value)
        {
            // The enum travels as its underlying byte.
            Packer<byte>.Write(stream, (byte)value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Read(BitPacker stream, ref global::Notes.NoteDefinition.InkStyle value)
        {
            byte raw = default;
            Packer<byte>.Read(stream, ref raw);
            value = (global::Notes.NoteDefinition.InkStyle)raw;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool WriteDelta(BitPacker stream, global::Notes.NoteDefinition.InkStyle oldValue, global::Notes.NoteDefinition.InkStyle value)
        {
            // One change bit, then the new value only when it differs.
            return DeltaPacker<byte>.WriteFunc(stream, (byte)oldValue, (byte)value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ReadDelta(BitPacker stream, global::Notes.NoteDefinition.InkStyle oldValue, ref global::Notes.NoteDefinition.InkStyle value)
        {
            byte raw = default;
            DeltaPacker<byte>.ReadFunc(stream, (byte)oldValue, ref raw);
            value = (global::Notes.NoteDefinition.InkStyle)raw;
        }
    }
}
