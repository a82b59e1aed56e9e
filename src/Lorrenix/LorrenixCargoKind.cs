/*
 * Byte-sized cargo kinds, including heavy variants of wine and sugar.
 */
namespace Lorrenix
{
    public enum LorrenixCargoKind : byte
    {
        Wine = 0,
        Sugar = 1,
        HeavyWine = 2,
        HeavySugar = 3,
        Gunpowder = 4,
        Ostrich = 5
    }
}
