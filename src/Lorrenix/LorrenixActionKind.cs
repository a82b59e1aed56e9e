/*
 * Int-backed kinds of Lorrenix action, with Accept as zero.
 */
namespace Lorrenix
{
    public enum LorrenixActionKind
    {
        Accept = 0,
        Depart = 1,
        Finish = 2,
        Return = 3,
        BuyRope = 4,
        Board = 5
    }
}
