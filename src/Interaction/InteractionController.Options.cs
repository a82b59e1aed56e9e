/*
 * Builds the list of things the player can interact with, starts an interaction on the owning
 * client with predicted feedback, and lets the server accept or refuse it. Each refresh casts a
 * plain ray and two sphere casts along the aim ray, then filters, ranks and splits the hits into
 * main and secondary channel lists, keeping the nearest refused target and its reason for the
 * prompt. BeginLocal tags each attempt with a new action id, predicts punches, pickups and drags,
 * and sends RequestBeginServerRpc. The server checks the input tick against a rewind window, then
 * the aim and the hit, and starts the target. It always answers through BeginResultTargetRpc,
 * which the client matches to pendingActionId to confirm drag anchors or undo its prediction.
 * Sync-variable callbacks reconcile predicted inventory with server state and raise prompt events.
 */
using System;
using System.Collections.Generic;
using DwarfInn;
using Physical;
using PurrNet;
using Player;
using UnityEngine;

namespace Interaction
{
    public sealed partial class InteractionController : NetworkBehaviour
    {
        /// <summary>
        /// Client-side start of an action. pendingActionId is incremented before any prediction, so
        /// the melee swing, pickup prediction, drags, telemetry and the RPC all carry the same id
        /// for the later server reply to match.
        /// </summary>
        void BeginLocal(InteractionOption option, NetworkInteraction focus = null)
        {
            // Any repeat of the empty-hand input is halted before the new action begins.
            emptyHandInput.StopRepeating();
            // With empty hands a punch plays locally at once: right punch for a physical item,
            // left for anything else, mirroring the choice the server makes for
            // ServerPlayVisualAction.
            if (!HeldItem && GetComponent<InnUnarmedCombat>() is { } combat)
                combat.PlayLocal(option.Target is PhysicalItem
                    ? PlayerVisualAction.PunchRight
                    : PlayerVisualAction.PunchLeft);
            // An empty-handed grab of an item also starts the unarmed combat component's
            // pickup-return motion for that item.
            if (option.Target is PhysicalItem pickup && !HeldItem &&
                GetComponent<InnUnarmedCombat>() is { } cachedCombat)
                cachedCombat.BeginPickupReturn(pickup);

            // Pre-increment: if nextActionId was 4, both become 5, so a late reply for an earlier
            // attempt fails the actionId check in BeginResultTargetRpc.
            pendingActionId = ++nextActionId;
            // Reads 0 when there is no network manager or tick module; the server converts this
            // client tick with ServerInputTick before range-checking it.
            var predictionTick = networkManager?.tickModule?.syncedPreciseTick ?? 0;
            InteractionLatencyTelemetry.Record(pendingActionId, "begin.input", option.Target);
            // Local melee prediction needs ownership and a live tick module; it is keyed to the
            // same id the server passes to ServerPrepareAim.
            if (option.Target is MeleeInteraction predictedMeleeSource && isOwner &&
                networkManager != null && networkManager.tickModule != null)
                predictedMeleeSource.BeginLocalSwing(pendingActionId);
            // localTarget is what BeginResultTargetRpc inspects and clears on rejection, so it
            // must be set before the RPC is sent.
            localTarget = option.Target;
            localChannel = option.Channel;
            localProgressTarget = option.Target;
            localHoldStartedAt = Time.time;
            // Must follow the id increment, since PredictPickup keys the predicted carry to
            // pendingActionId.
            PredictPickup(option.Target);
            // Items drag only when IsDragTarget accepts them, while a ragdoll handle always starts
            // an owner drag with its sub-target and local hit point.
            if (option.Target is PhysicalItem draggedItem && IsDragTarget(draggedItem))
                draggedItem.BeginOwnerDrag(this, option.HitPoint, pendingActionId);
            if (option.Target is RagdollHandle draggedBody)
                draggedBody.BeginOwnerDrag(this, option.SubTargetId, option.LocalHitPoint, pendingActionId);
            // The aim ray is sent so the server can compare its origin with the recorded origin
            // nearest the input tick in TryValidateActionAim.
            var aim = AimRay;
            RequestBeginServerRpc(option.Target, option.Channel, option.HitPoint, option.SubTargetId,
                option.LocalHitPoint, focus, aim.origin, aim.direction, pendingActionId, predictionTick);
            PromptStateChanged?.Invoke();
            // Recorded after the RPC is queued and the prompt event raised, so the gap from
            // begin.input spans all local feedback work.
            InteractionLatencyTelemetry.Record(pendingActionId, "begin.visible", option.Target);
        }

        void PredictPickup(NetworkInteraction target)
        {
            // Only clients predict a pickup, and only with empty hands. Two-player and drag-only
            // items are left to the server's answer.
            if (isServer || HeldItem || target is not PhysicalItem item || !item.Definition ||
                item.Definition.CarryMode is (CarryMode.TwoPlayer or CarryMode.DragOnly)) return;

            // The item appears carried by this controller for pickupPredictionSeconds under the
            // current action id; a rejection later undoes it with CancelPredictedCarry.
            item.PredictCarriedBy(this, pickupPredictionSeconds, pendingActionId);
            // The inventory is predicted as well; ReconcileInventoryPrediction drops the
            // prediction once synced state matches it, and a rejection clears it in
            // BeginResultTargetRpc.
            PredictInventory(item, -1, -1, null, -2);
            InteractionLatencyTelemetry.Record(pendingActionId, "pickup.visible", item);
        }

        /// <summary>
        /// Builds an option for using the held item itself. It fails when nothing usable is held,
        /// when the use belongs to another channel, or when a socket placement is available, since
        /// placement wins. A use needing no focus is offered at distance 0 at its own interaction
        /// position; otherwise the first sorted option the use accepts becomes the focus and
        /// supplies the distance and hit data.
        /// </summary>
        public bool TryGetHeldUseOption(InteractionChannel channel,
            out InteractionOption option, out NetworkInteraction focus)
        {
            option = default;
            focus = null;
            var use = HeldItem ? HeldItem.HeldInteraction : null;
            if (!use || use.Channel != channel ||
                TryGetPlacementOption(out _))
                return false;
            if (!use.RequiresFocusedTarget)
            {
                option = new InteractionOption(use, 0f, use.InteractionPosition);
                return true;
            }

            var target = BestFocusTarget(channel, use);
            if (!target.Target) return false;
            focus = target.Target;
            option = new InteractionOption(use, target.Distance, target.HitPoint,
                target.SubTargetId, target.LocalHitPoint);
            return true;
        }

        /// <summary>Only sockets and sleeper stab zones may be targeted
        /// through a trigger collider.</summary>
        public static bool AllowsTriggerTarget(NetworkInteraction target) =>
            target is ItemSocket || target is SleeperStabInteraction;

        /// <summary>
        /// Requires a held melee item. The first actionable stab zone in the sorted options is
        /// returned; failing that, the nearest refused stab zone saved by RefreshOptions is
        /// returned so the caller can show KillingBlockReason. RefreshOptions clears that saved
        /// option whenever an actionable stab option exists, so the two paths never both apply.
        /// </summary>
        public bool TryGetKillingOption(out InteractionOption option)
        {
            if (!HeldItem || !HeldItem.GetComponent<MeleeInteraction>())
            {
                option = default;
                return false;
            }

            for (int i = 0; i < options.Count; i++)
            {
                if (options[i].Target is SleeperStabInteraction stab && stab.IsActionable)
                {
                    option = options[i];
                    return true;
                }
            }

            if (blockedKillingOption.Target)
            {
                option = blockedKillingOption;
                return true;
            }

            option = default;
            return false;
        }

        /// <summary>
        /// Returns the highest-ranked socket in options that is empty, actionable and accepts the
        /// held item; with empty hands nothing qualifies and it returns false.
        /// </summary>
        public bool TryGetPlacementOption(out InteractionOption option)
        {
            if (HeldItem)
            {
                for (int i = 0; i < options.Count; i++)
                {
                    if (options[i].Target is ItemSocket socket && !socket.Occupant &&
                        socket.IsActionable && socket.Accepts(HeldItem))
                    {
                        option = options[i];
                        return true;
                    }
                }
            }

            option = default;
            return false;
        }

        /// <summary>True for the local player's own carried item or any of
        /// its children.</summary>
        bool IsOwnHeldItem(NetworkInteraction target)
        {
            var held = HeldItem;
            // Only a Carried or CoCarried item that this controller holds counts. An item merely
            // referenced by HeldItem in another state stays targetable.
            if (!held || held.State is not (PhysicalItemState.Carried or PhysicalItemState.CoCarried))
                return false;
            // An item in a carried state that this controller does not hold remains targetable.
            if (!held.IsHeldBy(this))
                return false;
            // Any transform beneath the held item counts as part of it, so its child colliders are
            // excluded too.
            return target == held || target.transform.IsChildOf(held.transform);
        }

        /// <summary>
        /// A missing motor counts as an emote wheel that is not open.
        /// </summary>
        public bool InputBlocked => lifeLocked || ragdollLocked || (motor && motor.IsEmoteWheelOpen);

        /// <summary>The nearest target RefreshOptions had to refuse with a
        /// reason (say a <see cref="SleeperStabInteraction"/> withheld by its own
        /// CanInteractAt rule) — <see cref="options"/> only ever holds targets
        /// there's something to do with, so without this the player's
        /// crosshair gives no indication why such a target doesn't react.</summary>
        public NetworkInteraction BlockedTarget { get; private set; }
        /// <summary>
        /// The killing state is reset every time, but the rest is skipped and no events fire when
        /// there were no options and no blocked reason, so repeated calls on an empty state stay
        /// silent. It reads BlockedReason.Length, so BlockedReason is expected to be non-null.
        /// </summary>
        void ClearOptions()
        {
            blockedKillingOption = default;
            KillingBlockReason = string.Empty;
            bool hadBlockedReason = BlockedReason.Length > 0;
            if (options.Count == 0 && !hadBlockedReason) return;
            options.Clear();
            mainOptions.Clear();
            secondaryOptions.Clear();
            BlockedReason = string.Empty;
            BlockedTarget = null;
            OptionsChanged?.Invoke();
            PromptStateChanged?.Invoke();
        }

        /// <summary>
        /// Rebuilds all option state from the current aim. The previous best options, held-use
        /// focus and both reasons are snapshotted first, so OptionsChanged and PromptStateChanged
        /// fire only when something the prompt shows has changed.
        /// </summary>
        void RefreshOptions()
        {
            var policy = GetComponent<IPlayerInteractionPolicy>();
            var oldMain = GetBestOption(InteractionChannel.Main);
            var oldSecondary = GetBestOption(InteractionChannel.Secondary);
            var oldFocus = HeldFocusTarget();
            var oldReason = KillingBlockReason;
            var oldBlockedReason = BlockedReason;
            var oldBlockedTarget = BlockedTarget;
            BlockedReason = string.Empty;
            BlockedTarget = null;
            float blockedDistance = float.PositiveInfinity;
            blockedKillingOption = default;
            KillingBlockReason = string.Empty;
            options.Clear();
            mainOptions.Clear();
            secondaryOptions.Clear();
            directlyAimed.Clear();
            pickupAimHits.Clear();

            var aim = AimRay;
            // A plain ray, including triggers, finds exactly what the crosshair is on; its results
            // only fill directlyAimed, which the sort uses as a tiebreak between socket targets.
            int directCount = Physics.RaycastNonAlloc(aim.origin, aim.direction, directAimHits,
                reach, interactionMask, QueryTriggerInteraction.Collide);
            for (int i = 0; i < directCount; i++)
            {
                var hit = directAimHits[i];
                var collider = hit.collider;
                if (!collider || collider.transform.IsChildOf(transform)) continue;
                // Every NetworkInteraction on the collider or its parents, inactive ones included,
                // is considered. Because of the IsSocketTarget check, directlyAimed only ever
                // holds sockets and socketed items.
                foreach (var candidate in collider.GetComponentsInParent<NetworkInteraction>(true))
                {
                    if (!candidate || candidate is HeldItemInteraction || IsOwnHeldItem(candidate) ||
                        (collider.isTrigger && !AllowsTriggerTarget(candidate)) ||
                        (candidate is ItemSocket socket && !socket.OffersFocus(this)) ||
                        !IsSocketTarget(candidate))
                        continue;
                    directlyAimed.Add(candidate);
                }
            }

            // Item-specific aim assistance is a separate query so its wider
            // radius does not change the shared reach check.
            int pickupRayHitCount = Physics.SphereCastNonAlloc(aim.origin, PickupAimAssistRadius,
                aim.direction, pickupAimRayHits, reach, interactionMask, QueryTriggerInteraction.Ignore);
            // Keeps the nearest hit for each item: an item whose two colliders are hit at 1.4 and
            // 1.1 is stored once with the 1.1 hit. Triggers are ignored in this query.
            for (int i = 0; i < pickupRayHitCount; i++)
            {
                var hit = pickupAimRayHits[i];
                if (!hit.transform || hit.transform == transform || hit.transform.IsChildOf(transform))
                    continue;
                foreach (var item in hit.transform.GetComponentsInParent<PhysicalItem>(true))
                {
                    if (!item || IsOwnHeldItem(item)) continue;
                    if (!pickupAimHits.TryGetValue(item, out var current) ||
                        hit.distance < current.distance)
                        pickupAimHits[item] = hit;
                }
            }

            // The main candidate query uses sphereRadius and includes triggers; per-target filters
            // below decide which trigger hits count.
            int count = Physics.SphereCastNonAlloc(aim.origin, sphereRadius,
                aim.direction, targetHits, reach, interactionMask, QueryTriggerInteraction.Collide);
            for (int i = 0; i < count; i++)
            {
                var hit = targetHits[i];
                if (!hit.transform || hit.transform == transform || hit.transform.IsChildOf(transform))
                    continue;

                // hitInteractions is a reused buffer, cleared for each hit before
                // GetComponentsInParent fills it.
                hitInteractions.Clear();
                hit.collider.transform.GetComponentsInParent(true, hitInteractions);
                for (int j = 0; j < hitInteractions.Count; j++)
                {
                    var target = hitInteractions[j];
                    // The policy component is optional; when present it can veto any target before
                    // other checks.
                    if (policy != null && !policy.ShouldOffer(target)) continue;
                    // Pickup items use the hit from the item-specific aim
                    // query; an item that query missed is skipped.
                    var requestedHit = hit;
                    if (target is PhysicalItem item && !pickupAimHits.TryGetValue(target, out requestedHit))
                        continue;
                    // Trigger colliders are ignored except for sockets and
                    // sleeper stab zones.
                    if (requestedHit.collider.isTrigger && !AllowsTriggerTarget(target)) continue;
                    // A socket that declines focus is skipped.
                    if (target is ItemSocket declinedSocket && !declinedSocket.OffersFocus(this))
                        continue;
                    // TryCreateInteractionHit both filters the target and turns the world hit into
                    // the sub-target id and local point that the server later validates.
                    if (!target || target is HeldItemInteraction || IsOwnHeldItem(target) ||
                        !target.TryCreateInteractionHit(requestedHit, out ushort subTargetId, out Vector3 localHitPoint))
                        continue;
                    if (!target.CanInteractAt(this, requestedHit.point, out string rejection))
                    {
                        // Remember the nearest refused target and its reason; a
                        // sleeper a held melee weapon could stab also keeps the
                        // blocked killing option.
                        if (target is SleeperStabInteraction stab && stab.IsActionable &&
                            HeldItem && HeldItem.GetComponent<MeleeInteraction>())
                        {
                            // Among refused stab zones the nearest wins: zones at 1.8 and 1.2
                            // leave the 1.2 one and its reason.
                            if (!blockedKillingOption.Target ||
                                requestedHit.distance < blockedKillingOption.Distance)
                            {
                                blockedKillingOption = new InteractionOption(target,
                                    requestedHit.distance, requestedHit.point, subTargetId, localHitPoint);
                                KillingBlockReason = rejection;
                            }
                        }

                        // Only refusals that carry a message compete, so a nearer refusal with no
                        // message never becomes BlockedTarget.
                        if (requestedHit.distance < blockedDistance && !string.IsNullOrEmpty(rejection))
                        {
                            blockedDistance = requestedHit.distance;
                            BlockedReason = rejection;
                            BlockedTarget = target;
                        }
                        continue;
                    }

                    var option = new InteractionOption(target, requestedHit.distance, requestedHit.point,
                        subTargetId, localHitPoint);
                    // A target reached through several colliders keeps one option at its nearest
                    // distance: hits at 2.0 then 1.5 leave the 1.5 option.
                    int existing = IndexOfTarget(target);
                    if (existing < 0) options.Add(option);
                    else if (requestedHit.distance < options[existing].Distance)
                        options[existing] = option;
                }
            }

            // With empty hands, a pickup item at about the same distance or
            // nearer takes precedence over a ragdoll body option.
            if (!HeldItem)
            {
                // Each option i is dropped if any option j preempts it as a body; the break stops
                // after the first match. Example: a pickup at 1.6 and a body at 1.4 gives 1.6 <=
                // 1.7, so the body goes; with the pickup at 1.8 it stays.
                var suppressedBodies = new HashSet<NetworkInteraction>();
                for (int i = 0; i < options.Count; i++)
                    for (int j = 0; j < options.Count; j++)
                        if (PickupPreemptsBody(options[j], options[i]))
                        {
                            suppressedBodies.Add(options[i].Target);
                            break;
                        }
                options.RemoveAll(candidate => suppressedBodies.Contains(candidate.Target));
            }

            // Higher Priority sorts first. On equal priority, a directly aimed socket target sorts
            // before one that is not, as true.CompareTo(false) is positive and places b ahead.
            // Otherwise InteractionOption's own CompareTo decides.
            options.Sort((a, b) =>
            {
                int priority = b.Priority.CompareTo(a.Priority);
                if (priority != 0) return priority;
                // On equal priority, a socket target wins only when it is
                // directly aimed at.
                bool socketOverrules = IsSocketTarget(b.Target) && directlyAimed.Contains(b.Target);
                bool rivalSocketOverrules = IsSocketTarget(a.Target) && directlyAimed.Contains(a.Target);
                int intentional = socketOverrules.CompareTo(rivalSocketOverrules);
                if (intentional != 0) return intentional;
                return a.CompareTo(b);
            });

            // Focus-only targets stay in options, where held uses can still pick them as focus,
            // but never enter the channel lists. Drag targets are withheld while holding an item,
            // and set the drag hint only if no refusal reason was found.
            for (int i = 0; i < options.Count; i++)
            {
                if (options[i].Target.FocusOnly) continue;
                if (IsDragTarget(options[i].Target) && HeldItem)
                {
                    if (string.IsNullOrEmpty(BlockedReason))
                    {
                        BlockedReason = "Free a hand to drag.";
                        BlockedTarget = options[i].Target;
                    }
                    continue;
                }
                (options[i].Channel == InteractionChannel.Main ? mainOptions : secondaryOptions)
                    .Add(options[i]);
            }

            // An actionable stab option replaces the saved refused one, so TryGetKillingOption
            // falls back to the refusal only when no stab is possible.
            foreach (var option in options)
            {
                if (option.Target is SleeperStabInteraction stab && stab.IsActionable)
                {
                    blockedKillingOption = default;
                    KillingBlockReason = string.Empty;
                    break;
                }
            }

            // Comparing against the snapshots keeps per-refresh events limited to visible changes.
            if (oldMain != GetBestOption(InteractionChannel.Main) ||
                oldSecondary != GetBestOption(InteractionChannel.Secondary) ||
                oldFocus != HeldFocusTarget() ||
                oldBlockedReason != BlockedReason ||
                oldBlockedTarget != BlockedTarget ||
                oldReason != KillingBlockReason)
            {
                OptionsChanged?.Invoke();
                PromptStateChanged?.Invoke();
            }
        }

        /// <summary>
        /// The channel lists are already sorted, so the first entry is the best; null when the list
        /// is empty.
        /// </summary>
        public NetworkInteraction GetBestOption(InteractionChannel channel)
        {
            var source = channel == InteractionChannel.Main ? mainOptions : secondaryOptions;
            return source.Count > 0 ? source[0].Target : null;
        }

        /// <summary>
        /// A socket, or a physical item whose Socket reference is set.
        /// </summary>
        static bool IsSocketTarget(NetworkInteraction target) =>
            target is ItemSocket || target is PhysicalItem item && item.Socket;

        /// <summary>True when a pickup item that is neither focus-only nor
        /// continuous lies no farther than a ragdoll body plus a small
        /// margin.</summary>
        internal static bool PickupPreemptsBody(InteractionOption pickup, InteractionOption body) =>
            pickup.Target is PhysicalItem && !pickup.Target.FocusOnly &&
            pickup.Mode != InteractionMode.Continuous &&
            body.Target is RagdollHandle && pickup.Distance <= body.Distance + 0.3f;

        /// <summary>Pickup items use the item aim-assist radius; every other
        /// target uses the given default.</summary>
        public static float AimAssistRadius(NetworkInteraction target, float defaultRadius)
        {
            if (target is not PhysicalItem) return defaultRadius;
            return PickupAimAssistRadius;
        }

        /// <summary>
        /// Only a held use that requires focus has a focus target; the result takes part in
        /// RefreshOptions' change detection.
        /// </summary>
        NetworkInteraction HeldFocusTarget()
        {
            var use = HeldItem ? HeldItem.HeldInteraction : null;
            return use && use.RequiresFocusedTarget ? BestFocusTarget(use.Channel, use).Target : null;
        }

        /// <summary>
        /// Scans options in sorted order, so the result is the highest-ranked target the held use
        /// accepts, skipping the held use itself. Returns a default option with no Target when none
        /// qualifies.
        /// </summary>
        InteractionOption BestFocusTarget(InteractionChannel channel, HeldItemInteraction heldUse)
        {
            for (int i = 0; i < options.Count; i++)
            {
                var candidate = options[i];
                if (candidate.Target && candidate.Target != heldUse &&
                    heldUse.IsValidFocusedTarget(this, candidate))
                    return candidate;
            }
            return default;
        }

        InteractionOption GetBestOptionData(InteractionChannel channel)
        {
            var source = channel == InteractionChannel.Main ? mainOptions : secondaryOptions;
            return source.Count > 0 ? source[0] : default;
        }

        /// <summary>
        /// Linear search used to merge repeated hits on one target into a single option.
        /// </summary>
        int IndexOfTarget(NetworkInteraction target)
        {
            for (int i = 0; i < options.Count; i++)
                if (options[i].Target == target) return i;
            return -1;
        }

        /// <summary>
        /// Sync callbacks for the held-origin slot and the slot array both try to retire the
        /// inventory prediction before notifying listeners.
        /// </summary>
        void OnHeldOriginChanged(sbyte _)
        {
            ReconcileInventoryPrediction();
            InventoryChanged?.Invoke();
            PromptStateChanged?.Invoke();
        }

        void OnSlotsChanged(SyncArrayChange<NetworkIdentity> _)
        {
            ReconcileInventoryPrediction();
            InventoryChanged?.Invoke();
            PromptStateChanged?.Invoke();
        }

        void OnPromptValueChanged(float _) => ProgressChanged?.Invoke();
        /// <summary>
        /// When the held item clears, the release arming and the server-side release item are reset
        /// as well.
        /// </summary>
        void OnHeldItemChanged(NetworkIdentity _)
        {
            ReconcileInventoryPrediction();
            if (!HeldItem)
            {
                releaseArmed = false;
                serverReleaseItem = null;
            }
            PromptStateChanged?.Invoke();
        }

        /// <summary>
        /// Clears the prediction only when every synced field and every slot equal the predicted
        /// values. Any mismatch keeps it, leaving a later sync change or the rejection path to
        /// clear it.
        /// </summary>
        void ReconcileInventoryPrediction()
        {
            if (!predictingInventory || heldItem.value != predictedHeld ||
                heldOriginSlot.value != predictedHeldOriginSlot ||
                inventoryCursor.value != predictedInventoryCursor ||
                predictedSlots == null || predictedSlots.Length != slots.Length)
                return;

            for (int i = 0; i < slots.Length; i++)
                if (slots[i] != predictedSlots[i])
                    return;
            ClearInventoryPrediction();
        }

        void OnWorkstationChanged(NetworkIdentity _) => PromptStateChanged?.Invoke();
        void OnDraggedItemChanged(NetworkIdentity _) => PromptStateChanged?.Invoke();

        /// <summary>
        /// Runs only for the owner; it does nothing when nothing is held or the held item has no
        /// firearm component.
        /// </summary>
        [ServerRpc(requireOwnership: true)]
        void RequestReloadServerRpc(RPCInfo info = default)
        {
            if (info.sender != owner) return;
            var item = HeldItem;
            if (!item) return;
            var firearm = item.GetComponent<FirearmInteraction>();
            if (firearm) firearm.ServerReload();
        }

        /// <summary>
        /// Server side of BeginLocal. Every path past the tick and aim checks ends in the finally
        /// block, so the client always receives a result for its action id, including after the
        /// early returns inside the try.
        /// </summary>
        [ServerRpc(requireOwnership: true)]
        void RequestBeginServerRpc(NetworkIdentity identity, InteractionChannel channel,
            Vector3 hitPoint, ushort subTargetId, Vector3 localHitPoint,
            NetworkIdentity focusIdentity, Vector3 requestedOrigin, Vector3 requestedDirection,
            uint actionId, double inputTick, RPCInfo info = default)
        {
            if (info.sender != owner) return;
            bool started = false, paidPickup = false;
            Vector3 dragAnchor = Vector3.zero;
            // Only input ticks inside the rewind window around the current
            // synced tick are accepted.
            var tickModule = networkManager?.tickModule;
            double now = tickModule?.syncedPreciseTick ?? 0d;
            // The window spans maximumRewindSeconds in ticks; for example 0.5 s at a tickDelta of
            // 0.0333 is about 15 ticks. Mathf.Max guards against a zero delta, and 0.0333 is used
            // when there is no tick module.
            double maxInputAge = maximumRewindSeconds
                / Mathf.Max(0.0001f, tickModule?.tickDelta ?? 0.0333f);
            double earliest = now - maxInputAge;
            double serverInputTick = ServerInputTick(inputTick);
            double maxInputLead = maximumRewindSeconds
                / Mathf.Max(0.0001f, tickModule?.tickDelta ?? 0.0333f);
            // Accepted ticks lie from now minus the window to now plus the same width; NaN or
            // infinite ticks are rejected.
            bool inputTickIsUsable = double.IsFinite(serverInputTick) &&
                serverInputTick >= earliest &&
                serverInputTick <= now + maxInputLead;
            // Latency in seconds is the tick gap times tickDelta; -999 marks a tick that could not
            // be converted.
            InteractionLatencyTelemetry.Record(actionId, "begin.server", identity,
                double.IsFinite(serverInputTick)
                    ? (float)((now - serverInputTick) * (tickModule?.tickDelta ?? 0f))
                    : -999f);
            InteractionLatencyTelemetry.Record(actionId, "begin.clock.offset", identity,
                (float)(clientTickOffset * (tickModule?.tickDelta ?? 0f)));
            if (!inputTickIsUsable)
            {
                InteractionLatencyTelemetry.Record(actionId, "begin.invalid.tick", identity);
            }
            // TryValidateActionAim writes serverActionOrigin and serverActionDirection on success,
            // and the punch visual and later checks read them.
            if (!inputTickIsUsable || !CanStartInteraction ||
                !TryValidateActionAim(requestedOrigin, requestedDirection,
                    out serverActionOrigin, out serverActionDirection, serverInputTick))
            {
                BeginResultTargetRpc(owner.Value, actionId, false, false, Vector3.zero);
                return;
            }
            // serverActionAimValid is true only while this request runs; the finally block resets
            // it.
            serverActionAimValid = true;
            // A tick from slightly ahead of the server is treated as now.
            serverActionInputTick = Math.Min(serverInputTick, now);
            try
            {
                if (identity is MeleeInteraction)
                {
                    // Melee targets the view the client saw: the input tick minus the
                    // interpolation delay, clamped into the window.
                    serverActionViewTick = ClampViewTick(serverInputTick - viewInterpolationTicks,
                        earliest, now);
                    serverActionViewAt = Time.time;
                }

                // An active interaction that can no longer continue is
                // cancelled before a new one may start.
                if (activeTarget && !activeTarget.CanContinueInteraction(this, out _))
                {
                    activeTarget.ServerCancel(this);
                    var cancelled = activeTarget;
                    activeTarget = null;
                    progress.value = 0f;
                    NotifyInteractionEnded(cancelled, false);
                    serverActiveActionId = 0;
                }
                // Refuses while another interaction is still active, when the identity is not an
                // interaction, or when the channel does not match; the finally block then reports
                // a rejection.
                if (activeTarget || identity is not NetworkInteraction target || target.Channel != channel) return;
                Rigidbody ragdollTarget = null;
                var currentUse = HeldItem ? HeldItem.HeldInteraction : null;
                // Using the held item itself requires capturing a valid focus target first when
                // the use needs one, and the hit point becomes the use's own position.
                if (target == currentUse)
                {
                    if (currentUse.RequiresFocusedTarget &&
                        !TryCaptureFocusedTarget(currentUse, focusIdentity, subTargetId, hitPoint, localHitPoint))
                        return;
                    hitPoint = currentUse.InteractionPosition;
                }
                else if (!TryValidateInteractionHit(target, hitPoint, subTargetId,
                    localHitPoint, out hitPoint, out ragdollTarget))
                {
                    InteractionLatencyTelemetry.Record(actionId, "begin.reject.hit", identity);
                    return;
                }

                networkPlayer?.ServerCancelEmote();
                if (!HeldItem)
                    networkPlayer?.ServerPlayVisualAction(target is PhysicalItem
                        ? PlayerVisualAction.PunchRight
                        : PlayerVisualAction.PunchLeft, serverActionDirection);
                progress.value = 0f;
                if (target is MeleeInteraction melee)
                    melee.ServerPrepareAim(actionId);
                // ServerBegin can report a paid pickup even when the interaction does not start;
                // that case is handled in the else branch.
                started = target.ServerBegin(this, hitPoint, ragdollTarget, out paidPickup);
                if (started)
                {
                    activeTarget = target;
                    serverActiveActionId = actionId;
                    serverActiveAimOrigin = serverActionOrigin;
                    serverActiveAimDirection = serverActionDirection;
                    // The stored aim stays valid only for continuous interactions.
                    serverActiveAimValid = target.Mode == InteractionMode.Continuous;
                    remoteDragReceivedAt = -10f;
                }
                else
                {
                    // Record the rule that refused the action.
                    if (!paidPickup && !target.CanInteractAt(this, hitPoint, out var rejection))
                        InteractionLatencyTelemetry.Record(actionId, "begin.reject.rule:" + rejection, identity);
                    // A paid pickup still counts as accepted; otherwise a
                    // refused focused use releases its captured target.
                    started = paidPickup;
                    // A paid pickup counts as accepted; otherwise a refused focused use releases
                    // its captured target.
                    if (target == currentUse && !paidPickup) currentUse.ServerReleaseFocusedTarget();
                    NotifyInteractionEnded(target, paidPickup, actionId);
                }
            }
            finally
            {
                serverActionAimValid = false;
                // Reports a drag anchor only when the started target is a ragdoll handle or item
                // that has one for this controller; the anchor is then read a second time into
                // dragAnchor.
                bool movingDragAccepted = started &&
                    ((activeTarget is RagdollHandle ragdoll &&
                      ragdoll.TryGetServerDragAnchor(this, out _)) ||
                     (activeTarget is PhysicalItem draggedItem &&
                      draggedItem.TryGetServerDragAnchor(this, out _)));
                if (movingDragAccepted && activeTarget is RagdollHandle ragdollDrag)
                    ragdollDrag.TryGetServerDragAnchor(this, out dragAnchor);
                else if (movingDragAccepted && activeTarget is PhysicalItem itemDrag)
                    itemDrag.TryGetServerDragAnchor(this, out dragAnchor);
                // A started pickup records the action id on the item.
                if (started && identity is PhysicalItem pickedItem)
                    pickedItem.ServerRecordPickupAction(actionId, this);
                BeginResultTargetRpc(owner.Value, actionId, started, movingDragAccepted,
                    dragAnchor);
                InteractionLatencyTelemetry.Record(actionId, started ? "begin.accept" : "begin.reject", identity);
            }
        }

        /// <summary>
        /// Runs on the owning client. Replies for any id other than pendingActionId are ignored, so
        /// an answer to a superseded attempt cannot confirm or undo the current one.
        /// </summary>
        [TargetRpc]
        void BeginResultTargetRpc(PlayerID player, uint actionId, bool accepted,
            bool hasDragAnchor, Vector3 dragAnchor)
        {
            if (!isOwner || actionId != pendingActionId) return;
            InteractionLatencyTelemetry.Record(actionId, accepted ? "begin.ack" : "begin.denied", localTarget);
            if (accepted && hasDragAnchor && localTarget is RagdollHandle body)
                body.ConfirmOwnerDragAnchor(actionId, dragAnchor);
            if (accepted && hasDragAnchor && localTarget is PhysicalItem movedItem)
                movedItem.ConfirmOwnerDragAnchor(actionId, dragAnchor);
            // An accepted action ends here; a rejection undoes the predicted carry and inventory,
            // ends any owner drag for this id, clears localTarget and reports the interaction as
            // unsuccessful.
            if (accepted || !localTarget) return;
            if (localTarget is PhysicalItem predictedItem)
            {
                predictedItem.CancelPredictedCarry();
                ClearInventoryPrediction();
            }
            if (localTarget is PhysicalItem draggedItem)
                draggedItem.ConfirmOwnerDragEnd(actionId);
            if (localTarget is RagdollHandle draggedBody)
                draggedBody.ConfirmOwnerDragEnd(actionId);
            var rejected = localTarget;
            localTarget = null;
            InteractionFinished?.Invoke(rejected, false);
            PromptStateChanged?.Invoke();
        }


        /// <summary>The server accepts an action's aim only when it is finite,
        /// has a usable direction, and starts near the player's recorded
        /// origin closest to the input tick.</summary>
        internal bool TryValidateActionAim(Vector3 requestedOrigin, Vector3 requestedDirection,
            out Vector3 origin, out Vector3 direction, double inputTick = double.NaN)
        {
            // Without a finite input tick or recorded history, the current InteractionOrigin is
            // the reference. Otherwise the history entry with the closest tick is used: ticks 100,
            // 104 and 107 against input 105 choose 104.
            origin = default;
            direction = default;
            var authoritativeOrigin = InteractionOrigin;
            if (double.IsFinite(inputTick) && actionHistoryCount > 0)
            {
                double bestTickDistance = double.PositiveInfinity;
                for (int i = 0; i < actionHistoryCount; i++)
                {
                    double distance = Math.Abs(actionHistoryTicks[i] - inputTick);
                    if (distance >= bestTickDistance) continue;
                    bestTickDistance = distance;
                    authoritativeOrigin = actionHistoryOrigins[i];
                }
            }
            // Comparing squared lengths avoids a square root; a direction shorter than 0.01 is
            // treated as unusable.
            if (!IsFinite(requestedOrigin) || !IsFinite(requestedDirection) ||
                requestedDirection.sqrMagnitude < 0.0001f ||
                (requestedOrigin - authoritativeOrigin).sqrMagnitude > MaximumActionOriginError * MaximumActionOriginError)
                return false;

            origin = requestedOrigin;
            // The direction is normalized, and the client's origin is kept as long as it lies
            // within the error limit.
            direction = requestedDirection.normalized;
            return true;
        }

        static bool IsFinite(Vector3 value) =>
            float.IsFinite(value.x) && float.IsFinite(value.y) && float.IsFinite(value.z);

        /// <summary>
        /// The focus must pass the same hit validation as a direct interaction, and the held use
        /// receives the server-corrected point and ragdoll body instead of the client's values.
        /// </summary>
        bool TryCaptureFocusedTarget(HeldItemInteraction heldUse, NetworkIdentity focusIdentity,
            ushort subTargetId, Vector3 requestedPoint, Vector3 localHitPoint)
        {
            // The focus target must pass the same hit validation as a direct
            // interaction before the held item captures it.
            if (focusIdentity is not NetworkInteraction focus || focus == heldUse ||
                !TryValidateInteractionHit(focus, requestedPoint, subTargetId,
                localHitPoint, out var focusPoint, out var ragdollTarget)) return false;
            return heldUse.ServerCaptureFocusedTarget(this, focus, subTargetId,
                focusPoint, ragdollTarget);
        }
    }
}
