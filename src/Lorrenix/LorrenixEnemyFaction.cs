/*
 * Byte-sized enemy factions, with British as the zero default.
 */
namespace Lorrenix
{
    public enum LorrenixEnemyFaction : byte
    {
        British = 0,
        Spanish = 1,
        Skeleton = 2,
        Merchant = 3
    }
}
