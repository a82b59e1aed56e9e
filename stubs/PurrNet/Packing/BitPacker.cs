// Replacement for PurrNet: the bit stream (BitPacker) and its pool.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace PurrNet.Packing
{
    /// <summary>A growable little-endian bit stream. Writing appends at positionInBits; reading consumes from it.</summary>
    public sealed class BitPacker : IDisposable
    {
        private byte[] _buffer;
        private int _position;
        private int _readLimit;

        public BitPacker(int initialSize = 64)
        {
            _buffer = new byte[Math.Max(8, initialSize)];
        }

        public bool isReading { get; private set; }

        /// <summary>Current bit offset. While writing, everything before it is the packed data.</summary>
        public int positionInBits
        {
            get => _position;
            set => _position = value;
        }

        /// <summary>Bytes that hold data: up to the write position, or the loaded data while reading.</summary>
        public int length => ((isReading ? _readLimit : _position) + 7) >> 3;

        public void ResetMode(bool readMode)
        {
            if (readMode && !isReading) _readLimit = _position;
            isReading = readMode;
        }

        /// <summary>Rewinds to the start; switching to reading keeps what was written as the data to read.</summary>
        public void ResetPositionAndMode(bool toReading)
        {
            ResetMode(toReading);
            _position = 0;
        }

        /// <summary>Loads bytes to read, from position 0.</summary>
        public void CopyFrom(ReadOnlySpan<byte> data)
        {
            EnsureCapacity(data.Length);
            data.CopyTo(_buffer);
            _readLimit = data.Length * 8;
            _position = 0;
            isReading = true;
        }

        public byte[] ToArray() => _buffer.AsSpan(0, length).ToArray();

        public ArraySegment<byte> ToByteData() => new(_buffer, 0, length);

        private void EnsureCapacity(int bytes)
        {
            if (bytes <= _buffer.Length) return;
            Array.Resize(ref _buffer, Math.Max(bytes, _buffer.Length * 2));
        }

        public void WriteBits(ulong data, int bits)
        {
            if (bits is < 0 or > 64) throw new ArgumentOutOfRangeException(nameof(bits));
            EnsureCapacity((_position + bits + 7) >> 3);
            while (bits > 0)
            {
                int index = _position >> 3, offset = _position & 7;
                int take = Math.Min(8 - offset, bits);
                int mask = ((1 << take) - 1) << offset;
                _buffer[index] = (byte)((_buffer[index] & ~mask) | (((int)(data & 0xFF) << offset) & mask));
                data >>= take;
                bits -= take;
                _position += take;
            }
        }

        public ulong ReadBits(int bits)
        {
            if (bits is < 0 or > 64) throw new ArgumentOutOfRangeException(nameof(bits));
            if (isReading && _position + bits > _readLimit)
                throw new InvalidOperationException($"BitPacker: reading {bits} bits at {_position} passes the end ({_readLimit}).");
            if (((_position + bits + 7) >> 3) > _buffer.Length)
                throw new InvalidOperationException("BitPacker: reading past the buffer.");
            ulong result = 0;
            int shift = 0;
            while (bits > 0)
            {
                int index = _position >> 3, offset = _position & 7;
                int take = Math.Min(8 - offset, bits);
                ulong part = (ulong)((_buffer[index] >> offset) & ((1 << take) - 1));
                result |= part << shift;
                shift += take;
                bits -= take;
                _position += take;
            }
            return result;
        }

        public void WriteBit(bool value) => WriteBits(value ? 1UL : 0UL, 1);

        public bool ReadBit() => ReadBits(1) != 0;

        public void WriteBytes(ReadOnlySpan<byte> bytes)
        {
            foreach (var b in bytes) WriteBits(b, 8);
        }

        public void ReadBytes(Span<byte> bytes)
        {
            for (int i = 0; i < bytes.Length; i++) bytes[i] = (byte)ReadBits(8);
        }

        /// <summary>Writes a set bit and returns its position, so it can be cleared later.</summary>
        public int AdvanceOneBitAndSet()
        {
            int at = _position;
            WriteBits(1, 1);
            return at;
        }

        /// <summary>Clears the flag bit at flagPosition and drops everything written after it.</summary>
        public void ResetFlagAtAndMovePosition(int flagPosition)
        {
            _position = flagPosition;
            WriteBits(0, 1);
        }

        /// <summary>
        /// Writes the presence bit of a reference value; returns true when the value is not null and its
        /// fields follow. Value types carry no bit.
        /// </summary>
        public bool WriteIsNull<T>(T value)
        {
            if (typeof(T).IsValueType) return true;
            bool present = !IsNullRef(value);
            WriteBit(present);
            return present;
        }

        /// <summary>Reads the presence bit; null sets the value to null and returns false, otherwise ensures an instance.</summary>
        public bool ReadIsNull<T>(ref T value)
        {
            if (typeof(T).IsValueType) return true;
            if (!ReadBit())
            {
                value = default;
                return false;
            }
            if (value is null) value = Instances.Create<T>();
            return true;
        }

        /// <summary>
        /// Delta helper for reference types, after the change flag: writes the new value's presence bit and
        /// returns true when both values exist so field deltas follow. Otherwise it writes what the reader
        /// needs itself and reports the change through hasChanged.
        /// </summary>
        public bool HandleNullScenarios<T>(T oldValue, T newValue, ref bool hasChanged)
        {
            if (typeof(T).IsValueType) return true;
            bool present = !IsNullRef(newValue);
            WriteBit(present);
            if (!present)
            {
                hasChanged = !IsNullRef(oldValue);
                return false;
            }
            if (IsNullRef(oldValue))
            {
                // DeltaPacker<T> sends a null baseline in full before reaching here; this keeps direct calls valid.
                Packer<T>.Write(this, newValue);
                hasChanged = true;
                return false;
            }
            return true;
        }

        internal static bool IsNullRef<T>(T value) =>
            value is null || (value is UnityEngine.Object o && o == null);

        public void Dispose() => BitPackerPool.Free(this);
    }

    public static class BitPackerPool
    {
        private static readonly Stack<BitPacker> Free_ = new();

        public static BitPacker Get(bool readMode = false)
        {
            BitPacker packer;
            lock (Free_) packer = Free_.Count > 0 ? Free_.Pop() : new BitPacker();
            packer.ResetPositionAndMode(readMode);
            return packer;
        }

        public static void Free(BitPacker packer)
        {
            if (packer == null) return;
            packer.ResetPositionAndMode(false);
            lock (Free_)
                if (Free_.Count < 64 && !Free_.Contains(packer)) Free_.Push(packer);
        }
    }

    internal static class Instances
    {
        /// <summary>A fresh instance for reading into: the parameterless constructor when there is one.</summary>
        public static T Create<T>()
        {
            var type = typeof(T);
            if (type.IsAbstract || type.IsInterface) return default;
            if (type.IsArray) return (T)(object)Array.CreateInstance(type.GetElementType()!, 0);
            var ctor = type.GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, Type.EmptyTypes);
            if (ctor != null) return (T)ctor.Invoke(null);
            return (T)RuntimeHelpers.GetUninitializedObject(type);
        }
    }
}
