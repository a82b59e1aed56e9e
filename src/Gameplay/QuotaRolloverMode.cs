/*
 * Byte-sized choice between resetting a quota to zero and carrying the excess over.
 */
namespace Gameplay
{
    public enum QuotaRolloverMode : byte
    {
        ResetToZero = 0,
        CarryExcess = 1
    }
}
