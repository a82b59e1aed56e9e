/*
 * Byte-sized run-control commands, with Start as the zero value.
 */
namespace Debugging
{
    public enum PrototypeRunControlAction : byte
    {
        Start = 0,
        Reset = 1,
        AdvancePhase = 2
    }
}
