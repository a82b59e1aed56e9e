// Replacement for PurrNet: the packing delegate types.
namespace PurrNet.Packing
{
    public delegate void WriteFunc<T>(BitPacker packer, T value);

    public delegate void ReadFunc<T>(BitPacker packer, ref T value);

    /// <summary>Writes newValue against oldValue; returns whether anything changed.</summary>
    public delegate bool DeltaWriteFunc<T>(BitPacker packer, T oldValue, T newValue);

    public delegate void DeltaReadFunc<T>(BitPacker packer, T oldValue, ref T value);
}
