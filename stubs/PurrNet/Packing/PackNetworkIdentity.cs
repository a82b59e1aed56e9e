// Replacement for PurrNet: packing of network identity references (PackNetworkIdentity).
namespace PurrNet
{
    public static class PackNetworkIdentity
    {
        /// <summary>T travels as a reference to the identity (a process-local handle, see ObjectHandles).</summary>
        public static void RegisterIdentity<T>() where T : UnityEngine.Object
        {
            Packing.Packer<T>.RegisterWriter(Packing.ObjectHandles.Write);
            Packing.Packer<T>.RegisterReader(Packing.ObjectHandles.Read);
        }
    }
}
