/*
 * Byte-sized cause of a dismemberment: applied force or a tool.
 */
namespace Physical
{
    public enum DismembermentCause : byte
    {
        Force = 0,
        Tool = 1
    }
}
