/*
 * Flag set of cleanable surfaces, where Any (3) is Floor plus Wall, and the mess kinds.
 */
using System;

namespace DwarfInn
{
    [Flags]
    public enum CleanSurface : byte
    {
        None = 0,
        Floor = 1,
        Wall = 2,
        Any = 3
    }
    public enum CleanableKind : byte
    {
        Dirt = 0,
        Blood = 1
    }
}
