/*
 * Turns calls on InteractionController into PurrNet RPC traffic for the interaction system.
 * Requests go from client to server: begin, push, cancel, drop, charge, release, station exit,
 * slot press, quick stow and cycle. Replies go from server to one player: begin, cancel and
 * release results, interaction end, and placement. Each ServerRpc method packs its arguments into
 * a pooled BitPacker and sends them when this peer is not the server; on a server peer it fills in
 * RPCInfo and calls the matching _Original_N method directly. Each TargetRpc method always packs
 * and sends to the given PlayerID, and HandleRPCGenerated_0 shows the receiving side: validate,
 * read fields in send order, then dispatch.
 */
namespace Interaction
{
    public sealed partial class InteractionController : global::PurrNet.NetworkBehaviour
    {
        /// <summary>
        /// Asks the server to start an interaction with identity. It carries the world hit point
        /// and the sub-target's local hit point, the focus identity, the requested ray as origin
        /// plus direction, the client's actionId and the inputTick. The signature requires
        /// ownership and uses ReliableOrdered, the same channel as the cancel and release requests
        /// below.
        /// </summary>
        [global::UnityEngine.Scripting.PreserveAttribute]
        public void RequestBeginServerRpc(global::PurrNet.NetworkIdentity identity, InteractionChannel channel, global::UnityEngine.Vector3 hitPoint, ushort subTargetId, global::UnityEngine.Vector3 localHitPoint, global::PurrNet.NetworkIdentity focusIdentity, global::UnityEngine.Vector3 requestedOrigin, global::UnityEngine.Vector3 requestedDirection, uint actionId, double inputTick, global::PurrNet.RPCInfo info = default)
        {
            { global::PurrNet.Packing.BitPacker writer; global::PurrNet.RPCPacket packet; global::PurrNet.RPCSignature signature = global::PurrNet.RPCSignature.Make( type: global::PurrNet.RPCType.ServerRPC, channel: global::PurrNet.Transports.Channel.ReliableOrdered, runLocally: false, requireOwnership: true, bufferLast: false, requireServer: false, asyncRunImmediately: false, name: "RequestBeginServerRpc", hasCancellationToken: false, cancelAfterSeconds: 5f, compression: global::PurrNet.CompressionLevel.None, gatherMetrics: false, debugInternals: false, mtuBehaviour: default, errorOnSkippingOptimization: false ); if (!isServer) { writer = global::PurrNet.Modules.RPCModule.AllocStream( dontCacheStream: false ); packet = global::PurrNet.Modules.RPCModule.BuildRawRPC( id, sceneId, 8, writer );
                    { global::PurrNet.Packing.Packer<global::PurrNet.NetworkIdentity>.Write(writer, identity ); }
                    { global::PurrNet.Packing.Packer<InteractionChannel>.Write(writer, channel ); }
                    { global::PurrNet.Packing.Packer<global::UnityEngine.Vector3>.Write(writer, hitPoint ); }
                    { global::PurrNet.Packing.Packer<ushort>.Write(writer, subTargetId ); }
                    { global::PurrNet.Packing.Packer<global::UnityEngine.Vector3>.Write(writer, localHitPoint ); }
                    { global::PurrNet.Packing.Packer<global::PurrNet.NetworkIdentity>.Write(writer, focusIdentity ); }
                    { global::PurrNet.Packing.Packer<global::UnityEngine.Vector3>.Write(writer, requestedOrigin ); }
                    { global::PurrNet.Packing.Packer<global::UnityEngine.Vector3>.Write(writer, requestedDirection ); }
                    { global::PurrNet.Packing.Packer<uint>.Write(writer, actionId ); }
                    { global::PurrNet.Packing.Packer<double>.Write(writer, inputTick ); }
                    // Ten fields are written under id 8 in a fixed order: identity, channel,
                    // hitPoint, subTargetId, localHitPoint, focusIdentity, origin, direction,
                    // actionId, inputTick. The receiver must read the same types in exactly that
                    // order, so adding or reordering a parameter means changing both ends.
                    // PreProcessRpc gets packet.data by ref before SendRPC, FreeStream returns the
                    // pooled writer afterwards, and because runLocally is false the method returns
                    // here on every non-server peer.
                    global::PurrNet.Modules.RPCModule.PreProcessRpc( signature, ref writer, ref packet.data ); SendRPC( packet, signature ); global::PurrNet.Modules.RPCModule.FreeStream( writer ); if (!signature.runLocally) return; }
                // With runLocally false, this is reached only when isServer is true. No packet is
                // built; info is stamped with the signature, networkManager, localPlayerForced as
                // sender and asServer true, and RequestBeginServerRpc_Original_8 runs at once.
                // Both NetworkIdentity arguments pass through Packer.Copy, while the value-type
                // arguments go straight through.
                info.compileTimeSignature = signature; info.manager = networkManager; info.sender = base.localPlayerForced; info.asServer = true; RequestBeginServerRpc_Original_8( global::PurrNet.Packing.Packer.Copy<global::PurrNet.NetworkIdentity>(ref identity), channel, hitPoint, subTargetId, localHitPoint, global::PurrNet.Packing.Packer.Copy<global::PurrNet.NetworkIdentity>(ref focusIdentity), requestedOrigin, requestedDirection, actionId, inputTick, info ); }
        }

        /// <summary>
        /// Sent by the server to one player to answer the begin request tagged with actionId. It
        /// says whether the request was accepted and carries a dragAnchor point flagged by
        /// hasDragAnchor. requireServer is true, and the target is set through
        /// PlayerID.GetNullable(player).
        /// </summary>
        [global::UnityEngine.Scripting.PreserveAttribute]
        public void BeginResultTargetRpc(global::PurrNet.PlayerID player, uint actionId, bool accepted, bool hasDragAnchor, global::UnityEngine.Vector3 dragAnchor)
        {
            { global::PurrNet.Packing.BitPacker writer; global::PurrNet.RPCPacket packet; global::PurrNet.RPCSignature signature = global::PurrNet.RPCSignature.MakeWithTarget( type: global::PurrNet.RPCType.TargetRPC, channel: global::PurrNet.Transports.Channel.ReliableOrdered, runLocally: false, requireOwnership: false, bufferLast: false, requireServer: true, asyncRunImmediately: false, name: "BeginResultTargetRpc", hasCancellationToken: false, cancelAfterSeconds: 5f, compression: global::PurrNet.CompressionLevel.None, gatherMetrics: false, debugInternals: false, mtuBehaviour: default, errorOnSkippingOptimization: false, global::PurrNet.PlayerID.GetNullable(player), null, null ); writer = global::PurrNet.Modules.RPCModule.AllocStream( dontCacheStream: false ); packet = global::PurrNet.Modules.RPCModule.BuildRawRPC( id, sceneId, 9, writer );
                { global::PurrNet.Packing.Packer<uint>.Write(writer, actionId ); }
                { global::PurrNet.Packing.Packer<bool>.Write(writer, accepted ); }
                { global::PurrNet.Packing.Packer<bool>.Write(writer, hasDragAnchor ); }
                { global::PurrNet.Packing.Packer<global::UnityEngine.Vector3>.Write(writer, dragAnchor ); }
                // There is no isServer branch, unlike the ServerRpc wrappers. On every call the
                // stream is allocated and filled with actionId, accepted, hasDragAnchor and
                // dragAnchor, then processed, sent under id 9 and freed. dragAnchor is written
                // even when hasDragAnchor is false, so the receiver must look at the flag to know
                // whether the point means anything.
                global::PurrNet.Modules.RPCModule.PreProcessRpc( signature, ref writer, ref packet.data ); SendRPC( packet, signature ); global::PurrNet.Modules.RPCModule.FreeStream( writer ); if (!signature.runLocally) return;
                // Reached only when signature.runLocally is true; it passes both bool flags
                // through Packer.Copy into BeginResultTargetRpc_Original_9 for the same player.
                BeginResultTargetRpc_Original_9( player, actionId, global::PurrNet.Packing.Packer.Copy<bool>(ref accepted), global::PurrNet.Packing.Packer.Copy<bool>(ref hasDragAnchor), dragAnchor ); }
        }

        /// <summary>
        /// Sends a push against subTargetId of identity at localPoint. Unlike the other requests it
        /// uses the Unreliable channel, so a push can be dropped or arrive out of order. It carries
        /// no actionId or tick to tie it to an interaction.
        /// </summary>
        [global::UnityEngine.Scripting.PreserveAttribute]
        public void RequestPushServerRpc(global::PurrNet.NetworkIdentity identity, ushort subTargetId, global::UnityEngine.Vector3 localPoint, global::PurrNet.RPCInfo info = default)
        {
            { global::PurrNet.Packing.BitPacker writer; global::PurrNet.RPCPacket packet; global::PurrNet.RPCSignature signature = global::PurrNet.RPCSignature.Make( type: global::PurrNet.RPCType.ServerRPC, channel: global::PurrNet.Transports.Channel.Unreliable, runLocally: false, requireOwnership: true, bufferLast: false, requireServer: false, asyncRunImmediately: false, name: "RequestPushServerRpc", hasCancellationToken: false, cancelAfterSeconds: 5f, compression: global::PurrNet.CompressionLevel.None, gatherMetrics: false, debugInternals: false, mtuBehaviour: default, errorOnSkippingOptimization: false ); if (!isServer) { writer = global::PurrNet.Modules.RPCModule.AllocStream( dontCacheStream: false ); packet = global::PurrNet.Modules.RPCModule.BuildRawRPC( id, sceneId, 10, writer );
                    { global::PurrNet.Packing.Packer<global::PurrNet.NetworkIdentity>.Write(writer, identity ); }
                    { global::PurrNet.Packing.Packer<ushort>.Write(writer, subTargetId ); }
                    { global::PurrNet.Packing.Packer<global::UnityEngine.Vector3>.Write(writer, localPoint ); }
                    // The client path writes identity, subTargetId and localPoint under id 10,
                    // sends, frees the writer and returns, because runLocally is false.
                    global::PurrNet.Modules.RPCModule.PreProcessRpc( signature, ref writer, ref packet.data ); SendRPC( packet, signature ); global::PurrNet.Modules.RPCModule.FreeStream( writer ); if (!signature.runLocally) return; }
                // The server path stamps info and calls RequestPushServerRpc_Original_10 directly,
                // so on a server peer nothing crosses the Unreliable channel and no push is lost.
                info.compileTimeSignature = signature; info.manager = networkManager; info.sender = base.localPlayerForced; info.asServer = true; RequestPushServerRpc_Original_10( global::PurrNet.Packing.Packer.Copy<global::PurrNet.NetworkIdentity>(ref identity), subTargetId, localPoint, info ); }
        }

        /// <summary>
        /// Asks the server to cancel the interaction with identity for actionId at inputTick. The
        /// optional released, releaseOrigin and releaseDirection default to false and zero vectors.
        /// All six values are serialized even when released is false, so the receiver has to read
        /// released to know whether the ray was supplied.
        /// </summary>
        [global::UnityEngine.Scripting.PreserveAttribute]
        public void RequestCancelServerRpc(global::PurrNet.NetworkIdentity identity, uint actionId, double inputTick, bool released = false, global::UnityEngine.Vector3 releaseOrigin = default, global::UnityEngine.Vector3 releaseDirection = default, global::PurrNet.RPCInfo info = default)
        {
            { global::PurrNet.Packing.BitPacker writer; global::PurrNet.RPCPacket packet; global::PurrNet.RPCSignature signature = global::PurrNet.RPCSignature.Make( type: global::PurrNet.RPCType.ServerRPC, channel: global::PurrNet.Transports.Channel.ReliableOrdered, runLocally: false, requireOwnership: true, bufferLast: false, requireServer: false, asyncRunImmediately: false, name: "RequestCancelServerRpc", hasCancellationToken: false, cancelAfterSeconds: 5f, compression: global::PurrNet.CompressionLevel.None, gatherMetrics: false, debugInternals: false, mtuBehaviour: default, errorOnSkippingOptimization: false ); if (!isServer) { writer = global::PurrNet.Modules.RPCModule.AllocStream( dontCacheStream: false ); packet = global::PurrNet.Modules.RPCModule.BuildRawRPC( id, sceneId, 11, writer );
                    { global::PurrNet.Packing.Packer<global::PurrNet.NetworkIdentity>.Write(writer, identity ); }
                    { global::PurrNet.Packing.Packer<uint>.Write(writer, actionId ); }
                    { global::PurrNet.Packing.Packer<double>.Write(writer, inputTick ); }
                    { global::PurrNet.Packing.Packer<bool>.Write(writer, released ); }
                    { global::PurrNet.Packing.Packer<global::UnityEngine.Vector3>.Write(writer, releaseOrigin ); }
                    { global::PurrNet.Packing.Packer<global::UnityEngine.Vector3>.Write(writer, releaseDirection ); }
                    // Writes identity, actionId, inputTick, released, releaseOrigin and
                    // releaseDirection under id 11, then returns after the send on a non-server
                    // peer.
                    global::PurrNet.Modules.RPCModule.PreProcessRpc( signature, ref writer, ref packet.data ); SendRPC( packet, signature ); global::PurrNet.Modules.RPCModule.FreeStream( writer ); if (!signature.runLocally) return; }
                // On a server peer the call goes straight to RequestCancelServerRpc_Original_11,
                // with info stamped as sent by localPlayerForced. identity and released pass
                // through Packer.Copy; the tick and vectors go directly.
                info.compileTimeSignature = signature; info.manager = networkManager; info.sender = base.localPlayerForced; info.asServer = true; RequestCancelServerRpc_Original_11( global::PurrNet.Packing.Packer.Copy<global::PurrNet.NetworkIdentity>(ref identity), actionId, inputTick, global::PurrNet.Packing.Packer.Copy<bool>(ref released), releaseOrigin, releaseDirection, info ); }
        }

        /// <summary>
        /// Tells one player whether the server accepted its cancel, keyed by both identity and
        /// actionId, over ReliableOrdered. requireServer is set in the signature.
        /// </summary>
        [global::UnityEngine.Scripting.PreserveAttribute]
        public void CancelResultTargetRpc(global::PurrNet.PlayerID player, global::PurrNet.NetworkIdentity identity, uint actionId, bool accepted)
        {
            { global::PurrNet.Packing.BitPacker writer; global::PurrNet.RPCPacket packet; global::PurrNet.RPCSignature signature = global::PurrNet.RPCSignature.MakeWithTarget( type: global::PurrNet.RPCType.TargetRPC, channel: global::PurrNet.Transports.Channel.ReliableOrdered, runLocally: false, requireOwnership: false, bufferLast: false, requireServer: true, asyncRunImmediately: false, name: "CancelResultTargetRpc", hasCancellationToken: false, cancelAfterSeconds: 5f, compression: global::PurrNet.CompressionLevel.None, gatherMetrics: false, debugInternals: false, mtuBehaviour: default, errorOnSkippingOptimization: false, global::PurrNet.PlayerID.GetNullable(player), null, null ); writer = global::PurrNet.Modules.RPCModule.AllocStream( dontCacheStream: false ); packet = global::PurrNet.Modules.RPCModule.BuildRawRPC( id, sceneId, 12, writer );
                { global::PurrNet.Packing.Packer<global::PurrNet.NetworkIdentity>.Write(writer, identity ); }
                { global::PurrNet.Packing.Packer<uint>.Write(writer, actionId ); }
                { global::PurrNet.Packing.Packer<bool>.Write(writer, accepted ); }
                // Always packs identity, actionId and accepted under id 12 and sends; it then
                // returns because runLocally is false.
                global::PurrNet.Modules.RPCModule.PreProcessRpc( signature, ref writer, ref packet.data ); SendRPC( packet, signature ); global::PurrNet.Modules.RPCModule.FreeStream( writer ); if (!signature.runLocally) return;
                // Reached only when signature.runLocally is true; identity and accepted pass
                // through Packer.Copy into CancelResultTargetRpc_Original_12.
                CancelResultTargetRpc_Original_12( player, global::PurrNet.Packing.Packer.Copy<global::PurrNet.NetworkIdentity>(ref identity), actionId, global::PurrNet.Packing.Packer.Copy<bool>(ref accepted) ); }
        }

        /// <summary>
        /// Asks to drop the item identified by identity, tagged with actionId. Unlike the release
        /// request it carries no ray, tick or held time.
        /// </summary>
        [global::UnityEngine.Scripting.PreserveAttribute]
        public void RequestDropItemServerRpc(global::PurrNet.NetworkIdentity identity, uint actionId, global::PurrNet.RPCInfo info = default)
        {
            { global::PurrNet.Packing.BitPacker writer; global::PurrNet.RPCPacket packet; global::PurrNet.RPCSignature signature = global::PurrNet.RPCSignature.Make( type: global::PurrNet.RPCType.ServerRPC, channel: global::PurrNet.Transports.Channel.ReliableOrdered, runLocally: false, requireOwnership: true, bufferLast: false, requireServer: false, asyncRunImmediately: false, name: "RequestDropItemServerRpc", hasCancellationToken: false, cancelAfterSeconds: 5f, compression: global::PurrNet.CompressionLevel.None, gatherMetrics: false, debugInternals: false, mtuBehaviour: default, errorOnSkippingOptimization: false ); if (!isServer) { writer = global::PurrNet.Modules.RPCModule.AllocStream( dontCacheStream: false ); packet = global::PurrNet.Modules.RPCModule.BuildRawRPC( id, sceneId, 13, writer );
                    { global::PurrNet.Packing.Packer<global::PurrNet.NetworkIdentity>.Write(writer, identity ); }
                    { global::PurrNet.Packing.Packer<uint>.Write(writer, actionId ); }
                    // The client path writes two fields, identity then actionId, under id 13, and
                    // returns after the send.
                    global::PurrNet.Modules.RPCModule.PreProcessRpc( signature, ref writer, ref packet.data ); SendRPC( packet, signature ); global::PurrNet.Modules.RPCModule.FreeStream( writer ); if (!signature.runLocally) return; }
                // On a server peer, RequestDropItemServerRpc_Original_13 runs immediately with
                // info marked asServer and sent by localPlayerForced.
                info.compileTimeSignature = signature; info.manager = networkManager; info.sender = base.localPlayerForced; info.asServer = true; RequestDropItemServerRpc_Original_13( global::PurrNet.Packing.Packer.Copy<global::PurrNet.NetworkIdentity>(ref identity), actionId, info ); }
        }

        /// <summary>
        /// Reports the start of a release charge for identity with actionId and the inputTick it
        /// began on. The release itself is a separate message, RequestReleaseItemServerRpc.
        /// </summary>
        [global::UnityEngine.Scripting.PreserveAttribute]
        public void RequestBeginReleaseChargeServerRpc(global::PurrNet.NetworkIdentity identity, uint actionId, double inputTick, global::PurrNet.RPCInfo info = default)
        {
            { global::PurrNet.Packing.BitPacker writer; global::PurrNet.RPCPacket packet; global::PurrNet.RPCSignature signature = global::PurrNet.RPCSignature.Make( type: global::PurrNet.RPCType.ServerRPC, channel: global::PurrNet.Transports.Channel.ReliableOrdered, runLocally: false, requireOwnership: true, bufferLast: false, requireServer: false, asyncRunImmediately: false, name: "RequestBeginReleaseChargeServerRpc", hasCancellationToken: false, cancelAfterSeconds: 5f, compression: global::PurrNet.CompressionLevel.None, gatherMetrics: false, debugInternals: false, mtuBehaviour: default, errorOnSkippingOptimization: false ); if (!isServer) { writer = global::PurrNet.Modules.RPCModule.AllocStream( dontCacheStream: false ); packet = global::PurrNet.Modules.RPCModule.BuildRawRPC( id, sceneId, 14, writer );
                    { global::PurrNet.Packing.Packer<global::PurrNet.NetworkIdentity>.Write(writer, identity ); }
                    { global::PurrNet.Packing.Packer<uint>.Write(writer, actionId ); }
                    { global::PurrNet.Packing.Packer<double>.Write(writer, inputTick ); }
                    // Writes identity, actionId and inputTick under id 14, following the same
                    // send, free and return sequence as the other requests.
                    global::PurrNet.Modules.RPCModule.PreProcessRpc( signature, ref writer, ref packet.data ); SendRPC( packet, signature ); global::PurrNet.Modules.RPCModule.FreeStream( writer ); if (!signature.runLocally) return; }
                // The server path passes identity through Packer.Copy and calls
                // RequestBeginReleaseChargeServerRpc_Original_14 with the stamped info.
                info.compileTimeSignature = signature; info.manager = networkManager; info.sender = base.localPlayerForced; info.asServer = true; RequestBeginReleaseChargeServerRpc_Original_14( global::PurrNet.Packing.Packer.Copy<global::PurrNet.NetworkIdentity>(ref identity), actionId, inputTick, info ); }
        }

        /// <summary>
        /// Sends the release of a held item with the requested ray, actionId, inputTick,
        /// requestedHeldSeconds as a float, and legacyTapDrop, which defaults to false. These are
        /// the values the client sends; what the server accepts from them is decided in
        /// RequestReleaseItemServerRpc_Original_15.
        /// </summary>
        [global::UnityEngine.Scripting.PreserveAttribute]
        public void RequestReleaseItemServerRpc(global::PurrNet.NetworkIdentity identity, global::UnityEngine.Vector3 requestedOrigin, global::UnityEngine.Vector3 requestedDirection, uint actionId, double inputTick, float requestedHeldSeconds, bool legacyTapDrop = false, global::PurrNet.RPCInfo info = default)
        {
            { global::PurrNet.Packing.BitPacker writer; global::PurrNet.RPCPacket packet; global::PurrNet.RPCSignature signature = global::PurrNet.RPCSignature.Make( type: global::PurrNet.RPCType.ServerRPC, channel: global::PurrNet.Transports.Channel.ReliableOrdered, runLocally: false, requireOwnership: true, bufferLast: false, requireServer: false, asyncRunImmediately: false, name: "RequestReleaseItemServerRpc", hasCancellationToken: false, cancelAfterSeconds: 5f, compression: global::PurrNet.CompressionLevel.None, gatherMetrics: false, debugInternals: false, mtuBehaviour: default, errorOnSkippingOptimization: false ); if (!isServer) { writer = global::PurrNet.Modules.RPCModule.AllocStream( dontCacheStream: false ); packet = global::PurrNet.Modules.RPCModule.BuildRawRPC( id, sceneId, 15, writer );
                    { global::PurrNet.Packing.Packer<global::PurrNet.NetworkIdentity>.Write(writer, identity ); }
                    { global::PurrNet.Packing.Packer<global::UnityEngine.Vector3>.Write(writer, requestedOrigin ); }
                    { global::PurrNet.Packing.Packer<global::UnityEngine.Vector3>.Write(writer, requestedDirection ); }
                    { global::PurrNet.Packing.Packer<uint>.Write(writer, actionId ); }
                    { global::PurrNet.Packing.Packer<double>.Write(writer, inputTick ); }
                    { global::PurrNet.Packing.Packer<float>.Write(writer, requestedHeldSeconds ); }
                    { global::PurrNet.Packing.Packer<bool>.Write(writer, legacyTapDrop ); }
                    // Seven fields are written in parameter order under id 15. legacyTapDrop is
                    // always serialized, even when left at its default.
                    global::PurrNet.Modules.RPCModule.PreProcessRpc( signature, ref writer, ref packet.data ); SendRPC( packet, signature ); global::PurrNet.Modules.RPCModule.FreeStream( writer ); if (!signature.runLocally) return; }
                // On a server peer, identity and legacyTapDrop pass through Packer.Copy, while the
                // vectors, id, tick and seconds go directly to
                // RequestReleaseItemServerRpc_Original_15.
                info.compileTimeSignature = signature; info.manager = networkManager; info.sender = base.localPlayerForced; info.asServer = true; RequestReleaseItemServerRpc_Original_15( global::PurrNet.Packing.Packer.Copy<global::PurrNet.NetworkIdentity>(ref identity), requestedOrigin, requestedDirection, actionId, inputTick, requestedHeldSeconds, global::PurrNet.Packing.Packer.Copy<bool>(ref legacyTapDrop), info ); }
        }

        /// <summary>
        /// Answers a release request to one player, keyed by identity and actionId. It carries two
        /// flags: accepted and thrown.
        /// </summary>
        [global::UnityEngine.Scripting.PreserveAttribute]
        public void ReleaseResultTargetRpc(global::PurrNet.PlayerID player, global::PurrNet.NetworkIdentity identity, uint actionId, bool accepted, bool thrown)
        {
            { global::PurrNet.Packing.BitPacker writer; global::PurrNet.RPCPacket packet; global::PurrNet.RPCSignature signature = global::PurrNet.RPCSignature.MakeWithTarget( type: global::PurrNet.RPCType.TargetRPC, channel: global::PurrNet.Transports.Channel.ReliableOrdered, runLocally: false, requireOwnership: false, bufferLast: false, requireServer: true, asyncRunImmediately: false, name: "ReleaseResultTargetRpc", hasCancellationToken: false, cancelAfterSeconds: 5f, compression: global::PurrNet.CompressionLevel.None, gatherMetrics: false, debugInternals: false, mtuBehaviour: default, errorOnSkippingOptimization: false, global::PurrNet.PlayerID.GetNullable(player), null, null ); writer = global::PurrNet.Modules.RPCModule.AllocStream( dontCacheStream: false ); packet = global::PurrNet.Modules.RPCModule.BuildRawRPC( id, sceneId, 16, writer );
                { global::PurrNet.Packing.Packer<global::PurrNet.NetworkIdentity>.Write(writer, identity ); }
                { global::PurrNet.Packing.Packer<uint>.Write(writer, actionId ); }
                { global::PurrNet.Packing.Packer<bool>.Write(writer, accepted ); }
                { global::PurrNet.Packing.Packer<bool>.Write(writer, thrown ); }
                // Sends identity, actionId, accepted and thrown under id 16 on every call, with no
                // isServer check.
                global::PurrNet.Modules.RPCModule.PreProcessRpc( signature, ref writer, ref packet.data ); SendRPC( packet, signature ); global::PurrNet.Modules.RPCModule.FreeStream( writer ); if (!signature.runLocally) return;
                // Reached only when signature.runLocally is true; both flags pass through
                // Packer.Copy into ReleaseResultTargetRpc_Original_16.
                ReleaseResultTargetRpc_Original_16( player, global::PurrNet.Packing.Packer.Copy<global::PurrNet.NetworkIdentity>(ref identity), actionId, global::PurrNet.Packing.Packer.Copy<bool>(ref accepted), global::PurrNet.Packing.Packer.Copy<bool>(ref thrown) ); }
        }

        /// <summary>
        /// Has no arguments, so the handler's only input is info, in particular its sender.
        /// </summary>
        [global::UnityEngine.Scripting.PreserveAttribute]
        public void RequestExitStationServerRpc(global::PurrNet.RPCInfo info = default)
        {
            { global::PurrNet.Packing.BitPacker writer; global::PurrNet.RPCPacket packet; global::PurrNet.RPCSignature signature = global::PurrNet.RPCSignature.Make( type: global::PurrNet.RPCType.ServerRPC, channel: global::PurrNet.Transports.Channel.ReliableOrdered, runLocally: false, requireOwnership: true, bufferLast: false, requireServer: false, asyncRunImmediately: false, name: "RequestExitStationServerRpc", hasCancellationToken: false, cancelAfterSeconds: 5f, compression: global::PurrNet.CompressionLevel.None, gatherMetrics: false, debugInternals: false, mtuBehaviour: default, errorOnSkippingOptimization: false ); if (!isServer) { writer = global::PurrNet.Modules.RPCModule.AllocStream( dontCacheStream: false ); packet = global::PurrNet.Modules.RPCModule.BuildRawRPC( id, sceneId, 17, writer );
                    // Nothing is written between BuildRawRPC for id 17 and PreProcessRpc, so the
                    // packet body holds only what BuildRawRPC puts there.
                    global::PurrNet.Modules.RPCModule.PreProcessRpc( signature, ref writer, ref packet.data ); SendRPC( packet, signature ); global::PurrNet.Modules.RPCModule.FreeStream( writer ); if (!signature.runLocally) return; }
                // On a server peer, info.sender is set to localPlayerForced, and info is the only
                // argument RequestExitStationServerRpc_Original_17 receives.
                info.compileTimeSignature = signature; info.manager = networkManager; info.sender = base.localPlayerForced; info.asServer = true; RequestExitStationServerRpc_Original_17( info ); }
        }

        /// <summary>
        /// Notifies one player that the interaction with identity under actionId has ended.
        /// completed tells the receiver whether it finished.
        /// </summary>
        [global::UnityEngine.Scripting.PreserveAttribute]
        public void InteractionEndedTargetRpc(global::PurrNet.PlayerID player, global::PurrNet.NetworkIdentity identity, bool completed, uint actionId)
        {
            { global::PurrNet.Packing.BitPacker writer; global::PurrNet.RPCPacket packet; global::PurrNet.RPCSignature signature = global::PurrNet.RPCSignature.MakeWithTarget( type: global::PurrNet.RPCType.TargetRPC, channel: global::PurrNet.Transports.Channel.ReliableOrdered, runLocally: false, requireOwnership: false, bufferLast: false, requireServer: true, asyncRunImmediately: false, name: "InteractionEndedTargetRpc", hasCancellationToken: false, cancelAfterSeconds: 5f, compression: global::PurrNet.CompressionLevel.None, gatherMetrics: false, debugInternals: false, mtuBehaviour: default, errorOnSkippingOptimization: false, global::PurrNet.PlayerID.GetNullable(player), null, null ); writer = global::PurrNet.Modules.RPCModule.AllocStream( dontCacheStream: false ); packet = global::PurrNet.Modules.RPCModule.BuildRawRPC( id, sceneId, 18, writer );
                { global::PurrNet.Packing.Packer<global::PurrNet.NetworkIdentity>.Write(writer, identity ); }
                { global::PurrNet.Packing.Packer<bool>.Write(writer, completed ); }
                { global::PurrNet.Packing.Packer<uint>.Write(writer, actionId ); }
                // Writes identity, completed, actionId under id 18. Here actionId comes last,
                // unlike the other result messages, so a reader modelled on them would misread
                // this stream.
                global::PurrNet.Modules.RPCModule.PreProcessRpc( signature, ref writer, ref packet.data ); SendRPC( packet, signature ); global::PurrNet.Modules.RPCModule.FreeStream( writer ); if (!signature.runLocally) return;
                // Reached only when signature.runLocally is true; identity and completed pass
                // through Packer.Copy into InteractionEndedTargetRpc_Original_18.
                InteractionEndedTargetRpc_Original_18( player, global::PurrNet.Packing.Packer.Copy<global::PurrNet.NetworkIdentity>(ref identity), global::PurrNet.Packing.Packer.Copy<bool>(ref completed), actionId ); }
        }

        /// <summary>
        /// Sends a single byte slot, so its value is limited to 0–255 by the type alone. Any check
        /// against the actual number of slots happens in the handler.
        /// </summary>
        [global::UnityEngine.Scripting.PreserveAttribute]
        public void RequestSlotPressServerRpc(byte slot, global::PurrNet.RPCInfo info = default)
        {
            { global::PurrNet.Packing.BitPacker writer; global::PurrNet.RPCPacket packet; global::PurrNet.RPCSignature signature = global::PurrNet.RPCSignature.Make( type: global::PurrNet.RPCType.ServerRPC, channel: global::PurrNet.Transports.Channel.ReliableOrdered, runLocally: false, requireOwnership: true, bufferLast: false, requireServer: false, asyncRunImmediately: false, name: "RequestSlotPressServerRpc", hasCancellationToken: false, cancelAfterSeconds: 5f, compression: global::PurrNet.CompressionLevel.None, gatherMetrics: false, debugInternals: false, mtuBehaviour: default, errorOnSkippingOptimization: false ); if (!isServer) { writer = global::PurrNet.Modules.RPCModule.AllocStream( dontCacheStream: false ); packet = global::PurrNet.Modules.RPCModule.BuildRawRPC( id, sceneId, 19, writer );
                    { global::PurrNet.Packing.Packer<byte>.Write(writer, slot ); }
                    // The client path writes the one byte under id 19 and returns after the send.
                    global::PurrNet.Modules.RPCModule.PreProcessRpc( signature, ref writer, ref packet.data ); SendRPC( packet, signature ); global::PurrNet.Modules.RPCModule.FreeStream( writer ); if (!signature.runLocally) return; }
                // The server path hands slot and the stamped info straight to
                // RequestSlotPressServerRpc_Original_19.
                info.compileTimeSignature = signature; info.manager = networkManager; info.sender = base.localPlayerForced; info.asServer = true; RequestSlotPressServerRpc_Original_19( slot, info ); }
        }

        /// <summary>
        /// Another request with no arguments, id 20; the handler receives only info.
        /// </summary>
        [global::UnityEngine.Scripting.PreserveAttribute]
        public void RequestQuickStowServerRpc(global::PurrNet.RPCInfo info = default)
        {
            { global::PurrNet.Packing.BitPacker writer; global::PurrNet.RPCPacket packet; global::PurrNet.RPCSignature signature = global::PurrNet.RPCSignature.Make( type: global::PurrNet.RPCType.ServerRPC, channel: global::PurrNet.Transports.Channel.ReliableOrdered, runLocally: false, requireOwnership: true, bufferLast: false, requireServer: false, asyncRunImmediately: false, name: "RequestQuickStowServerRpc", hasCancellationToken: false, cancelAfterSeconds: 5f, compression: global::PurrNet.CompressionLevel.None, gatherMetrics: false, debugInternals: false, mtuBehaviour: default, errorOnSkippingOptimization: false ); if (!isServer) { writer = global::PurrNet.Modules.RPCModule.AllocStream( dontCacheStream: false ); packet = global::PurrNet.Modules.RPCModule.BuildRawRPC( id, sceneId, 20, writer );
                    // Same allocate, process, send and free sequence with an empty body; it
                    // returns because runLocally is false.
                    global::PurrNet.Modules.RPCModule.PreProcessRpc( signature, ref writer, ref packet.data ); SendRPC( packet, signature ); global::PurrNet.Modules.RPCModule.FreeStream( writer ); if (!signature.runLocally) return; }
                // On a server peer, RequestQuickStowServerRpc_Original_20 runs with info marked
                // asServer and sent by localPlayerForced.
                info.compileTimeSignature = signature; info.manager = networkManager; info.sender = base.localPlayerForced; info.asServer = true; RequestQuickStowServerRpc_Original_20( info ); }
        }

        /// <summary>
        /// Sends direction as an sbyte, which allows negative values in the range −128 to 127.
        /// </summary>
        [global::UnityEngine.Scripting.PreserveAttribute]
        public void RequestCycleServerRpc(sbyte direction, global::PurrNet.RPCInfo info = default)
        {
            { global::PurrNet.Packing.BitPacker writer; global::PurrNet.RPCPacket packet; global::PurrNet.RPCSignature signature = global::PurrNet.RPCSignature.Make( type: global::PurrNet.RPCType.ServerRPC, channel: global::PurrNet.Transports.Channel.ReliableOrdered, runLocally: false, requireOwnership: true, bufferLast: false, requireServer: false, asyncRunImmediately: false, name: "RequestCycleServerRpc", hasCancellationToken: false, cancelAfterSeconds: 5f, compression: global::PurrNet.CompressionLevel.None, gatherMetrics: false, debugInternals: false, mtuBehaviour: default, errorOnSkippingOptimization: false ); if (!isServer) { writer = global::PurrNet.Modules.RPCModule.AllocStream( dontCacheStream: false ); packet = global::PurrNet.Modules.RPCModule.BuildRawRPC( id, sceneId, 21, writer );
                    { global::PurrNet.Packing.Packer<sbyte>.Write(writer, direction ); }
                    // The client path writes direction under id 21 and returns after the send.
                    global::PurrNet.Modules.RPCModule.PreProcessRpc( signature, ref writer, ref packet.data ); SendRPC( packet, signature ); global::PurrNet.Modules.RPCModule.FreeStream( writer ); if (!signature.runLocally) return; }
                // The server path calls RequestCycleServerRpc_Original_21 directly with direction
                // and the stamped info.
                info.compileTimeSignature = signature; info.manager = networkManager; info.sender = base.localPlayerForced; info.asServer = true; RequestCycleServerRpc_Original_21( direction, info ); }
        }

        /// <summary>
        /// Sends one player a position, a rotation and a preserveView flag over ReliableOrdered,
        /// with requireServer set.
        /// </summary>
        [global::UnityEngine.Scripting.PreserveAttribute]
        public void PlaceAtTargetRpc(global::PurrNet.PlayerID player, global::UnityEngine.Vector3 position, global::UnityEngine.Quaternion rotation, bool preserveView)
        {
            { global::PurrNet.Packing.BitPacker writer; global::PurrNet.RPCPacket packet; global::PurrNet.RPCSignature signature = global::PurrNet.RPCSignature.MakeWithTarget( type: global::PurrNet.RPCType.TargetRPC, channel: global::PurrNet.Transports.Channel.ReliableOrdered, runLocally: false, requireOwnership: false, bufferLast: false, requireServer: true, asyncRunImmediately: false, name: "PlaceAtTargetRpc", hasCancellationToken: false, cancelAfterSeconds: 5f, compression: global::PurrNet.CompressionLevel.None, gatherMetrics: false, debugInternals: false, mtuBehaviour: default, errorOnSkippingOptimization: false, global::PurrNet.PlayerID.GetNullable(player), null, null ); writer = global::PurrNet.Modules.RPCModule.AllocStream( dontCacheStream: false ); packet = global::PurrNet.Modules.RPCModule.BuildRawRPC( id, sceneId, 22, writer );
                { global::PurrNet.Packing.Packer<global::UnityEngine.Vector3>.Write(writer, position ); }
                { global::PurrNet.Packing.Packer<global::UnityEngine.Quaternion>.Write(writer, rotation ); }
                { global::PurrNet.Packing.Packer<bool>.Write(writer, preserveView ); }
                // Writes position, rotation and preserveView under id 22 and sends on every call.
                global::PurrNet.Modules.RPCModule.PreProcessRpc( signature, ref writer, ref packet.data ); SendRPC( packet, signature ); global::PurrNet.Modules.RPCModule.FreeStream( writer ); if (!signature.runLocally) return;
                // Reached only when signature.runLocally is true; position and rotation go
                // directly to PlaceAtTargetRpc_Original_22, and preserveView goes through
                // Packer.Copy.
                PlaceAtTargetRpc_Original_22( player, position, rotation, global::PurrNet.Packing.Packer.Copy<bool>(ref preserveView) ); }
        }

        /// <summary>
        /// Receives RequestDragAnchorServerRpc. It rebuilds that RPC's signature, unwraps the
        /// packet data and checks it with ValidateReceivingRPC. Only after that check does it read
        /// five fields and dispatch to RequestDragAnchorServerRpc_Original_0.
        /// </summary>
        [global::UnityEngine.Scripting.PreserveAttribute]
        public void HandleRPCGenerated_0(global::PurrNet.RPCPacket packet, global::PurrNet.RPCInfo info, bool asServer)
        {
            // The signature comes from this method's own settings, not from the packet, and is
            // stored in info before validation. ValidateReceivingRPC therefore judges the packet
            // as a ServerRPC on Unreliable with requireOwnership true.
            info.compileTimeSignature = global::PurrNet.RPCSignature.Make( type: global::PurrNet.RPCType.ServerRPC, channel: global::PurrNet.Transports.Channel.Unreliable, runLocally: false, requireOwnership: true, bufferLast: false, requireServer: false, asyncRunImmediately: false, name: "RequestDragAnchorServerRpc", hasCancellationToken: false, cancelAfterSeconds: 5f, compression: global::PurrNet.CompressionLevel.None, gatherMetrics: false, debugInternals: false, mtuBehaviour: default, errorOnSkippingOptimization: false );
            // PostProcessRpc receives info and the packet data by ref before any read, just as the
            // senders above call PreProcessRpc before SendRPC. The reader is taken from the data
            // it leaves behind.
            global::PurrNet.Packing.BitData data = packet.data; global::PurrNet.Modules.RPCModule.PostProcessRpc( info, ref data ); global::PurrNet.Packing.BitPacker reader = data.packer;
            // All locals start at default, so they exist even when validation fails; in that case
            // none of them is read or used.
            uint actionId = default; global::UnityEngine.Vector3 localAnchor = default; float anchorDistance = default; global::UnityEngine.Vector3 requestedOrigin = default; float requestedTimestamp = default;
            // Validation gets info, the signature, the packet, asServer, 0u and false. If it
            // returns false, the method ends without reading the stream or calling the handler, so
            // a rejected packet has no effect here.
            if (ValidateReceivingRPC<global::PurrNet.RPCPacket>( info, info.compileTimeSignature, packet, asServer, 0u, false ))
            {
                { global::PurrNet.Packing.Packer<uint>.Read(reader, ref actionId ); }
                { global::PurrNet.Packing.Packer<global::UnityEngine.Vector3>.Read(reader, ref localAnchor ); }
                { global::PurrNet.Packing.Packer<float>.Read(reader, ref anchorDistance ); }
                { global::PurrNet.Packing.Packer<global::UnityEngine.Vector3>.Read(reader, ref requestedOrigin ); }
                { global::PurrNet.Packing.Packer<float>.Read(reader, ref requestedTimestamp ); }
                // Fields are read as actionId, localAnchor, anchorDistance, requestedOrigin,
                // requestedTimestamp, and the sender must write them in that order. info goes
                // along so RequestDragAnchorServerRpc_Original_0 can see who sent the request.
                RequestDragAnchorServerRpc_Original_0( actionId, localAnchor, anchorDistance, requestedOrigin, requestedTimestamp, info );
            }
        }
    }
}
