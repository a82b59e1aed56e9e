/*
 * Serializes SoundMeaning for PurrNet with its own delta format: one flag bit, then the type and
 * severity deltas in that order, with the whole value collapsing to a single cleared bit when
 * neither field changed. ReadDelta mirrors that layout, and registration installs both delta
 * methods with the class's Write and Read, plus copy and equality overrides.
 */
using System.Runtime.CompilerServices;
using PurrNet.Logging;
using PurrNet.Packing;
using PurrNet.Pooling;

namespace DwarfInn.PurrNet.CodeGen.Serializers
{
    [GeneratedByIL]
    [UnityEngine.Scripting.PreserveAttribute]
    public static partial class DwarfInn_SoundMeaning_Serializer
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool WriteDelta(BitPacker stream, SoundMeaning oldValue, SoundMeaning value)
        {
            // Reserves the flag bit, already set, and keeps its position for a later reset.
            int result = stream.AdvanceOneBitAndSet();
            bool flag = DeltaPacker<Perception.PerceptionEventType>.WriteFunc(stream, oldValue.type, value.type);
            // The |= keeps the severity delta written even when type already changed, which
            // ReadDelta relies on; e.g. same type, new severity gives false then true, so the flag
            // stays set.
            flag |= global::DwarfInn.PurrNet.CodeGen.Serializers.DwarfInn_EvidenceSeverity_Serializer.WriteDelta(stream, oldValue.severity, value.severity);
            if (!flag)
            {
                // Nothing changed: clear the flag and move the position back, dropping the field
                // writes.
                stream.ResetFlagAtAndMovePosition(result);
                return false;
            }
            return true;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ReadDelta(BitPacker stream, SoundMeaning oldValue, ref SoundMeaning value)
        {
            if (stream.ReadBit())
            {
                DeltaPacker<Perception.PerceptionEventType>.ReadFunc(stream, oldValue.type, ref value.type);
                global::DwarfInn.PurrNet.CodeGen.Serializers.DwarfInn_EvidenceSeverity_Serializer.ReadDelta(stream, oldValue.severity, ref value.severity);
            }
            else
            {
                // A cleared flag means no change, so the value becomes a copy of oldValue.
                value = Packer.Copy(ref oldValue);
            }
        }

        [RegisterPackers(-1)]
        internal static void Register_Type_Generated_PurrNet()
        {
            {
                WriteFunc<SoundMeaning> writer = Write;
                Packer<SoundMeaning>.RegisterWriter(writer);
                DeltaWriteFunc<SoundMeaning> deltaWriter = WriteDelta;
                DeltaPacker<SoundMeaning>.RegisterWriter(deltaWriter);
                NativeDeltaPacker<SoundMeaning>.RegisterWriter(deltaWriter);
            }
            {
                ReadFunc<SoundMeaning> reader = Read;
                Packer<SoundMeaning>.RegisterReader(reader);
                DeltaReadFunc<SoundMeaning> deltaReader = ReadDelta;
                DeltaPacker<SoundMeaning>.RegisterReader(deltaReader);
                NativeDeltaPacker<SoundMeaning>.RegisterReader(deltaReader);
            }
            PurrCopy.Override<SoundMeaning>();
            PurrEquality.Override<SoundMeaning>();
        }
    }
}
