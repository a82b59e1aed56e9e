// Replacement for Mosaic Feather Kit and Mosaic Input: only the names the code refers to.
namespace Mosaic.Feather.Kit
{
    public enum FeatherEmote
    {
        None
    }
}

namespace Mosaic.Input
{
    // The code imports this namespace without calling into it; this type only makes the namespace exist.
    internal static class InputNamespace
    {
    }
}
