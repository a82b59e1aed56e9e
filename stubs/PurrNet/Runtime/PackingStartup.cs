// Replacement for PurrNet: the start-up hook that runs every [RegisterPackers] method before the network starts.
namespace PurrNet
{
    internal static class PackingStartup
    {
        internal static void EnsureRegistered() => Packing.PackerRegistry.CallAllRegisters();
    }
}
