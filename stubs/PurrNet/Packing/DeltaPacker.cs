// Replacement for PurrNet: delta packing against a previous value (DeltaPacker<T>, NativeDeltaPacker<T>).
namespace PurrNet.Packing
{
    /// <summary>
    /// Writes a value against an old value that both ends hold. Without a registered delta writer a value
    /// is a "changed" bit followed, when set, by the full value. A null reference baseline is always sent
    /// that way, so registered delta writers only ever see a non-null old value.
    /// </summary>
    public static class DeltaPacker<T>
    {
        private static DeltaWriteFunc<T> _writer;
        private static DeltaReadFunc<T> _reader;

        public static void RegisterWriter(DeltaWriteFunc<T> writer) => _writer = writer;

        public static void RegisterReader(DeltaReadFunc<T> reader) => _reader = reader;

        public static bool WriteFunc(BitPacker packer, T oldValue, T newValue)
        {
            PackerRegistry.EnsureCalled();
            if (_writer != null && (typeof(T).IsValueType || oldValue is not null))
                return _writer(packer, oldValue, newValue);
            bool changed = !PurrEquality<T>.Equals(oldValue, newValue);
            packer.WriteBit(changed);
            if (changed) Packer<T>.Write(packer, newValue);
            return changed;
        }

        public static void ReadFunc(BitPacker packer, T oldValue, ref T value)
        {
            PackerRegistry.EnsureCalled();
            if (_reader != null && (typeof(T).IsValueType || oldValue is not null))
            {
                _reader(packer, oldValue, ref value);
                return;
            }
            if (packer.ReadBit())
            {
                // A fresh instance, so that the old value (possibly the same object) is left alone.
                if (!typeof(T).IsValueType) value = default;
                Packer<T>.Read(packer, ref value);
            }
            else value = Packer.Copy(ref oldValue);
        }

        public static bool Write(BitPacker packer, T oldValue, T newValue) => WriteFunc(packer, oldValue, newValue);

        public static void Read(BitPacker packer, T oldValue, ref T value) => ReadFunc(packer, oldValue, ref value);
    }

    /// <summary>The delta packer of the library's native path; here it has the same output as DeltaPacker.</summary>
    public static class NativeDeltaPacker<T>
    {
        private static DeltaWriteFunc<T> _writer;
        private static DeltaReadFunc<T> _reader;

        public static void RegisterWriter(DeltaWriteFunc<T> writer) => _writer = writer;

        public static void RegisterReader(DeltaReadFunc<T> reader) => _reader = reader;

        public static bool Write(BitPacker packer, T oldValue, T newValue) =>
            _writer != null && (typeof(T).IsValueType || oldValue is not null)
                ? _writer(packer, oldValue, newValue)
                : DeltaPacker<T>.WriteFunc(packer, oldValue, newValue);

        public static void Read(BitPacker packer, T oldValue, ref T value)
        {
            if (_reader != null && (typeof(T).IsValueType || oldValue is not null)) _reader(packer, oldValue, ref value);
            else DeltaPacker<T>.ReadFunc(packer, oldValue, ref value);
        }
    }
}
