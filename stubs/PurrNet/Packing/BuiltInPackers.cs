// Replacement for PurrNet: packers for primitives, string and the Unity math types.
using System;
using System.Text;
using UnityEngine;

namespace PurrNet.Packing
{
    /// <summary>Registered before every other [RegisterPackers] method (highest priority).</summary>
    internal static class BuiltInPackers
    {
        internal const int Priority = 1000;

        [RegisterPackers(Priority)]
        internal static void Register()
        {
            Add((BitPacker p, bool v) => p.WriteBit(v), (BitPacker p, ref bool v) => v = p.ReadBit());
            Add((BitPacker p, byte v) => p.WriteBits(v, 8), (BitPacker p, ref byte v) => v = (byte)p.ReadBits(8));
            Add((BitPacker p, sbyte v) => p.WriteBits((byte)v, 8), (BitPacker p, ref sbyte v) => v = (sbyte)(byte)p.ReadBits(8));
            Add((BitPacker p, short v) => p.WriteBits((ushort)v, 16), (BitPacker p, ref short v) => v = (short)(ushort)p.ReadBits(16));
            Add((BitPacker p, ushort v) => p.WriteBits(v, 16), (BitPacker p, ref ushort v) => v = (ushort)p.ReadBits(16));
            Add((BitPacker p, char v) => p.WriteBits(v, 16), (BitPacker p, ref char v) => v = (char)p.ReadBits(16));
            Add((BitPacker p, int v) => p.WriteBits((uint)v, 32), (BitPacker p, ref int v) => v = (int)(uint)p.ReadBits(32));
            Add((BitPacker p, uint v) => p.WriteBits(v, 32), (BitPacker p, ref uint v) => v = (uint)p.ReadBits(32));
            Add((BitPacker p, long v) => p.WriteBits((ulong)v, 64), (BitPacker p, ref long v) => v = (long)p.ReadBits(64));
            Add((BitPacker p, ulong v) => p.WriteBits(v, 64), (BitPacker p, ref ulong v) => v = p.ReadBits(64));
            Add<float>(WriteFloat, ReadFloat);
            Add((BitPacker p, double v) => p.WriteBits(BitConverter.DoubleToUInt64Bits(v), 64),
                (BitPacker p, ref double v) => v = BitConverter.UInt64BitsToDouble(p.ReadBits(64)));
            Add<string>(WriteString, ReadString);
            Add<Vector2>((BitPacker p, Vector2 v) => { WriteFloat(p, v.x); WriteFloat(p, v.y); },
                (BitPacker p, ref Vector2 v) => { ReadFloat(p, ref v.x); ReadFloat(p, ref v.y); });
            Add<Vector3>((BitPacker p, Vector3 v) => { WriteFloat(p, v.x); WriteFloat(p, v.y); WriteFloat(p, v.z); },
                (BitPacker p, ref Vector3 v) => { ReadFloat(p, ref v.x); ReadFloat(p, ref v.y); ReadFloat(p, ref v.z); });
            Add<Vector4>((BitPacker p, Vector4 v) => { WriteFloat(p, v.x); WriteFloat(p, v.y); WriteFloat(p, v.z); WriteFloat(p, v.w); },
                (BitPacker p, ref Vector4 v) => { ReadFloat(p, ref v.x); ReadFloat(p, ref v.y); ReadFloat(p, ref v.z); ReadFloat(p, ref v.w); });
            Add<Quaternion>((BitPacker p, Quaternion v) => { WriteFloat(p, v.x); WriteFloat(p, v.y); WriteFloat(p, v.z); WriteFloat(p, v.w); },
                (BitPacker p, ref Quaternion v) => { ReadFloat(p, ref v.x); ReadFloat(p, ref v.y); ReadFloat(p, ref v.z); ReadFloat(p, ref v.w); });
            Add<Color>((BitPacker p, Color v) => { WriteFloat(p, v.r); WriteFloat(p, v.g); WriteFloat(p, v.b); WriteFloat(p, v.a); },
                (BitPacker p, ref Color v) => { ReadFloat(p, ref v.r); ReadFloat(p, ref v.g); ReadFloat(p, ref v.b); ReadFloat(p, ref v.a); });
        }

        private static void Add<T>(WriteFunc<T> writer, ReadFunc<T> reader)
        {
            Packer<T>.RegisterWriter(writer);
            Packer<T>.RegisterReader(reader);
        }

        private static void WriteFloat(BitPacker p, float v) => p.WriteBits(BitConverter.SingleToUInt32Bits(v), 32);

        private static void ReadFloat(BitPacker p, ref float v) => v = BitConverter.UInt32BitsToSingle((uint)p.ReadBits(32));

        /// <summary>Presence bit, UTF-8 byte count, bytes.</summary>
        private static void WriteString(BitPacker p, string v)
        {
            if (!p.WriteIsNull(v)) return;
            var bytes = Encoding.UTF8.GetBytes(v);
            PackCollections.WriteCount(p, bytes.Length);
            p.WriteBytes(bytes);
        }

        private static void ReadString(BitPacker p, ref string v)
        {
            if (!p.ReadBit())
            {
                v = null;
                return;
            }
            var bytes = new byte[PackCollections.ReadCount(p)];
            p.ReadBytes(bytes);
            v = Encoding.UTF8.GetString(bytes);
        }
    }
}
