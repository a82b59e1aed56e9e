// Replacement for PurrNet: the per-type packer registry (Packer<T>) and Packer.Copy.
using System;

namespace PurrNet.Packing
{
    /// <summary>
    /// The writer and reader for T. Registered ones win; a type nobody registered gets an automatic packer
    /// on first use (see AutoPackers).
    /// </summary>
    public static class Packer<T>
    {
        private static WriteFunc<T> _writer;
        private static ReadFunc<T> _reader;

        public static void RegisterWriter(WriteFunc<T> writer) => _writer = writer;

        public static void RegisterReader(ReadFunc<T> reader) => _reader = reader;

        public static void Write(BitPacker packer, T value)
        {
            PackerRegistry.EnsureCalled();
            (_writer ??= AutoPackers.Writer<T>())(packer, value);
        }

        public static void Read(BitPacker packer, ref T value)
        {
            PackerRegistry.EnsureCalled();
            (_reader ??= AutoPackers.Reader<T>())(packer, ref value);
        }

        public static T Read(BitPacker packer)
        {
            T value = default;
            Read(packer, ref value);
            return value;
        }

        internal static void WriteBoxed(BitPacker packer, object value) => Write(packer, (T)value);

        internal static object ReadBoxed(BitPacker packer, object current)
        {
            T value = current is T t ? t : default;
            Read(packer, ref value);
            return value;
        }
    }

    public static class Packer
    {
        /// <summary>A copy that shares no mutable state with the original (see PurrCopy).</summary>
        public static T Copy<T>(ref T value) => PurrCopy<T>.Duplicate(ref value);
    }
}
