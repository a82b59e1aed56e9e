// Replacement for PurrNet: the RPC packet type (RPCPacket).
namespace PurrNet
{
    public struct RPCPacket
    {
    }
}
