/*
 * Each handler here takes one incoming RPC packet for InteractionController and turns it into a
 * call to the matching _Original_ method. The steps always run in the same order. First the
 * handler stores a signature on the RPCInfo. Then RPCModule.PostProcessRpc processes the payload,
 * and ValidateReceivingRPC decides whether the call goes ahead. Only after that are the arguments
 * read from the BitPacker, one after another, in a fixed order. Server RPCs hand the RPCInfo on to
 * their target method. Target RPCs pass the local player as the target and pass no RPCInfo.
 */
using System.Runtime.CompilerServices;
using PurrNet.Modules;
using Physical;
using PurrNet;
using PurrNet.Packing;
using PurrNet.Transports;
using UnityEngine;
using UnityEngine.Scripting;

namespace Interaction
{
    public sealed partial class InteractionController : NetworkBehaviour
    {
        /// <summary>
        /// Preserve keeps Unity's managed code stripping from removing this method, which nothing
        /// in this file calls directly; every handler below carries it for the same reason.
        /// </summary>
        [Preserve]
        public void HandleRPCGenerated_1(RPCPacket packet, RPCInfo info, bool asServer)
        {
            // The signature is built again on every receipt and written into info before
            // validation, so ValidateReceivingRPC checks this packet against a server RPC on the
            // reliable ordered channel under this exact name.
            info.compileTimeSignature = RPCSignature.Make(RPCType.ServerRpc, Channel.ReliableOrdered, false, true, false, false, false, "RequestActionViewServerRpc", false, 5f, CompressionLevel.None, false, false, MTUBehaviour.None, false);
            BitData data = packet.data;
            // PostProcessRpc takes data by ref and may change it; the packer is fetched only after
            // this call, so every read below sees the processed payload.
            RPCModule.PostProcessRpc(info, ref data);
            BitPacker packer = data.packer;
            // Arguments start at their default values, but they are used only if validation
            // passes, so a rejected packet never reaches the target method.
            double yaw = default;
            // When validation fails, nothing is read from the packer and the handler simply
            // returns.
            if (this.ValidateReceivingRPC(info, info.compileTimeSignature, packet, asServer, 0u, false))
            {
                // A single double is the whole payload; the sender must write exactly one double
                // in this position.
                Packer<double>.Read(packer, ref yaw);
                RPCInfo rpcInfo = info;
                RequestActionViewServerRpc_Original_1(yaw, rpcInfo);
            }
        }
        [Preserve]
        public void HandleRPCGenerated_2(RPCPacket packet, RPCInfo info, bool asServer)
        {
            // Same pattern as the first handler, under the name BeginCarriedReleaseServerRpc and
            // on the reliable ordered channel.
            info.compileTimeSignature = RPCSignature.Make(RPCType.ServerRpc, Channel.ReliableOrdered, false, true, false, false, false, "BeginCarriedReleaseServerRpc", false, 5f, CompressionLevel.None, false, false, MTUBehaviour.None, false);
            BitData data = packet.data;
            RPCModule.PostProcessRpc(info, ref data);
            BitPacker packer = data.packer;
            RagdollHandle handle = default;
            if (this.ValidateReceivingRPC(info, info.compileTimeSignature, packet, asServer, 0u, false))
            {
                // RagdollHandle is read through its own Packer specialisation, so its wire layout
                // is set by that packer and not by this method.
                Packer<RagdollHandle>.Read(packer, ref handle);
                RPCInfo rpcInfo = info;
                BeginCarriedReleaseServerRpc_Original_2(handle, rpcInfo);
            }
        }
        [Preserve]
        public void HandleRPCGenerated_3(RPCPacket packet, RPCInfo info, bool asServer)
        {
            // The reliable ordered channel means this release request is neither dropped nor
            // reordered relative to the other reliable calls in this controller.
            info.compileTimeSignature = RPCSignature.Make(RPCType.ServerRpc, Channel.ReliableOrdered, false, true, false, false, false, "ReleaseCarriedPlayerServerRpc", false, 5f, CompressionLevel.None, false, false, MTUBehaviour.None, false);
            BitData data = packet.data;
            RPCModule.PostProcessRpc(info, ref data);
            BitPacker packer = data.packer;
            RagdollHandle handle = default;
            float strength = default;
            Vector3 origin = default;
            Vector3 direction = default;
            if (this.ValidateReceivingRPC(info, info.compileTimeSignature, packet, asServer, 0u, false))
            {
                // Four reads run in a fixed order: handle, strength, origin, direction. origin and
                // direction are both Vector3, so swapping them on only one side would still read
                // cleanly but would hand the wrong vectors on.
                Packer<RagdollHandle>.Read(packer, ref handle);
                Packer<float>.Read(packer, ref strength);
                Packer<Vector3>.Read(packer, ref origin);
                Packer<Vector3>.Read(packer, ref direction);
                RPCInfo rpcInfo = info;
                // A copy of info goes along as the last argument, after the four payload values.
                ReleaseCarriedPlayerServerRpc_Original_3(handle, strength, origin, direction, rpcInfo);
            }
        }
        [Preserve]
        public void HandleRPCGenerated_4(RPCPacket packet, RPCInfo info, bool asServer)
        {
            // This handler uses the unreliable unordered channel, so a packet can be lost or
            // arrive after a newer one; the handler does no ordering check of its own.
            info.compileTimeSignature = RPCSignature.Make(RPCType.ServerRpc, Channel.UnreliableUnordered, false, true, false, false, false, "UpdateContinuousAimServerRpc", false, 5f, CompressionLevel.None, false, false, MTUBehaviour.None, false);
            BitData data = packet.data;
            RPCModule.PostProcessRpc(info, ref data);
            BitPacker packer = data.packer;
            uint sequence = default;
            Vector3 origin = default;
            Vector3 direction = default;
            double clockTime = default;
            if (this.ValidateReceivingRPC(info, info.compileTimeSignature, packet, asServer, 0u, false))
            {
                // sequence is read first and handed on unchanged; any comparison against earlier
                // aim updates is left to UpdateContinuousAimServerRpc_Original_4.
                Packer<uint>.Read(packer, ref sequence);
                Packer<Vector3>.Read(packer, ref origin);
                Packer<Vector3>.Read(packer, ref direction);
                // clockTime is the last field, a double, read after the two vectors.
                Packer<double>.Read(packer, ref clockTime);
                RPCInfo rpcInfo = info;
                UpdateContinuousAimServerRpc_Original_4(sequence, origin, direction, clockTime, rpcInfo);
            }
        }
        [Preserve]
        public void HandleRPCGenerated_5(RPCPacket packet, RPCInfo info, bool asServer)
        {
            // This is the melee counterpart of the continuous aim update, also on the unreliable
            // unordered channel.
            info.compileTimeSignature = RPCSignature.Make(RPCType.ServerRpc, Channel.UnreliableUnordered, false, true, false, false, false, "UpdateMeleeAimServerRpc", false, 5f, CompressionLevel.None, false, false, MTUBehaviour.None, false);
            BitData data = packet.data;
            RPCModule.PostProcessRpc(info, ref data);
            BitPacker packer = data.packer;
            MeleeInteraction meleeKind = default;
            uint sequence = default;
            Vector3 origin = default;
            Vector3 direction = default;
            double clockTime = default;
            if (this.ValidateReceivingRPC(info, info.compileTimeSignature, packet, asServer, 0u, false))
            {
                // The MeleeInteraction value comes before the fields it shares with the continuous
                // aim update. The later fields are then the same four, in the same order:
                // sequence, origin, direction, clockTime.
                Packer<MeleeInteraction>.Read(packer, ref meleeKind);
                Packer<uint>.Read(packer, ref sequence);
                Packer<Vector3>.Read(packer, ref origin);
                Packer<Vector3>.Read(packer, ref direction);
                Packer<double>.Read(packer, ref clockTime);
                RPCInfo rpcInfo = info;
                UpdateMeleeAimServerRpc_Original_5(meleeKind, sequence, origin, direction, clockTime, rpcInfo);
            }
        }
        [Preserve]
        public void HandleRPCGenerated_6(RPCPacket packet, RPCInfo info, bool asServer)
        {
            // A clock sample request goes over the unreliable unordered channel, so a lost request
            // gets no retry from this handler.
            info.compileTimeSignature = RPCSignature.Make(RPCType.ServerRpc, Channel.UnreliableUnordered, false, true, false, false, false, "RequestClockSampleServerRpc", false, 5f, CompressionLevel.None, false, false, MTUBehaviour.None, false);
            BitData data = packet.data;
            RPCModule.PostProcessRpc(info, ref data);
            BitPacker packer = data.packer;
            double clientTime = default;
            if (this.ValidateReceivingRPC(info, info.compileTimeSignature, packet, asServer, 0u, false))
            {
                // clientTime is the only field and is passed on exactly as read.
                Packer<double>.Read(packer, ref clientTime);
                RPCInfo rpcInfo = info;
                RequestClockSampleServerRpc_Original_6(clientTime, rpcInfo);
            }
        }
        [Preserve]
        public void HandleRPCGenerated_7(RPCPacket packet, RPCInfo info, bool asServer)
        {
            // A reload request carries no payload, so only the signature and validation gate the
            // call.
            info.compileTimeSignature = RPCSignature.Make(RPCType.ServerRpc, Channel.ReliableOrdered, false, true, false, false, false, "RequestReloadServerRpc", false, 5f, CompressionLevel.None, false, false, MTUBehaviour.None, false);
            BitData data = packet.data;
            RPCModule.PostProcessRpc(info, ref data);
            BitPacker packer = data.packer;
            // The packer is fetched but never read here, because the call has no arguments.
            if (this.ValidateReceivingRPC(info, info.compileTimeSignature, packet, asServer, 0u, false))
            {
                RPCInfo rpcInfo = info;
                RequestReloadServerRpc_Original_7(rpcInfo);
            }
        }
        [Preserve]
        public void HandleRPCGenerated_8(RPCPacket packet, RPCInfo info, bool asServer)
        {
            // This is the largest server RPC in the controller: ten payload fields on the reliable
            // ordered channel.
            info.compileTimeSignature = RPCSignature.Make(RPCType.ServerRpc, Channel.ReliableOrdered, false, true, false, false, false, "RequestBeginServerRpc", false, 5f, CompressionLevel.None, false, false, MTUBehaviour.None, false);
            BitData data = packet.data;
            RPCModule.PostProcessRpc(info, ref data);
            BitPacker packer = data.packer;
            // Every local is set to its default first, so if validation fails none of the ten
            // reads happens and nothing reaches RequestBeginServerRpc_Original_8.
            NetworkIdentity bodyNetIdentity = default;
            InteractionChannel channel = default;
            Vector3 interactionWorldPoint = default;
            ushort shotgunShellMask = default;
            Vector3 surfaceNormal = default;
            NetworkIdentity targetNetIdentity = default;
            Vector3 surfacePoint = default;
            Vector3 surfaceNormal2 = default;
            uint sequence = default;
            double clockTime = default;
            if (this.ValidateReceivingRPC(info, info.compileTimeSignature, packet, asServer, 0u, false))
            {
                // The read order is bodyNetIdentity, channel, interactionWorldPoint,
                // shotgunShellMask, surfaceNormal, targetNetIdentity, surfacePoint,
                // surfaceNormal2, sequence, clockTime, and the sender must write in exactly that
                // order.
                Packer<NetworkIdentity>.Read(packer, ref bodyNetIdentity);
                Packer<InteractionChannel>.Read(packer, ref channel);
                Packer<Vector3>.Read(packer, ref interactionWorldPoint);
                Packer<ushort>.Read(packer, ref shotgunShellMask);
                // surfaceNormal sits between the shell mask and targetNetIdentity, while
                // surfaceNormal2 sits after surfacePoint. Both are Vector3, so mixing them up
                // would not break the read; it would only give the wrong values.
                Packer<Vector3>.Read(packer, ref surfaceNormal);
                Packer<NetworkIdentity>.Read(packer, ref targetNetIdentity);
                Packer<Vector3>.Read(packer, ref surfacePoint);
                Packer<Vector3>.Read(packer, ref surfaceNormal2);
                // sequence and clockTime close the payload, the same trailing pair the aim updates
                // read.
                Packer<uint>.Read(packer, ref sequence);
                Packer<double>.Read(packer, ref clockTime);
                RPCInfo rpcInfo = info;
                // All ten values go to the target method in the order they were read, followed by
                // info.
                RequestBeginServerRpc_Original_8(bodyNetIdentity, channel, interactionWorldPoint, shotgunShellMask, surfaceNormal, targetNetIdentity, surfacePoint, surfaceNormal2, sequence, clockTime, rpcInfo);
            }
        }
        [Preserve]
        public void HandleRPCGenerated_9(RPCPacket packet, RPCInfo info, bool asServer)
        {
            // A target RPC builds its signature with MakeWithTarget, with the target taken from
            // the local player at the moment of receipt and not from the packet.
            info.compileTimeSignature = RPCSignature.MakeWithTarget(RPCType.TargetRpc, Channel.ReliableOrdered, false, false, false, true, false, "BeginResultTargetRpc", false, 5f, CompressionLevel.None, false, false, MTUBehaviour.None, false, PlayerID.GetNullable(base.localPlayerForced), null, null);
            BitData data = packet.data;
            RPCModule.PostProcessRpc(info, ref data);
            BitPacker packer = data.packer;
            // target has no initial value because it is assigned only inside the validated branch,
            // which is also the only place it is used.
            PlayerID target;
            uint sequence = default;
            bool actionReady = default;
            bool usedClientPrediction = default;
            Vector3 notifyPoint = default;
            if (this.ValidateReceivingRPC(info, info.compileTimeSignature, packet, asServer, 0u, false))
            {
                // Before any field is read, the target is filled with the local player, so the
                // method below sees the receiving player as its target.
                target = this.localPlayerForced;
                // The fields follow in this order: sequence, actionReady, usedClientPrediction,
                // notifyPoint.
                Packer<uint>.Read(packer, ref sequence);
                Packer<bool>.Read(packer, ref actionReady);
                Packer<bool>.Read(packer, ref usedClientPrediction);
                Packer<Vector3>.Read(packer, ref notifyPoint);
                // Unlike the server RPC handlers, this call gets no RPCInfo; its first argument is
                // the target.
                BeginResultTargetRpc_Original_9(target, sequence, actionReady, usedClientPrediction, notifyPoint);
            }
        }
        [Preserve]
        public void HandleRPCGenerated_10(RPCPacket packet, RPCInfo info, bool asServer)
        {
            // A push request goes over the unreliable unordered channel, so a lost push is not
            // resent by this handler.
            info.compileTimeSignature = RPCSignature.Make(RPCType.ServerRpc, Channel.UnreliableUnordered, false, true, false, false, false, "RequestPushServerRpc", false, 5f, CompressionLevel.None, false, false, MTUBehaviour.None, false);
            BitData data = packet.data;
            RPCModule.PostProcessRpc(info, ref data);
            BitPacker packer = data.packer;
            NetworkIdentity targetNetIdentity = default;
            ushort shotgunShellMask = default;
            Vector3 localNormal = default;
            if (this.ValidateReceivingRPC(info, info.compileTimeSignature, packet, asServer, 0u, false))
            {
                // targetNetIdentity, shotgunShellMask and localNormal are read in that order. The
                // mask is the same ushort type that RequestBeginServerRpc reads.
                Packer<NetworkIdentity>.Read(packer, ref targetNetIdentity);
                Packer<ushort>.Read(packer, ref shotgunShellMask);
                Packer<Vector3>.Read(packer, ref localNormal);
                RPCInfo rpcInfo = info;
                RequestPushServerRpc_Original_10(targetNetIdentity, shotgunShellMask, localNormal, rpcInfo);
            }
        }
        [Preserve]
        public void HandleRPCGenerated_11(RPCPacket packet, RPCInfo info, bool asServer)
        {
            // This cancel request uses the reliable ordered channel, so it arrives after any
            // earlier reliable begin request sent on the same channel.
            info.compileTimeSignature = RPCSignature.Make(RPCType.ServerRpc, Channel.ReliableOrdered, false, true, false, false, false, "RequestCancelServerRpc", false, 5f, CompressionLevel.None, false, false, MTUBehaviour.None, false);
            BitData data = packet.data;
            RPCModule.PostProcessRpc(info, ref data);
            BitPacker packer = data.packer;
            NetworkIdentity bodyNetIdentity = default;
            uint sequence = default;
            double clockTime = default;
            bool used = default;
            Vector3 holdWorldPoint = default;
            Vector3 aimOrigin = default;
            if (this.ValidateReceivingRPC(info, info.compileTimeSignature, packet, asServer, 0u, false))
            {
                // Six fields are read in this order: bodyNetIdentity, sequence, clockTime, used,
                // holdWorldPoint, aimOrigin. The bool used sits between the clock value and the
                // two vectors.
                Packer<NetworkIdentity>.Read(packer, ref bodyNetIdentity);
                Packer<uint>.Read(packer, ref sequence);
                Packer<double>.Read(packer, ref clockTime);
                Packer<bool>.Read(packer, ref used);
                Packer<Vector3>.Read(packer, ref holdWorldPoint);
                Packer<Vector3>.Read(packer, ref aimOrigin);
                RPCInfo rpcInfo = info;
                RequestCancelServerRpc_Original_11(bodyNetIdentity, sequence, clockTime, used, holdWorldPoint, aimOrigin, rpcInfo);
            }
        }
        [Preserve]
        public void HandleRPCGenerated_12(RPCPacket packet, RPCInfo info, bool asServer)
        {
            // This is the target RPC that answers a cancel. Its target again comes from the local
            // player when the packet arrives.
            info.compileTimeSignature = RPCSignature.MakeWithTarget(RPCType.TargetRpc, Channel.ReliableOrdered, false, false, false, true, false, "CancelResultTargetRpc", false, 5f, CompressionLevel.None, false, false, MTUBehaviour.None, false, PlayerID.GetNullable(base.localPlayerForced), null, null);
            BitData data = packet.data;
            RPCModule.PostProcessRpc(info, ref data);
            BitPacker packer = data.packer;
            PlayerID target;
            NetworkIdentity bodyNetIdentity = default;
            uint sequence = default;
            bool resolved = default;
            if (this.ValidateReceivingRPC(info, info.compileTimeSignature, packet, asServer, 0u, false))
            {
                // target is set before the three payload reads and is not read from the packet.
                target = this.localPlayerForced;
                Packer<NetworkIdentity>.Read(packer, ref bodyNetIdentity);
                Packer<uint>.Read(packer, ref sequence);
                // resolved is the last field, read after bodyNetIdentity and sequence.
                Packer<bool>.Read(packer, ref resolved);
                CancelResultTargetRpc_Original_12(target, bodyNetIdentity, sequence, resolved);
            }
        }
        [Preserve]
        public void HandleRPCGenerated_13(RPCPacket packet, RPCInfo info, bool asServer)
        {
            // A drop request carries just the body identity and a sequence number.
            info.compileTimeSignature = RPCSignature.Make(RPCType.ServerRpc, Channel.ReliableOrdered, false, true, false, false, false, "RequestDropItemServerRpc", false, 5f, CompressionLevel.None, false, false, MTUBehaviour.None, false);
            BitData data = packet.data;
            RPCModule.PostProcessRpc(info, ref data);
            BitPacker packer = data.packer;
            NetworkIdentity bodyNetIdentity = default;
            uint sequence = default;
            if (this.ValidateReceivingRPC(info, info.compileTimeSignature, packet, asServer, 0u, false))
            {
                // bodyNetIdentity is read before sequence; swapping them on the sender would
                // misread both fields, since the two types differ.
                Packer<NetworkIdentity>.Read(packer, ref bodyNetIdentity);
                Packer<uint>.Read(packer, ref sequence);
                RPCInfo rpcInfo = info;
                RequestDropItemServerRpc_Original_13(bodyNetIdentity, sequence, rpcInfo);
            }
        }
        [Preserve]
        public void HandleRPCGenerated_14(RPCPacket packet, RPCInfo info, bool asServer)
        {
            // This handler starts a release charge and has the same three-field layout as the tail
            // of the cancel request: body, sequence, clockTime.
            info.compileTimeSignature = RPCSignature.Make(RPCType.ServerRpc, Channel.ReliableOrdered, false, true, false, false, false, "RequestBeginReleaseChargeServerRpc", false, 5f, CompressionLevel.None, false, false, MTUBehaviour.None, false);
            BitData data = packet.data;
            RPCModule.PostProcessRpc(info, ref data);
            BitPacker packer = data.packer;
            NetworkIdentity bodyNetIdentity = default;
            uint sequence = default;
            double clockTime = default;
            if (this.ValidateReceivingRPC(info, info.compileTimeSignature, packet, asServer, 0u, false))
            {
                // The reads are bodyNetIdentity, sequence, then clockTime, and nothing else is
                // read after them.
                Packer<NetworkIdentity>.Read(packer, ref bodyNetIdentity);
                Packer<uint>.Read(packer, ref sequence);
                Packer<double>.Read(packer, ref clockTime);
                RPCInfo rpcInfo = info;
                RequestBeginReleaseChargeServerRpc_Original_14(bodyNetIdentity, sequence, clockTime, rpcInfo);
            }
        }
        [Preserve]
        public void HandleRPCGenerated_15(RPCPacket packet, RPCInfo info, bool asServer)
        {
            // This is the release request that closes a charge. It carries seven fields on the
            // reliable ordered channel.
            info.compileTimeSignature = RPCSignature.Make(RPCType.ServerRpc, Channel.ReliableOrdered, false, true, false, false, false, "RequestReleaseItemServerRpc", false, 5f, CompressionLevel.None, false, false, MTUBehaviour.None, false);
            BitData data = packet.data;
            RPCModule.PostProcessRpc(info, ref data);
            BitPacker packer = data.packer;
            NetworkIdentity bodyNetIdentity = default;
            Vector3 releaseWorldPoint = default;
            Vector3 aimDirection = default;
            uint sequence = default;
            double clockTime = default;
            float chargeNormalized = default;
            bool released = default;
            if (this.ValidateReceivingRPC(info, info.compileTimeSignature, packet, asServer, 0u, false))
            {
                // The read order is bodyNetIdentity, releaseWorldPoint, aimDirection, sequence,
                // clockTime, chargeNormalized, released. releaseWorldPoint and aimDirection are
                // both Vector3 and depend on their order alone.
                Packer<NetworkIdentity>.Read(packer, ref bodyNetIdentity);
                Packer<Vector3>.Read(packer, ref releaseWorldPoint);
                Packer<Vector3>.Read(packer, ref aimDirection);
                Packer<uint>.Read(packer, ref sequence);
                Packer<double>.Read(packer, ref clockTime);
                // chargeNormalized is read as a float with no range check here, so any clamping is
                // left to RequestReleaseItemServerRpc_Original_15.
                Packer<float>.Read(packer, ref chargeNormalized);
                Packer<bool>.Read(packer, ref released);
                RPCInfo rpcInfo = info;
                RequestReleaseItemServerRpc_Original_15(bodyNetIdentity, releaseWorldPoint, aimDirection, sequence, clockTime, chargeNormalized, released, rpcInfo);
            }
        }
        [Preserve]
        public void HandleRPCGenerated_16(RPCPacket packet, RPCInfo info, bool asServer)
        {
            // This target RPC reports the outcome of a release back to the receiving player.
            info.compileTimeSignature = RPCSignature.MakeWithTarget(RPCType.TargetRpc, Channel.ReliableOrdered, false, false, false, true, false, "ReleaseResultTargetRpc", false, 5f, CompressionLevel.None, false, false, MTUBehaviour.None, false, PlayerID.GetNullable(base.localPlayerForced), null, null);
            BitData data = packet.data;
            RPCModule.PostProcessRpc(info, ref data);
            BitPacker packer = data.packer;
            PlayerID target;
            NetworkIdentity bodyNetIdentity = default;
            uint sequence = default;
            bool actionReady = default;
            bool usedClientPrediction = default;
            if (this.ValidateReceivingRPC(info, info.compileTimeSignature, packet, asServer, 0u, false))
            {
                target = this.localPlayerForced;
                // The layout is bodyNetIdentity, sequence, actionReady, usedClientPrediction. It
                // matches the begin result, with a body identity in place of the point and placed
                // first.
                Packer<NetworkIdentity>.Read(packer, ref bodyNetIdentity);
                Packer<uint>.Read(packer, ref sequence);
                Packer<bool>.Read(packer, ref actionReady);
                Packer<bool>.Read(packer, ref usedClientPrediction);
                ReleaseResultTargetRpc_Original_16(target, bodyNetIdentity, sequence, actionReady, usedClientPrediction);
            }
        }
        [Preserve]
        public void HandleRPCGenerated_17(RPCPacket packet, RPCInfo info, bool asServer)
        {
            // An exit-station request carries no payload; only validation gates the call.
            info.compileTimeSignature = RPCSignature.Make(RPCType.ServerRpc, Channel.ReliableOrdered, false, true, false, false, false, "RequestExitStationServerRpc", false, 5f, CompressionLevel.None, false, false, MTUBehaviour.None, false);
            BitData data = packet.data;
            RPCModule.PostProcessRpc(info, ref data);
            BitPacker packer = data.packer;
            if (this.ValidateReceivingRPC(info, info.compileTimeSignature, packet, asServer, 0u, false))
            {
                RPCInfo rpcInfo = info;
                RequestExitStationServerRpc_Original_17(rpcInfo);
            }
        }
        [Preserve]
        public void HandleRPCGenerated_18(RPCPacket packet, RPCInfo info, bool asServer)
        {
            // This target RPC tells the receiving player that an interaction has ended.
            info.compileTimeSignature = RPCSignature.MakeWithTarget(RPCType.TargetRpc, Channel.ReliableOrdered, false, false, false, true, false, "InteractionEndedTargetRpc", false, 5f, CompressionLevel.None, false, false, MTUBehaviour.None, false, PlayerID.GetNullable(base.localPlayerForced), null, null);
            BitData data = packet.data;
            RPCModule.PostProcessRpc(info, ref data);
            BitPacker packer = data.packer;
            PlayerID target;
            NetworkIdentity bodyNetIdentity = default;
            bool usedClientPrediction = default;
            uint sequence = default;
            if (this.ValidateReceivingRPC(info, info.compileTimeSignature, packet, asServer, 0u, false))
            {
                target = this.localPlayerForced;
                // Here usedClientPrediction is read before sequence, which is the opposite of the
                // two result RPCs, so the sender must keep this particular order.
                Packer<NetworkIdentity>.Read(packer, ref bodyNetIdentity);
                Packer<bool>.Read(packer, ref usedClientPrediction);
                Packer<uint>.Read(packer, ref sequence);
                InteractionEndedTargetRpc_Original_18(target, bodyNetIdentity, usedClientPrediction, sequence);
            }
        }
        [Preserve]
        public void HandleRPCGenerated_19(RPCPacket packet, RPCInfo info, bool asServer)
        {
            // A slot press request is sent over the reliable ordered channel.
            info.compileTimeSignature = RPCSignature.Make(RPCType.ServerRpc, Channel.ReliableOrdered, false, true, false, false, false, "RequestSlotPressServerRpc", false, 5f, CompressionLevel.None, false, false, MTUBehaviour.None, false);
            BitData data = packet.data;
            RPCModule.PostProcessRpc(info, ref data);
            BitPacker packer = data.packer;
            byte slotIndex = default;
            if (this.ValidateReceivingRPC(info, info.compileTimeSignature, packet, asServer, 0u, false))
            {
                // slotIndex is a byte, so it can only arrive as a value from 0 to 255. This
                // handler does no bounds check against any slot count.
                Packer<byte>.Read(packer, ref slotIndex);
                RPCInfo rpcInfo = info;
                RequestSlotPressServerRpc_Original_19(slotIndex, rpcInfo);
            }
        }
        [Preserve]
        public void HandleRPCGenerated_20(RPCPacket packet, RPCInfo info, bool asServer)
        {
            // A quick stow request carries no payload.
            info.compileTimeSignature = RPCSignature.Make(RPCType.ServerRpc, Channel.ReliableOrdered, false, true, false, false, false, "RequestQuickStowServerRpc", false, 5f, CompressionLevel.None, false, false, MTUBehaviour.None, false);
            BitData data = packet.data;
            RPCModule.PostProcessRpc(info, ref data);
            BitPacker packer = data.packer;
            if (this.ValidateReceivingRPC(info, info.compileTimeSignature, packet, asServer, 0u, false))
            {
                RPCInfo rpcInfo = info;
                RequestQuickStowServerRpc_Original_20(rpcInfo);
            }
        }
        [Preserve]
        public void HandleRPCGenerated_21(RPCPacket packet, RPCInfo info, bool asServer)
        {
            // A cycle request carries one signed step.
            info.compileTimeSignature = RPCSignature.Make(RPCType.ServerRpc, Channel.ReliableOrdered, false, true, false, false, false, "RequestCycleServerRpc", false, 5f, CompressionLevel.None, false, false, MTUBehaviour.None, false);
            BitData data = packet.data;
            RPCModule.PostProcessRpc(info, ref data);
            BitPacker packer = data.packer;
            sbyte direction = default;
            if (this.ValidateReceivingRPC(info, info.compileTimeSignature, packet, asServer, 0u, false))
            {
                // direction is an sbyte (range -128 to 127) and is passed on without being clamped
                // to -1 or 1.
                Packer<sbyte>.Read(packer, ref direction);
                RPCInfo rpcInfo = info;
                RequestCycleServerRpc_Original_21(direction, rpcInfo);
            }
        }
        [Preserve]
        public void HandleRPCGenerated_22(RPCPacket packet, RPCInfo info, bool asServer)
        {
            // This target RPC places the receiving player's object at a position and rotation sent
            // by the server.
            info.compileTimeSignature = RPCSignature.MakeWithTarget(RPCType.TargetRpc, Channel.ReliableOrdered, false, false, false, true, false, "PlaceAtTargetRpc", false, 5f, CompressionLevel.None, false, false, MTUBehaviour.None, false, PlayerID.GetNullable(base.localPlayerForced), null, null);
            BitData data = packet.data;
            RPCModule.PostProcessRpc(info, ref data);
            BitPacker packer = data.packer;
            PlayerID target;
            Vector3 worldPoint = default;
            Quaternion worldRotation = default;
            bool initializePhysics = default;
            if (this.ValidateReceivingRPC(info, info.compileTimeSignature, packet, asServer, 0u, false))
            {
                // The local player becomes the target before the position, rotation and physics
                // flag are read.
                target = this.localPlayerForced;
                Packer<Vector3>.Read(packer, ref worldPoint);
                // The rotation goes through the Quaternion packer with no renormalising in this
                // handler.
                Packer<Quaternion>.Read(packer, ref worldRotation);
                Packer<bool>.Read(packer, ref initializePhysics);
                PlaceAtTargetRpc_Original_22(target, worldPoint, worldRotation, initializePhysics);
            }
        }
    }
}
