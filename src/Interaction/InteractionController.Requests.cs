/*
 * Server-side handling of the owner's interaction requests: it checks hits, pushes, cancels,
 * drops, throws, inventory slot changes and station exits, and sends the outcome back to the owner
 * through target RPCs. Most server RPCs first require that the sender is this component's owner.
 * They then change shared server state: activeTarget, serverActiveActionId, the pending release
 * fields, the held and dragged items and the slot array. Action ids tie each request to its reply,
 * and the charge RPC must run before a release RPC with the same id. Every inventory change calls
 * RecalculateConstraints and then raises InventoryChanged.
 */
using System;
using UnityEngine;
using PurrNet;
using PurrNet.Modules;
using Physical;

namespace Interaction
{
    public sealed partial class InteractionController : NetworkBehaviour
    {
        /// <summary>
        /// Confirms that a requested hit point really touches the target, and returns the world hit
        /// point and rigidbody. Sub-target hits are resolved by the target itself. Other hits use a
        /// live ray or sphere cast from ActionOrigin. If that finds nothing, a rollback cast at the
        /// client's input tick is tried. Every path ends with the target's own CanInteractAt check.
        /// </summary>
        private bool TryValidateInteractionHit(
            NetworkInteraction target,
            Vector3 requestedPoint,
            ushort subTargetId,
            Vector3 localHitPoint,
            out Vector3 hitPoint,
            out Rigidbody hitBody)
        {
            // The out values are set first, so every false return leaves a zero point and no body.
            hitPoint = default;
            hitBody = null;
            // Rejects NaN or infinite components before any of them reach vector math or physics
            // queries.
            if (!float.IsFinite(requestedPoint.x) || !float.IsFinite(requestedPoint.y) || !float.IsFinite(requestedPoint.z) ||
                !float.IsFinite(localHitPoint.x) || !float.IsFinite(localHitPoint.y) || !float.IsFinite(localHitPoint.z))
            {
                return false;
            }
            if (subTargetId != 0)
            {
                // A nonzero sub-target id means the target maps the local point to a world point
                // and body. No scene cast is made in that case.
                if (!target.TryResolveInteractionHit(subTargetId, localHitPoint, requestedPoint, out hitPoint, out hitBody))
                    return false;
                return target.CanInteractAt(this, hitPoint, out _);
            }
            Vector3 delta = requestedPoint - ActionOrigin;
            float assist = AimAssistRadius(target, sphereRadius);
            // Requests closer than 0.01 units are rejected, because delta.normalized would give no
            // usable direction. Requests beyond reach plus the assist radius are rejected too.
            // Example: reach 2 and assist 0.25 allow up to 2.25 units, a squared bound of 5.0625.
            if (delta.sqrMagnitude < 0.0001f || delta.sqrMagnitude > (reach + assist) * (reach + assist)) return false;
            QueryTriggerInteraction queryMode = AllowsTriggerTarget(target)
                ? QueryTriggerInteraction.Collide
                : QueryTriggerInteraction.Ignore;
            // With an assist radius a sphere cast is used; with none, a thin ray. Both write into
            // the shared targetHits buffer, and count says how many entries are valid.
            int count = assist > 0f
                ? Physics.SphereCastNonAlloc(ActionOrigin, assist, delta.normalized, targetHits,
                    reach, interactionMask, queryMode)
                : Physics.RaycastNonAlloc(ActionOrigin, delta.normalized, targetHits,
                    reach, interactionMask, queryMode);
            float nearest = float.PositiveInfinity;
            for (int candidate = 0; candidate < count; candidate++)
            {
                RaycastHit hit = targetHits[candidate];
                // Skips hits on this player's own hierarchy, hits with no NetworkInteraction
                // ancestor equal to the target, and hits no closer than the best one so far. The
                // result is the nearest qualifying hit, whatever order the hits come in.
                if (!hit.transform || hit.transform == transform || hit.transform.IsChildOf(transform)
                    || !ContainsParentInteraction(hit.collider.transform, target) || hit.distance >= nearest)
                    continue;
                nearest = hit.distance;
                hitPoint = hit.point;
                hitBody = hit.rigidbody;
            }
            if (nearest < float.PositiveInfinity)
                return target.CanInteractAt(this, hitPoint, out _);
            // The historical pass needs both a valid server-side aim and the target's rollback
            // module; without either, a live miss is final.
            RollbackModule rollback = target.rollbackModule;
            if (!serverActionAimValid || rollback == null) return false;
            // Casts at serverActionInputTick, so the target is hit where the client saw it when it
            // acted, and not where it stands now.
            int historicalCount = rollback.SphereCast(serverActionInputTick,
                new Ray(ActionOrigin, delta.normalized), assist, targetHits,
                reach, interactionMask, queryMode);
            nearest = float.PositiveInfinity;
            for (int candidate = 0; candidate < historicalCount; candidate++)
            {
                RaycastHit hit = targetHits[candidate];
                // Only the collider's existence and its ancestry are checked here, unlike the live
                // pass; the nearest match still wins.
                if (!hit.collider || !ContainsParentInteraction(hit.collider.transform, target) || hit.distance >= nearest) continue;
                nearest = hit.distance;
                hitPoint = hit.point;
                hitBody = hit.rigidbody;
            }
            return nearest < float.PositiveInfinity && target.CanInteractAt(this, hitPoint, out _);
        }

        /// <summary>
        /// Reports whether target is the hit transform itself or one of its parents. Inactive
        /// components count as well. The list is reused and cleared on each call, so the check
        /// makes no new list.
        /// </summary>
        private bool ContainsParentInteraction(Transform hit, NetworkInteraction target)
        {
            hitInteractions.Clear();
            hit.GetComponentsInParent(true, hitInteractions);
            for (int i = 0; i < hitInteractions.Count; i++)
            {
                if (hitInteractions[i] == target)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Owner-side start of a push. It finds whether the body belongs to a ragdoll handle or a
        /// physical item and sends the server a compact reference instead of a world point. The
        /// return value says the body has such an owner, not that a request was sent.
        /// </summary>
        internal bool TryRequestPush(Rigidbody hitBody, Vector3 hitPoint)
        {
            if (!isOwner || !hitBody) return false;
            RagdollHandle handle = hitBody.GetComponentInParent<RagdollHandle>();
            if (handle)
            {
                // The handle turns the body into an index and a local point; if it cannot, nothing
                // is sent, but the hit is still claimed.
                if (handle.TryCreateBodyReference(hitBody, hitPoint, out ushort bodyIndex, out Vector3 localPoint))
                    RequestPushServerRpc(handle, bodyIndex, localPoint);
                return true;
            }
            PhysicalItem tool = hitBody.GetComponentInParent<PhysicalItem>();
            if (!tool) return false;
            // For items, only the item's own main body is pushed, with the point given in that
            // body's local space so the server can rebuild it.
            if (tool.Body == hitBody)
                RequestPushServerRpc(tool, 0, hitBody.transform.InverseTransformPoint(hitPoint));
            return true;
        }

        /// <summary>
        /// Server check and execution of a push. The sender must be the owner and able to act,
        /// alive and in a playable role, with a motor. The target must be a real identity outside
        /// this player's own hierarchy.
        /// </summary>
        [ServerRpc]
        private void RequestPushServerRpc(NetworkIdentity identity, ushort subTargetId,
            Vector3 localPoint, RPCInfo info = default)
        {
            if (info.sender != owner || !CanStartInteraction || !networkPlayer || networkPlayer.IsDead
                || !networkPlayer.IsPlayableRole || !motor || !IsFinite(localPoint) || !identity || identity.transform == transform || identity.transform.IsChildOf(transform))
                return;
            Rigidbody hitBody;
            Vector3 worldPoint;
            if (identity is RagdollHandle handle)
            {
                // Pose-driven items attached to a handle are refused. The handle resolves the
                // sub-target to a world point; Vector3.zero is passed as the requested point.
                if (handle.GetComponent<PhysicalItem>() is { IsPoseDriven: true }
                    || !handle.TryResolveInteractionHit(subTargetId, localPoint, Vector3.zero, out worldPoint, out hitBody))
                    return;
            }
            else if (identity is PhysicalItem tool && tool.State == PhysicalItemState.Free && tool.Body)
            {
                // Free items must also accept this sender as a pusher at the current unscaled
                // time; a refusal ends the push.
                if (!tool.ServerRegisterPusher(info.sender, Time.unscaledTime))
                    return;
                hitBody = tool.Body;
                worldPoint = hitBody.transform.TransformPoint(localPoint);
            }
            else return;
            // The world point must lie within 0.6 units of a solid, enabled collider of the
            // target, and the motor must be able to reach it within MaximumPushContactError;
            // kinematic bodies are not pushed.
            if (!hitBody || hitBody.isKinematic || !IsPushContact(identity, worldPoint)
                || !motor.IsPushPointReachable(worldPoint, MaximumPushContactError)) return;
            // When this player is a child of the body's soft parent, for example both riding the
            // same moving surface, that surface's velocity at the contact point is taken away.
            // Only the player's motion relative to the surface pushes.
            NetworkIdentity sourceIdentity = hitBody.GetComponent<NetworkRigidbody>()?.softParent;
            Vector3 sourceVelocity = sourceIdentity && transform.IsChildOf(sourceIdentity.transform)
                ? sourceIdentity.GetComponent<Player.IMovingSurfaceVelocity>()?.PointVelocity(worldPoint) ?? Vector3.zero
                : Vector3.zero;
            // Only horizontal motion counts. Example: player planar velocity (3,0,0) on a surface
            // moving at (2,0,1) gives (1,0,0), so the push runs along +x with speed 1.
            Vector3 planar = PlanarVelocity - Vector3.ProjectOnPlane(sourceVelocity, Vector3.up);
            // Below a relative speed of 0.1 (squared 0.01) no push is applied.
            if (planar.sqrMagnitude < 0.01f) return;
            if (identity is PhysicalItem pushTool)
                motor.ServerPushBody(hitBody, worldPoint, planar.normalized, planar.magnitude, pushTool.PlayerPushForceMultiplier, pushTool.PlayerPushSpeedMultiplier, sourceVelocity);
            else motor.ServerPushBody(hitBody, worldPoint, planar.normalized, planar.magnitude, 1f, 1f, sourceVelocity);
        }

        /// <summary>
        /// Checks whether a world point touches the identity's solid geometry: any enabled,
        /// non-trigger collider under it within 0.6 units (0.36 squared). Only active children are
        /// searched. The collider list is reused.
        /// </summary>
        private bool IsPushContact(NetworkIdentity identity, Vector3 worldPoint)
        {
            pushColliders.Clear();
            identity.GetComponentsInChildren(false, pushColliders);
            const float maximumBodyDistanceSquared = 0.36f;
            for (int index = 0; index < pushColliders.Count; index++)
            {
                Collider collider = pushColliders[index];
                if (collider && collider.enabled && !collider.isTrigger &&
                    (collider.ClosestPoint(worldPoint) - worldPoint).sqrMagnitude <= maximumBodyDistanceSquared)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Server handling of a cancel request. It records how late the request arrived, rejects
        /// stale or mismatched cancels, and ends the active interaction. Only the owner gets the
        /// result.
        /// </summary>
        [ServerRpc]
        private void RequestCancelServerRpc(NetworkIdentity identity, uint actionId, double inputTick,
            bool released = false, Vector3 releaseOrigin = default, Vector3 releaseDirection = default,
            RPCInfo info = default)
        {
            if (info.sender != owner) return;
            double receivedTick = CurrentInputTick;
            double clientTick = ServerInputTick(inputTick);
            // Lag in seconds is the tick difference times the tick length. Example: receiving at
            // tick 103 for client tick 100 with a 0.02 s tick gives 0.06 s. With no tick module it
            // records 0.
            float requestLag = (float)((receivedTick - clientTick) * (networkManager?.tickModule?.tickDelta ?? 0f));
            InteractionLatencyTelemetry.Record(actionId, "cancel.server", activeTarget, requestLag);
            // The cancel must name the current target and action id, with a finite input tick.
            // Anything else gets a denial, so the owner can still close its local drag.
            if (!activeTarget || activeTarget != identity || actionId != serverActiveActionId ||
                !double.IsFinite(inputTick))
            {
                CancelResultTargetRpc(owner.Value, identity, actionId, false);
                return;
            }
            NetworkInteraction cancelled = activeTarget;
            // Release hooks on doors and boxing gloves run before ServerCancel, while the target
            // is still active.
            if (released && cancelled is Gameplay.Door ownerReleasedDoor)
                ownerReleasedDoor.ServerReleaseTap(this);
            if (released && cancelled is DwarfInn.BoxingGloveInteraction boxingGlove)
                boxingGlove.ServerReleasePunch(this, releaseOrigin, releaseDirection);
            // The target is kept in cancelled before it is cleared, because the reply must still
            // name it after activeTarget becomes null.
            activeTarget.ServerCancel(this);
            activeTarget = null;
            serverActiveActionId = 0;
            remoteDragReceivedAt = -10f;
            progress.value = 0f;
            CancelResultTargetRpc(owner.Value, cancelled, actionId, true);
        }

        /// <summary>
        /// Owner-side cancel result. Predicted drags on items and handles are closed for this
        /// action id whether the cancel was accepted or denied.
        /// </summary>
        [TargetRpc(settings: TargetRPCSettings.DontBatch)]
        private void CancelResultTargetRpc(PlayerID player, NetworkIdentity identity, uint actionId, bool accepted)
        {
            if (!isOwner) return;
            if (identity is PhysicalItem item)
                item.ConfirmOwnerDragEnd(actionId);
            if (identity is RagdollHandle handle)
                handle.ConfirmOwnerDragEnd(actionId);
            InteractionLatencyTelemetry.Record(actionId, accepted ? "cancel.ack" : "cancel.denied", identity, 0f);
        }

        /// <summary>
        /// Plain drop of the held item. Any pending charged release is cleared first, so a later
        /// release RPC for it fails the serverReleaseItem check.
        /// </summary>
        [ServerRpc]
        private void RequestDropItemServerRpc(NetworkIdentity identity, uint actionId, RPCInfo info = default)
        {
            if (info.sender != owner || !HeldItem || HeldItem != identity) return;
            serverReleaseItem = null;
            serverReleaseActionId = 0;
            // While the shop locks the inventory, only unpaid shop stock may be dropped; anything
            // else gets a denial.
            if (DwarfInn.ShopPolicy.InventoryLocked && !HeldItem.IsUnpaidShopStock)
            {
                ReleaseResultTargetRpc(owner.Value, identity, actionId, false, false);
                return;
            }
            networkPlayer?.ServerCancelEmote();
            HeldItem.ServerDrop(this);
            ReleaseResultTargetRpc(owner.Value, identity, actionId, true, false);
        }

        /// <summary>
        /// Starts a charged release. An active held-item interaction on the same object is
        /// cancelled first. The item, action id and press time are then stored, and
        /// RequestReleaseItemServerRpc checks them later.
        /// </summary>
        [ServerRpc]
        private void RequestBeginReleaseChargeServerRpc(NetworkIdentity identity, uint actionId, double inputTick, RPCInfo info = default)
        {
            if (info.sender != owner || !HeldItem || HeldItem != identity) return;
            if (activeTarget is HeldItemInteraction active && active.gameObject == HeldItem.gameObject)
            {
                NetworkInteraction cancelledTarget = activeTarget;
                cancelledTarget.ServerCancel(this);
                activeTarget = null;
                progress.value = 0f;
                // Notify runs before serverActiveActionId is zeroed, because
                // NotifyInteractionEnded uses that id when none is passed.
                NotifyInteractionEnded(cancelledTarget, false);
                serverActiveActionId = 0;
            }
            networkPlayer?.ServerCancelEmote();
            serverReleaseItem = identity;
            serverReleaseActionId = actionId;
            serverReleasePressedAt = Time.time;
            InteractionLatencyTelemetry.Record(actionId, "charge.server", identity,
                (float)((CurrentInputTick - ServerInputTick(inputTick)) *
                    (networkManager?.tickModule?.tickDelta ?? 0f)));
        }

        /// <summary>
        /// Ends a charged release as a drop or a throw. It needs a matching begin-charge record,
        /// and the pending record is used up whatever the outcome.
        /// </summary>
        [ServerRpc]
        private void RequestReleaseItemServerRpc(NetworkIdentity identity, Vector3 requestedOrigin,
            Vector3 requestedDirection, uint actionId, double inputTick, float requestedHeldSeconds,
            bool legacyTapDrop = false, RPCInfo info = default)
        {
            if (info.sender != owner) return;
            if (!HeldItem || HeldItem != identity || serverReleaseItem != identity ||
                actionId != serverReleaseActionId || !float.IsFinite(requestedHeldSeconds))
            {
                ReleaseResultTargetRpc(owner.Value, identity, actionId, false, false);
                return;
            }
            PhysicalItem item = HeldItem;
            if (DwarfInn.ShopPolicy.InventoryLocked && !item.IsUnpaidShopStock)
            {
                serverReleaseItem = null;
                serverReleaseActionId = 0;
                ReleaseResultTargetRpc(owner.Value, identity, actionId, false, false);
                return;
            }
            // The client's held time may differ from the server's observed time by at most 0.15 s,
            // then it is capped at the full charge. Example: observed 1.0 s and requested 2.0 s
            // clamp to 1.15 s. Observed 0.1 s and requested 0 give a lower bound of max(0, -0.05)
            // = 0, so 0 stands.
            float observedHeldSeconds = Mathf.Max(0f, Time.time - serverReleasePressedAt);
            float boundedHeldSeconds = Mathf.Clamp(requestedHeldSeconds,
                Mathf.Max(0f, observedHeldSeconds - 0.15f), observedHeldSeconds + 0.15f);
            if (item.Definition)
                boundedHeldSeconds = Mathf.Min(boundedHeldSeconds, item.Definition.FullChargeDuration);
            serverReleaseItem = null;
            serverReleaseActionId = 0;
            bool thrown = false;
            bool throwBlocked = DwarfInn.ShopPolicy.InventoryLocked
                || item.IsUnpaidShopStock
                || !item.Definition || !item.Definition.CanThrow;
            // Only a tap drop may go on when throwing is blocked; it falls back to a drop below.
            if (!legacyTapDrop && throwBlocked)
            {
                ReleaseResultTargetRpc(owner.Value, identity, actionId, false, false);
                return;
            }
            // A tap drop falls back to a plain drop when throwing is blocked or the press was
            // short. Definition is non-null here, because a null definition makes
            // throwBlocked true.
            if (legacyTapDrop && (throwBlocked
                    || boundedHeldSeconds <= item.Definition.DropTapDuration))
            {
                item.ServerDrop(this);
            }
            else if (double.IsFinite(inputTick)
                     && ServerInputTick(inputTick) >= CurrentInputTick - maximumRewindSeconds
                         / Mathf.Max(0.0001f, networkManager?.tickModule?.tickDelta ?? 0.0333f)
                     && ServerInputTick(inputTick) <= CurrentInputTick + maximumRewindSeconds
                         / Mathf.Max(0.0001f, networkManager?.tickModule?.tickDelta ?? 0.0333f)
                     && TryValidateActionAim(requestedOrigin, requestedDirection, out Vector3 releaseOrigin,
                         out Vector3 releaseDirection,
                         Math.Min(ServerInputTick(inputTick), CurrentInputTick)))
            {
                networkPlayer?.ServerPlayVisualAction(Player.PlayerVisualAction.Throw);
                item.ServerThrow(this, boundedHeldSeconds, new Ray(releaseOrigin, releaseDirection), actionId);
                thrown = true;
            }
            else
            {
                ReleaseResultTargetRpc(owner.Value, identity, actionId, false, false);
                return;
            }
            InteractionLatencyTelemetry.Record(actionId, thrown ? "throw.server" : "drop.server", item, boundedHeldSeconds);
            ReleaseResultTargetRpc(owner.Value, identity, actionId, true, thrown);
        }

        /// <summary>
        /// Owner-side release result. Every result is recorded, but only those whose action id is
        /// not below nextActionId change local state. A denial clears the predicted inventory, and
        /// any result except an accepted throw ends the item's owner-side throw.
        /// </summary>
        [TargetRpc(settings: TargetRPCSettings.DontBatch)]
        private void ReleaseResultTargetRpc(PlayerID player, NetworkIdentity identity,
            uint actionId, bool accepted, bool thrown)
        {
            if (!isOwner) return;
            InteractionLatencyTelemetry.Record(actionId, accepted ? (thrown ? "throw.ack" : "drop.ack") : "release.denied", null, 0f);
            if (actionId < nextActionId) return;
            if (!accepted) ClearInventoryPrediction();
            if (!accepted || !thrown) (identity as PhysicalItem)?.EndOwnerThrow();
        }

        [ServerRpc]
        private void RequestExitStationServerRpc(RPCInfo info = default)
        {
            if (info.sender != owner || !CurrentStation) return;
            networkPlayer?.ServerCancelEmote();
            CurrentStation.ServerExit(this);
        }

        /// <summary>
        /// Called when a target finishes on the server. It does nothing unless that target is still
        /// the active one, so late or duplicate completions are ignored.
        /// </summary>
        internal void ServerInteractionCompleted(NetworkInteraction target)
        {
            if (activeTarget != target) return;
            activeTarget = null;
            progress.value = 0f;
            // The completion is reported before the action id is cleared, so the reply carries the
            // id that just finished.
            NotifyInteractionEnded(target, true);
            serverActiveActionId = 0;
        }


        /// <summary>
        /// Ends a body drag as a completed interaction. It cancels the handle first, then uses the
        /// normal completion path, which reports completed as true.
        /// </summary>
        internal void ServerFinishBodyDrag(RagdollHandle handle)
        {
            if (!isServer || !handle || activeTarget != handle) return;
            handle.ServerCancel(this);
            ServerInteractionCompleted(handle);
        }

        /// <summary>
        /// Swaps a body drag for carrying a severed part. Every eligibility check runs before the
        /// drag ends, so a refused part leaves the drag alone. If ServerPickup itself fails, the
        /// drag has already ended.
        /// </summary>
        internal bool ServerTakeSeveredPart(RagdollHandle handle, PhysicalItem part)
        {
            if (!isServer || !handle || activeTarget != handle || !part || !part.Definition
                || part.Definition.CarryMode == CarryMode.DragOnly || part.State != PhysicalItemState.Free
                || HeldItem || !CanStartInteraction || AvailableHands < part.RequiredHands)
                return false;
            ServerFinishBodyDrag(handle);
            return part.ServerPickup(this);
        }

        /// <summary>
        /// An actionId of 0 means use the current server action id, so callers must call this
        /// before clearing that id.
        /// </summary>
        private void NotifyInteractionEnded(NetworkInteraction target, bool completed, uint actionId = 0)
        {
            if (!isServer || !owner.HasValue || !target) return;
            InteractionEndedTargetRpc(owner.Value, target, completed, actionId == 0 ? serverActiveActionId : actionId);
        }

        /// <summary>
        /// Owner-side end notice. Drag confirmations always run. The finished events fire only when
        /// the id matches the pending action and the target matches the local one; then the local
        /// target is cleared.
        /// </summary>
        [TargetRpc(settings: TargetRPCSettings.DontBatch)]
        private void InteractionEndedTargetRpc(PlayerID player, NetworkIdentity identity, bool completed,
            uint actionId)
        {
            if (isOwner && identity is PhysicalItem item) item.ConfirmOwnerDragEnd(actionId);
            if (isOwner && identity is RagdollHandle handle) handle.ConfirmOwnerDragEnd(actionId);
            if (!isOwner || actionId != pendingActionId || identity is not NetworkInteraction target
                || localTarget != target) return;
            localTarget = null;
            InteractionLatencyTelemetry.Record(actionId, completed ? "end.complete" : "end.cancel", target, 0f);
            InteractionFinished?.Invoke(target, completed);
            if (completed) presentation?.PlayInteractionCompletion(target.Mode);
            PromptStateChanged?.Invoke();
        }

        /// <summary>
        /// Puts an item in the hand only when the hand is empty and the item is not already
        /// carried. An origin slot of -1 means it did not come from a slot.
        /// </summary>
        internal void ServerAssignHeldItem(PhysicalItem item)
        {
            if (!isServer || !item || CarriesItem(item) || HeldItem) return;
            heldItem.value = item; heldOriginSlot.value = -1;
            RecalculateConstraints();
            InventoryChanged?.Invoke();
        }

        internal void ServerSetInitialReturnSlot(PhysicalItem item, int slot)
        {
            // Stock placement: remember where this item belongs without consuming the
            // controller's single hand or making the player appear to own the object.
            if (!isServer || HeldItem != item || slot < 0 || slot >= SlotCount || SlotItem(slot)) return;
            // The slot must be in range and empty; the held item itself stays in the hand.
            heldOriginSlot.value = (sbyte)slot;
            InventoryChanged?.Invoke();
        }

        /// <summary>
        /// An item can be stowed when it has a definition, that definition accepts this carrier's
        /// tags, and every stow policy on this object agrees.
        /// </summary>
        public bool CanStowItem(PhysicalItem item) => item
            && item.Definition
            && item.Definition.CanStowWith(carrierTags)
            && PoliciesAllow(item);

        private bool PoliciesAllow(PhysicalItem item)
        {
            // Items spawn while this component is being auto-created on its loadout host;
            // cache only after Unity has finished attaching those policy components.
            stowPolicies ??= GetComponents<IInventoryStowPolicy>();
            // With no policy components the array is empty and every item passes.
            for (int index = 0; index < stowPolicies.Length; index++)
                if (!stowPolicies[index].CanStow(item)) return false;
            return true;
        }

        /// <summary>
        /// Removes the item from every slot that holds it and from the hand. Constraints and events
        /// are updated only when something was really removed.
        /// </summary>
        internal void ServerClearHeldItem(PhysicalItem item)
        {
            if (!isServer || !item) return;
            bool removed = false;
            for (int index = 0; index < slots.Length; index++)
            {
                if (slots[index] == item) { slots[index] = null; removed = true; }
            }
            if (HeldItem == item) { heldItem.value = null; heldOriginSlot.value = -1; removed = true; }
            if (!removed) return; // stale release completions must not clear current inventory constraints.
            RecalculateConstraints();
            InventoryChanged?.Invoke();
        }

        /// <summary>
        /// Drops stored and dragged items that need more hands than are now free.
        /// droppingUnholdable makes a nested call during the drops return at once, and the finally
        /// block resets it even if a drop throws.
        /// </summary>
        internal void ServerDropItemsNeedingLostHands()
        {
            if (!isServer || droppingUnholdable) return;
            droppingUnholdable = true;
            try
            {
                // Free hands are read once, so every item is compared with the same count taken
                // before any drop.
                int availableHands = AvailableHands;
                for (int index = 0; index < slots.Length; index++)
                    if (slots[index] is PhysicalItem stored && stored && stored.RequiredHands > availableHands)
                        stored.ServerDrop(this);
                if (DraggedItem && DraggedItem.RequiredHands > availableHands) DraggedItem.ServerDrop(this);
            }
            finally
            {
                droppingUnholdable = false;
            }
        }
        internal void ServerDropAllSlots()
        {
            if (!isServer) return;
            HeldItem?.ServerDrop(this);
            for (int index = 0; index < slots.Length; index++)
                (slots[index] as PhysicalItem)?.ServerDrop(this);
        }

        /// <summary>
        /// The slot index is bounded by the slot array before it is resolved into a stow, draw or
        /// cursor action.
        /// </summary>
        [ServerRpc]
        private void RequestSlotPressServerRpc(byte slot, RPCInfo info = default)
        {
            if (info.sender != owner || slot >= slots.Length) return;
            ServerApplySlotPress(ResolveSlotPress(slot));
        }

        [ServerRpc]
        private void RequestQuickStowServerRpc(RPCInfo info = default)
        {
            if (info.sender != owner) return;
            int slot = PreferredStowSlot();
            if (!HeldItem || slot < 0) return;
            // Quick stow moves the held item into the preferred slot and draws nothing. The cursor
            // value -2 is negative, so ServerApplySlotPress leaves the cursor as it is.
            ServerApplySlotPress(new SlotPressResult(SlotAction.Stow, slot, -1, -2));
        }

        [ServerRpc]
        private void RequestCycleServerRpc(sbyte direction, RPCInfo info = default)
        {
            if (info.sender != owner || slots.Length == 0) return;
            ServerApplySlotPress(ResolveScrollPress(direction));
        }

        /// <summary>
        /// Applies a resolved slot action on the server. Stowing runs before drawing, but the
        /// stored item is read first, so a press that stows into and draws from the same slot swaps
        /// the hand and that slot. Nothing happens while a control station is in use or the shop
        /// locks the inventory.
        /// </summary>
        private void ServerApplySlotPress(SlotPressResult press)
        {
            if (CurrentStation is Player.IStationControlInput) return;
            if (!isServer || DwarfInn.ShopPolicy.InventoryLocked || press.Action == SlotAction.None) return;
            PhysicalItem held = HeldItem, stored = press.DrawFrom >= 0 ? SlotItem(press.DrawFrom) : null;
            if (press.StowInto >= 0)
            {
                // A stow that cannot happen ends the whole press before any state changes, so a
                // swap is never half done.
                if (!held || !CanStowItem(held)) return;
                slots[press.StowInto] = held; heldItem.value = null; heldOriginSlot.value = -1;
            }
            if (press.DrawFrom >= 0 && stored)
            {
                // When stow and draw use the same slot, that slot takes the previously held item;
                // otherwise the drawn slot is left empty.
                slots[press.DrawFrom] = press.DrawFrom == press.StowInto ? held : null;
                heldItem.value = stored; heldOriginSlot.value = (sbyte)press.DrawFrom;
                inventoryCursor.value = (sbyte)press.DrawFrom;
                stored.HandlingObserversRpc((byte)DwarfInn.ItemHandling.Draw);
            }
            if (press.Cursor >= 0) inventoryCursor.value = (sbyte)press.Cursor;
            RecalculateConstraints();
            InventoryChanged?.Invoke();
        }
        /// <summary>
        /// One dragged item at a time: assigning is refused while a different item is dragged, and
        /// assigning the same item again is allowed.
        /// </summary>
        internal void ServerAssignDraggedItem(PhysicalItem item)
        {
            if (!isServer || (DraggedItem && DraggedItem != item)) return;
            draggedItem.value = item;
            RecalculateConstraints();
        }

        /// <summary>
        /// Only the item that is currently dragged can clear the drag, so a stale clear for another
        /// item is ignored.
        /// </summary>
        internal void ServerClearDraggedItem(PhysicalItem item)
        {
            if (!isServer || DraggedItem != item) return;
            draggedItem.value = null;
            RecalculateConstraints();
        }

        internal void ServerSetStation(OccupiedStation value)
        {
            if (!isServer) return;
            workstation.value = value;
            RecalculateConstraints();
        }

        /// <summary>Server-side recovery: tell the owning client to move to the target.</summary>
        internal void ServerPlaceAt(Transform target, bool preserveView = false)
        {
            if (!isServer || !target || !owner.HasValue) return;
            PlaceAtTargetRpc(owner.Value, target.position, target.rotation, preserveView);
        }

        /// <summary>Server-side recovery to an explicit position and rotation.</summary>
        internal void ServerPlaceAt(Vector3 position, Quaternion rotation, bool preserveView = false)
        {
            if (!isServer || !owner.HasValue) return;
            PlaceAtTargetRpc(owner.Value, position, rotation, preserveView);
        }

        /// <summary>
        /// Colliders do not move merely because their transform is assigned. Disable the
        /// character controller first, then re-enable it in its resolved position.
        /// </summary>
        [TargetRpc(settings: TargetRPCSettings.DontBatch)]
        private void PlaceAtTargetRpc(PlayerID player, Vector3 position, Quaternion rotation, bool preserveView)
        {
            if (!isOwner || !motor) return;
            bool restoreView = preserveView && presentation != null;
            Pose previousCamera = restoreView
                ? presentation.CaptureCameraWorldPose() : new Pose();
            var controller = motor.GetComponent<CharacterController>();
            if (controller) controller.enabled = false;
            // Moving-surface tracking is reset only when the motor has a movement-mode component,
            // so the teleport is not counted as surface motion.
            if (motor.GetComponent<Player.IPlayerMovementMode>() != null)
                motor.ResetMovingSurfaceTracking();
            transform.SetPositionAndRotation(position, rotation);
            if (controller) controller.enabled = true;
            if (restoreView) presentation.RestoreCameraWorldPose(previousCamera);
        }
    }
}
