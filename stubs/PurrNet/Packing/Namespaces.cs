// Replacement for PurrNet: namespaces that the generated code imports without using any member from them.
namespace PurrNet.Logging { internal static class PackingNamespaceAnchor { } }
namespace PurrNet.Pooling { internal static class PackingNamespaceAnchor { } }
namespace PurrNet.Categories { internal static class PackingNamespaceAnchor { } }
