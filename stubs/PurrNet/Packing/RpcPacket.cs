// Replacement for PurrNet: the RPC packet carrying packed arguments (RPCPacket, BitData).
namespace PurrNet
{
    public struct RPCPacket
    {
        public Packing.BitData data;
    }
}

namespace PurrNet.Packing
{
    public struct BitData
    {
        public BitPacker packer;
    }
}
