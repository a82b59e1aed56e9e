// Replacement for PurrNet: the packing interfaces (IPurrEquatable, IDuplicate, IPackedAuto).
namespace PurrNet.Packing
{
    /// <summary>Equality used by delta packing and PurrEquality.</summary>
    public interface IPurrEquatable<T>
    {
        bool PurrEquals(T other);
    }

    /// <summary>Copy used by PurrCopy instead of the default.</summary>
    public interface IDuplicate<T>
    {
        T Duplicate();
    }

    /// <summary>Marker: pack every field automatically.</summary>
    public interface IPackedAuto { }
}
