/*
 * Byte-sized siege states, with Idle as the zero default.
 */
namespace DwarfInn
{
    public enum SiegeState : byte { Idle, Surrounding, Arrested }
}
