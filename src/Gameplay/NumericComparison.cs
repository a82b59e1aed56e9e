/*
 * Byte-sized comparison operators for numeric checks, with AtLeast as zero.
 */
namespace Gameplay
{
    public enum NumericComparison : byte
    {
        AtLeast = 0,
        AtMost = 1,
        Equal = 2,
        Greater = 3,
        Less = 4
    }
}
