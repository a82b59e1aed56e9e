/*
 * Byte-sized guest review outcome, with None as the zero default.
 */
namespace DwarfInn
{
    public enum GuestReview : byte { None, Positive, Negative }
}
