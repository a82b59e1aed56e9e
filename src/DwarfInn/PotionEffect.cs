/*
 * Byte-sized effects a potion can carry, with DeepSleep as zero.
 */
namespace DwarfInn
{
    public enum PotionEffect : byte
    {
        DeepSleep = 0,
        Generous = 1,
        Explode = 2,
        Clean = 3
    }
}
