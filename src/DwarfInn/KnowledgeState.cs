/*
 * Byte-sized awareness level, from Calm (zero) through Investigating to ConfirmedCrime.
 */
namespace DwarfInn
{
    public enum KnowledgeState : byte { Calm, Investigating, ConfirmedCrime }
}
