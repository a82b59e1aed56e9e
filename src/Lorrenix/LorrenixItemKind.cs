/*
 * Byte-sized item kinds with explicit values 0 through 18, so each member keeps its number if the
 * list is reordered.
 */
namespace Lorrenix
{
    public enum LorrenixItemKind : byte
    {
        Rope = 0,
        Wood = 1,
        Hammer = 2,
        Rum = 3,
        Pistol = 4,
        Cutlass = 5,
        Cartridge = 6,
        Cannonball = 7,
        PowderCharge = 8,
        Cannon = 9,
        Harpoon = 10,
        CargoExpansion = 11,
        Sail = 12,
        Anchor = 13,
        Treasure = 14,
        Compass = 15,
        Map = 16,
        Spyglass = 17,
        HarpoonBolt = 18
    }
}
