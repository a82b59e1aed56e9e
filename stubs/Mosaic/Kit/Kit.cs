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

// Replacement for the package container namespace that SceneFlow imports without using a member of it.
namespace DotNetPackageContainer { internal static class NamespaceAnchor { } }
