/*
 * Registers the one RPC of BasicActor, PlayCollapseLandingObserversRpc, with PurrNet's Manifest
 * under index 0. Its signature comes from RPCSignature.Make, so PurrNet can look the RPC up by its
 * type and that index.
 */
namespace Actors.PurrNet.CodeGen.Manifest
{
    using Channel = global::PurrNet.Transports.Channel;
    using RPCSignature = global::PurrNet.RPCSignature;
    using Manifest = global::PurrNet.Manifest;
    using RPCType = global::PurrNet.RPCType;
    using GeneratedByILAttribute = global::PurrNet.Packing.GeneratedByILAttribute;

    /// <summary>
    /// Generated RPC manifest for Actors.BasicActor.
    /// Registers all RPC method signatures for this type.
    /// </summary>
    [GeneratedByIL, UnityEngine.Scripting.PreserveAttribute]
    public static class Actors_BasicActor_RPCManifest
    {
        /// <summary>
        /// Priority -1 matches every other registration here. Register only hands one signature to
        /// Manifest.RegisterRPC and keeps no state of its own.
        /// </summary>
        [global::PurrNet.Packing.RegisterPackersAttribute(-1)]
        public static void Register()
        {
            // PlayCollapseLandingObserversRpc
            Manifest.RegisterRPC(
                typeof(BasicActor),
                0,
                RPCSignature.Make(RPCType.ObserversRPC, Channel.ReliableOrdered, true, false, false, true, false, "PlayCollapseLandingObserversRpc", false, 5.00f, global::PurrNet.CompressionLevel.None, false, false, global::PurrNet.Transports.MTUBehaviour.Kick, false));
        }
    }
}
