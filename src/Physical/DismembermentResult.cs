/*
 * Byte-sized dismemberment outcomes, from Severed and Disabled to reasons such as InvalidTool or
 * NotAuthoritative.
 */
namespace Physical
{
    public enum DismembermentResult : byte
    {
        Severed = 0,
        Disabled = 1,
        InvalidPart = 2,
        AlreadySevered = 3,
        InsufficientForce = 4,
        InvalidTool = 5,
        NotAuthoritative = 6
    }
}
