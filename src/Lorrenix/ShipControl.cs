/*
 * Int-backed ship control kinds: Helm (zero), Sail or Anchor.
 */
namespace Lorrenix
{
    public enum ShipControl
    {
        Helm = 0,
        Sail = 1,
        Anchor = 2
    }
}
