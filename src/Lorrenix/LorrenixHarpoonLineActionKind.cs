/*
 * Int-backed harpoon line actions: Tie, which is zero, or Release.
 */
namespace Lorrenix
{
    public enum LorrenixHarpoonLineActionKind
    {
        Tie = 0,
        Release = 1
    }
}
