using System;
using System.Collections.Generic;
using PurrNet;
using DwarfInn;
using Physical;
using Gameplay;
using Notes;
using Player;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Interaction
{
    public sealed partial class InteractionController : NetworkBehaviour
    {
        private void HandleInput()
        {
            // Losing control (ragdoll, disabled motor, unfocused window) cancels only a boxing
            // glove action, because it is driven by the held key; other actions keep running.
            if ((ragdollLocked || motor && !motor.InputActive || !Application.isFocused))
            {
                if (localTarget is DwarfInn.BoxingGloveInteraction)
                {
                    RequestCancelServerRpc(localTarget, pendingActionId, CurrentInputTick, false, default, default);
                    localTarget = null;
                    PromptStateChanged?.Invoke();
                }
                ResetEmptyHandInput();
                releaseArmed = false;
                return;
            }
            if (motor && motor.IsEmoteWheelOpen)
            {
                ResetEmptyHandInput();
                if (localTarget)
                {
                    RequestCancelServerRpc(localTarget, pendingActionId, CurrentInputTick, false, default, default);
                    EndPredictedDrag();
                    localTarget = null;
                    PromptStateChanged?.Invoke();
                }
                return;
            }
            // A station that claims control input takes all input this frame.
            if (CurrentStation is IStationControlInput) return;

            if (!DwarfInn.ShopPolicy.InventoryLocked) HandleSlotSelection();
            HandlePrimary();

            if (localTarget is RagdollHandle carried && carried.IsPlayerCarry)
            {
                if (secondaryInteract != null && secondaryInteract.WasPressedThisFrame())
                {
                    carryReleaseAt = Time.unscaledTime;
                    carryReleaseArmed = true;
                    BeginCarriedReleaseServerRpc(carried);
                }
                if (carryReleaseArmed && secondaryInteract != null && secondaryInteract.WasReleasedThisFrame())
                {
                    carryReleaseArmed = false;
                    Ray ray = AimRay;
                    ReleaseCarriedPlayerServerRpc(carried, Mathf.Clamp(Time.unscaledTime - carryReleaseAt, 0f, 2f), ray.origin, ray.direction);
                    EndPredictedDrag(); localTarget = null; PromptStateChanged?.Invoke();
                }
                return;
            }
            // Any armed carry release is forgotten once nothing is being carried.
            carryReleaseArmed = false;

            if (reloadAction != null && reloadAction.WasPressedThisFrame() && HeldItem) RequestReloadServerRpc();

            // Holster lives on its own binding and only acts on a held item with a free slot to go to.
            if (!DwarfInn.ShopPolicy.InventoryLocked && holsterAction != null && holsterAction.WasPressedThisFrame()
                && HeldItem && HasFreeSlot)
            {
                // Putting the item away cancels whatever the hand was still doing with it.
                if (localTarget)
                {
                    RequestCancelServerRpc(localTarget, pendingActionId, CurrentInputTick, false, default, default);
                    EndPredictedDrag(); localTarget = null;
                }
                Physical.PhysicalItem wasHeld = HeldItem;
                int stowed = PreferredStowSlot();
                RequestQuickStowServerRpc();
                // The hand is predicted empty right away with the item in the stow slot; the
                // server's RPC confirms later.
                PredictInventory(null, -1, stowed, wasHeld, -2);
                PromptStateChanged?.Invoke();
            }

            // A charge belongs to the item it started on; if a different item is now in hand the
            // armed release is dropped.
            if (releaseArmed && chargeItem != HeldItem) releaseArmed = false;
            if (releaseItemAction != null && HeldItem && (!DwarfInn.ShopPolicy.InventoryLocked || HeldItem.IsUnpaidShopStock))
            {
                if (releaseItemAction.WasPressedThisFrame())
                {
                    swingBufferedUntil = 0f; // an explicit release supersedes a held primary buffer
                    // A held-item action still in progress gives way to the charge.
                    if (localTarget is HeldItemInteraction) { RequestCancelServerRpc(localTarget, pendingActionId, CurrentInputTick, false, default, default); localTarget = null; localProgressTarget = null; PromptStateChanged?.Invoke(); }
                    releaseLegacyTapDrop = true;
                    releaseArmed = true;
                    chargeItem = HeldItem;
                    releasePressedAt = Time.unscaledTime;
                    serverReleaseActionId = ++nextActionId;
                    RequestBeginReleaseChargeServerRpc(HeldItem, serverReleaseActionId, networkManager?.tickModule?.syncedPreciseTick ?? default);
                    PromptStateChanged?.Invoke();
                }
                if (releaseItemAction.WasReleasedThisFrame() && releaseArmed)
                {
                    Physical.PhysicalItem item = HeldItem;
                    releaseArmed = false;
                    if (item)
                    {
                        // Unpaid stock, and anything while the inventory is locked, is released without charge.
                        float charge = DwarfInn.ShopPolicy.InventoryLocked || item.IsUnpaidShopStock ? 0f : Mathf.Max(0f, Time.unscaledTime - releasePressedAt);
                        Ray ray = AimRay;
                        RequestReleaseItemServerRpc(item, ray.origin, ray.direction, serverReleaseActionId, networkManager?.tickModule?.syncedPreciseTick ?? default, charge, releaseLegacyTapDrop);
                        InteractionLatencyTelemetry.Record(serverReleaseActionId, "release.input", item, 0f);
                        // A tap release shorter than the item's drop tap duration is a plain drop
                        // with no predicted throw; a longer hold, or any non-tap release, throws.
                        if (!releaseLegacyTapDrop || (item.Definition && charge > item.Definition.DropTapDuration))
                            item.BeginOwnerThrow(ray, charge, serverReleaseActionId, this);
                        // The server's ownership change travels back only after a round
                        // trip; until then the hand must already read empty, and the
                        // landing point must already be drawn.
                        PredictInventory(null, -1, -1, null, -2);
                        item.PredictReleased(pickupPredictionSeconds);
                    }
                    PromptStateChanged?.Invoke();
                }
                else
                {
                    // While the release key is held without being let go, the rest of the frame's
                    // input is skipped.
                    return;
                }
            }
            else releaseArmed = false;
        }

        // Releasing a carried player takes two steps: the press records when the hold
        // began, the release clamps the client's hold time to what the server saw.
        [ServerRpc(requireOwnership: true)]
        private void BeginCarriedReleaseServerRpc(RagdollHandle handle, global::PurrNet.RPCInfo info = default)
        {
            if (info.sender != owner || !CanStartInteraction || !handle || !handle.IsPlayerCarry ||
                activeTarget != handle) return;
            serverCarriedRelease = handle;
            serverCarriedReleaseAt = Time.time;
        }

        [ServerRpc(requireOwnership: true)]
        private void ReleaseCarriedPlayerServerRpc(RagdollHandle handle, float seconds, Vector3 origin, Vector3 direction, global::PurrNet.RPCInfo info = default)
        {
            if (info.sender != owner || !CanStartInteraction || !handle || !handle.IsPlayerCarry ||
                activeTarget != handle || serverCarriedRelease != handle ||
                !float.IsFinite(seconds) || !TryValidateActionAim(origin, direction, out _, out Vector3 aim)) return;
            float held = Mathf.Max(0f, Time.time - serverCarriedReleaseAt);
            // The client's hold time may differ from the server's measured hold by at most 0.15 s
            // either way; with 1.0 s measured, a claim of 3 s becomes 1.15 and a claim of 0.5 s
            // becomes 0.85.
            seconds = Mathf.Clamp(seconds, Mathf.Max(0f, held - 0.15f), held + 0.15f);
            serverCarriedRelease = null;
            handle.ServerReleasePlayer(this, Mathf.Min(seconds, 2f), aim);
            // The carry ends with the release.
            handle.ServerCancel(this);
            ServerInteractionCompleted(handle);
        }

        private void HandleSlotSelection()
        {
            if (slotActions != null)
                for (var i = 0; i < slotActions.Length; i++)
                    if (slotActions[i] != null && slotActions[i].WasPressedThisFrame() && i < SlotCount)
                    { SelectSlot(i); return; }

            // Scrolling steps the cursor one position per accepted sample. A value below
            // the deadzone re-arms the latch, so pausing still permits the next step.
            if (slotScrollAction == null) return;
            float scroll = slotScrollAction.ReadValue<float>();
            if (Mathf.Abs(scroll) < ScrollDeadzone) { slotScrollArmed = true; return; }

            // Only the mouse wheel may step on every sample; other devices must return
            // inside the deadzone before the next step.
            bool discreteDevice = slotScrollAction.activeControl?.device is Mouse;
            if (!slotScrollArmed && !discreteDevice) return;
            slotScrollArmed = false;

            // Scrolling up moves the cursor backwards through the slots, scrolling down forwards.
            int direction = scroll > 0f ? -1 : 1;
            SlotPressResult choice = ResolveScrollPress(direction);
            // A choice that would stow is dropped whole when the held item cannot be stowed, so
            // nothing is predicted the server would refuse.
            if (choice.Action == SlotAction.None
                || (choice.StowInto >= 0 && !CanStowItem(HeldItem))) return;

            // Same rule as a direct belt press: changing what is in hand cancels any
            // action still in progress.
            if (localTarget) { RequestCancelServerRpc(localTarget, pendingActionId, CurrentInputTick, false, default, default); EndPredictedDrag(); localTarget = null; }
            Physical.PhysicalItem wasHeld = HeldItem;
            var wasSlot = choice.DrawFrom >= 0 ? SlotItem(choice.DrawFrom) : null;
            RequestCycleServerRpc((sbyte)direction);
            PredictInventory(wasSlot, choice.DrawFrom, choice.StowInto, wasHeld, choice.Cursor);
            PromptStateChanged?.Invoke();
        }

        /// <summary>Modular successor in one direction across <paramref name="slotCount"/>
        /// positions (the empty hand is the position one past the last slot); 0 without any.</summary>
        public static int NextSlot(int current, int step, int slotCount)
            => slotCount > 0 ? ((current + step) % slotCount + slotCount) % slotCount : 0;

        /// <summary>The slot a single scroll detent destines for. Direction is presentation
        /// state only: it travels with the command, clients replay it through the same policy
        /// for prediction, and the server re-runs it from identical inputs.</summary>
        public static SlotPressResult ScrollPress(int direction, bool holdingSomething, int origin,
            int cursor, IReadOnlyList<bool> occupied)
        {
            if (occupied == null || occupied.Count == 0) return SlotPressResult.None;
            int grip = -1;
            if (holdingSomething)
            {
                // The grip is where the held item would be put down: its origin if still free,
                // else the first free slot; with no free slot at all the detent does nothing.
                if (origin >= 0 && origin < occupied.Count && !occupied[origin]) grip = origin;
                else for (int i = 0; i < occupied.Count; i++)
                        if (!occupied[i]) { grip = i; break; }
                if (grip < 0) return SlotPressResult.None;
            }
            int step = direction >= 0 ? 1 : -1;
            int hand = occupied.Count;
            // While holding, the walk starts from the item's origin slot so a detent moves
            // relative to where it came from; otherwise from the cursor, or from the hand when the
            // cursor is out of range.
            int start = holdingSomething && origin >= 0 && origin < occupied.Count ? origin
                : cursor >= 0 && cursor <= hand ? cursor : hand;
            for (int probe = 1; probe <= occupied.Count + 1; probe++)
            {
                // The hand is position occupied.Count in a ring of Count + 1; with 4 slots and
                // start 4, a step of +1 probes 0, 1, 2, 3 and finally 4 again.
                int pos = NextSlot(start, step * probe, occupied.Count + 1);
                // Empty is a first-class destination, but only for an item already in hand —
                // drawing from nowhere is not a motion anyone could have intended.
                if (pos == hand) { if (holdingSomething) return new SlotPressResult(SlotAction.Stow, grip, -1, hand); continue; }
                if (occupied[pos]) return new SlotPressResult(holdingSomething ? SlotAction.Exchange : SlotAction.Draw, grip, pos, pos);
            }
            return SlotPressResult.None; // only the current position is occupied
        }

        private SlotPressResult ResolveScrollPress(int direction)
        {
            var occupied = new bool[SlotCount];
            for (int i = 0; i < occupied.Length; i++) occupied[i] = SlotItem(i);
            return ScrollPress(direction, HeldItem, HeldOriginSlot, InventoryCursor, occupied);
        }

        /// <summary>A preserved origin only survives while that slot is still free; otherwise
        /// the item goes to the first free slot.</summary>
        private int PreferredStowSlot()
        {
            int origin = HeldOriginSlot;
            return origin >= 0 && origin < SlotCount && !SlotItem(origin) ? origin : FirstFreeSlot();
        }

        /// <summary>The whole policy for what a belt press means, as a pure function so the
        /// client's optimistic prediction and the server's authority cannot disagree —
        /// including the one thing that keeps a stowed item connected to its home.</summary>
        public static SlotPressResult SlotPress(int pressedSlot, bool holdingSomething, bool pressedSlotOccupied,
            int heldOriginSlot, bool originSlotFree, int firstFreeSlot)
        {
            // -2 in the cursor field leaves the cursor unchanged, unlike scroll presses which move
            // it.
            if (pressedSlot < 0) return SlotPressResult.None; // the empty hand is not a slot
            if (!holdingSomething)
            {
                // An empty hand only ever draws; pressing an empty slot is simply nothing.
                return pressedSlotOccupied
                    ? new SlotPressResult(SlotAction.Draw, -1, pressedSlot, -2)
                    : SlotPressResult.None;
            }

            if (!pressedSlotOccupied)
            {
                // Pressing an empty slot puts the held item there.
                return new SlotPressResult(SlotAction.Stow, pressedSlot, -1, -2);
            }

            // Pressing the slot the item came from while it is still free is no action: it is
            // treated as already home.
            if (heldOriginSlot == pressedSlot && originSlotFree)
                return SlotPressResult.None; // home already, nothing to re-issue

            // The held item goes back to its free home slot if it has a different one;
            // otherwise it takes the pressed slot's place.
            int stowTarget = heldOriginSlot >= 0 && heldOriginSlot != pressedSlot && originSlotFree
                ? heldOriginSlot : pressedSlot;
            return new SlotPressResult(SlotAction.Exchange, stowTarget, pressedSlot, -2);
        }

        private void SelectSlot(int slot)
        {
            if (slot < 0 || slot >= SlotCount) return;
            if (DwarfInn.ShopPolicy.InventoryLocked) return;
            SlotPressResult choice = ResolveSlotPress(slot);
            if (choice.Action == SlotAction.None) return;
            if (choice.StowInto >= 0 && !CanStowItem(HeldItem)) return;

            // Changing what is in hand cancels any action still in progress.
            if (localTarget) { RequestCancelServerRpc(localTarget, pendingActionId, CurrentInputTick, false, default, default); EndPredictedDrag(); localTarget = null; }
            RequestSlotPressServerRpc((byte)slot);
            PredictInventory(choice.DrawFrom >= 0 ? SlotItem(choice.DrawFrom) : null,
                choice.DrawFrom, choice.StowInto, HeldItem, -2);
            PromptStateChanged?.Invoke();
        }

        private SlotPressResult ResolveSlotPress(int slot)
        {
            int origin = HeldOriginSlot;
            // The origin counts as free only inside the slot range, so a stale origin outside it
            // never becomes a stow target.
            return SlotPress(slot, HeldItem, SlotItem(slot), origin, origin >= 0 && origin < slots.Length
                && !SlotItem(origin), FirstFreeSlot());
        }

        private void ResetEmptyHandInput()
        {
            emptyHandInput.Reset();
            GetComponent<InnUnarmedCombat>()?.SetInputAnticipation(EmptyHandAction.None);
        }

        private void HandlePrimary()
        {
            // Release charging owns the same key and logical slot while it is armed.
            // Do not reinterpret that key as an item use until it has been released.
            if (releaseArmed) return;

            InputAction primary = mainInteract; if (primary == null) return;
            var combat = GetComponent<InnUnarmedCombat>();
            bool press = primary.WasPressedThisFrame();
            // A boxing glove that comes into hand while the key is already down waits
            // for a fresh press.
            if (primaryInputItem != HeldItem)
            {
                primaryInputItem = HeldItem;
                // Only a boxing glove waits for a fresh press; other items act on the press as
                // usual.
                primaryUseNeedsRelease = HeldItem &&
                    HeldItem.GetComponent<BoxingGloveInteraction>() && primary.IsPressed();
            }
            if (!primary.IsPressed()) primaryUseNeedsRelease = false;
            if (primaryUseNeedsRelease) press = false;
            // A station that takes primary input keeps the key for itself; the secondary
            // key may still leave it.
            bool exit = secondaryInteract != null && secondaryInteract.WasPressedThisFrame();
            if (CurrentStation is IStationPrimaryInput)
            {
                if (exit)
                {
                    var control = CurrentStation as IStationControlInput;
                    if (control == null || !control.ReservesSecondary)
                        RequestExitStationServerRpc();
                }
                return;
            }
            bool stationPrimary = GetBestOptionData(InteractionChannel.Main).Target
                is IStationPrimaryInput;
            // Unarmed input applies only with free hands, no action running and no station target
            // under the aim.
            bool acceptsEmptyHandInput = combat && HandsFree && !localTarget
                && CanStartInteraction && !InputBlocked && !stationPrimary;
            if (acceptsEmptyHandInput)
            {
                EmptyHandAction action = emptyHandInput.Tick(Time.unscaledTime, press, exit,
                    primary.IsPressed(), secondaryInteract != null && secondaryInteract.IsPressed(),
                    true, a => a == EmptyHandAction.Push
                        ? combat.LocalPushReady : combat.LocalHandReady(a == EmptyHandAction.Right));
                combat.SetInputAnticipation(combat.LocalActionReady ? emptyHandInput.Pending : EmptyHandAction.None);
                // The unarmed input state machine decides what the two keys mean this frame,
                // replacing the raw press values.
                press = action == EmptyHandAction.Left; exit = action == EmptyHandAction.Right;
                if (action == EmptyHandAction.Push) { combat.TryPush(); return; }
                if (emptyHandInput.IsRepeat) { combat.TryPunch(action == EmptyHandAction.Right); return; }
            }
            else
            {
                ResetEmptyHandInput();
            }
            if (swingBufferedUntil > 0f) ReplayBufferedSwing(InteractionChannel.Main);
            // A second press cancels a running action that does not already end on key release; a
            // player carry is excluded because its release goes through the secondary key.
            if (press && localTarget && !localTarget.CancelsOnRelease &&
                !(localTarget is RagdollHandle whileCarrying && whileCarrying.IsPlayerCarry))
            {
                RequestCancelServerRpc(localTarget, pendingActionId, CurrentInputTick, false, default, default);
                EndPredictedDrag(); localTarget = null; PromptStateChanged?.Invoke();
                return;
            }
            if (press && !localTarget)
            {
                if (CurrentStation) RequestExitStationServerRpc();
                else if (TryGetPlacementOption(out InteractionOption placement))
                { swingBufferedUntil = 0f; BeginLocal(placement, null); }
                else if (TryGetKillingOption(out InteractionOption kill))
                { swingBufferedUntil = 0f; BeginLocal(kill, null); }
                else if (TryGetWorldToolOption(out InteractionOption tool))
                { swingBufferedUntil = 0f; BeginLocal(tool, null); }
                else if (HeldItem && HeldItem.GetComponent<ReadableNote>())
                { swingBufferedUntil = 0f; }
                else if (TryGetHeldUseOption(InteractionChannel.Main, out InteractionOption use, out NetworkInteraction affordance)
                    || TryGetHeldUseOption(InteractionChannel.Secondary, out use, out affordance))
                {
                    // A swing pressed while the last one is still recovering is buffered
                    // and replayed once the recovery is over.
                    if (use.Target is Physical.MeleeInteraction melee && melee.IsLocallyRecovering)
                        swingBufferedUntil = Time.time + swingBufferSeconds;
                    else BeginLocal(use, affordance);
                }
                else if (CanActivateAimedObject(HeldItem) || (HeldItem && InnRoom.FindByKeyItem(HeldItem)) || (HeldItem && Cauldron.IsBodyPart(HeldItem)))
                {
                    var main = GetBestOptionData(InteractionChannel.Main);
                    var secondary = GetBestOptionData(InteractionChannel.Secondary);
                    // With both channels offering a target, the one that sorts first wins; ties
                    // favour the main channel.
                    var option = main.Target && secondary.Target
                        ? main.CompareTo(secondary) <= 0 ? main : secondary
                        : main.Target ? main : secondary;
                    // With an item in hand only sockets, key handover, cauldron adds and doors may
                    // be started; anything else falls through to a punch.
                    if (option.Target && (!HeldItem || option.Target is ItemSocket ||
                        option.Target is GiveKeyInteraction || option.Target is CauldronAddInteraction || option.Target is Gameplay.Door))
                        BeginLocal(option, null);
                    else if (HandsFree && combat && combat.TryPunch(false)) emptyHandInput.RepeatPunch(EmptyHandAction.Left);
                }
            }
            if (exit && HandsFree && !localTarget && combat && combat.TryPunch(true))
                emptyHandInput.RepeatPunch(EmptyHandAction.Right);
            // A press and release within the same frame still cancels a release-driven action,
            // since the release may not be seen otherwise.
            if (acceptsEmptyHandInput && press && !primary.IsPressed() && localTarget && localTarget.CancelsOnRelease)
            {
                RequestCancelServerRpc(localTarget, pendingActionId, CurrentInputTick, true, default, default);
                EndPredictedDrag(); localTarget = null; PromptStateChanged?.Invoke();
            }
            if (primary.WasReleasedThisFrame() && localTarget && localTarget.CancelsOnRelease)
            {
                // The glove is told how long it was held so its local release matches what the
                // server will compute.
                if (localTarget is BoxingGloveInteraction glove) glove.PredictRelease(ActiveInteractionAge);
                RequestCancelServerRpc(localTarget, pendingActionId, CurrentInputTick, true, AimRay.origin, AimRay.direction);
                EndPredictedDrag();
                localTarget = null; PromptStateChanged?.Invoke();
            }
        }

        /// <summary>
        /// Whether primary use at an object may mean "work this object":
        /// only with empty hands.
        /// </summary>
        public static bool CanActivateAimedObject(PhysicalItem heldItem)
            => !heldItem;

        private bool TryGetWorldToolOption(out InteractionOption option)
        {
            option = default;
            if (!HeldItem) return false;
            var policy = GetComponent<IPlayerWorldToolPolicy>();
            if (policy == null) return false;
            // The first actionable option that the policy allows with the held item is used, in
            // the order the options are listed.
            foreach (var candidate in mainOptions)
            {
                if (!candidate.Target || !candidate.Target.IsActionable ||
                    !policy.AllowsWorldTool(HeldItem, candidate.Target)) continue;
                option = candidate; return true;
            }
            return false;
        }

        private void EndPredictedDrag()
        {
            if (localTarget is PhysicalItem item) item.EndOwnerDrag();
            if (localTarget is RagdollHandle ragdoll) ragdoll.EndOwnerDrag();
        }

        private double CurrentInputTick => networkManager?.tickModule?.syncedPreciseTick ?? 0d;

        private void SendContinuousAim()
        {
            if (!localTarget || localTarget.Mode != InteractionMode.Continuous || Time.unscaledTime < nextContinuousAimSend) return;
            // Continuous aim goes out at most once per 0.05 s of unscaled time.
            nextContinuousAimSend = Time.unscaledTime + .05f;
            Ray ray = AimRay;
            UpdateContinuousAimServerRpc(pendingActionId, ray.origin, ray.direction, CurrentInputTick);
        }

        [ServerRpc(requireOwnership: true)]
        private void UpdateContinuousAimServerRpc(uint actionId, Vector3 requestedOrigin, Vector3 requestedDirection,
            double inputTick, global::PurrNet.RPCInfo info = default)
        {
            // A sample for an action other than the one currently active on the server is ignored,
            // so late packets from a finished action cannot steer a new one.
            if ((info.sender != this.owner || !activeTarget || activeTarget.Mode != InteractionMode.Continuous
                || actionId != serverActiveActionId || !double.IsFinite(inputTick) || Time.unscaledTime < nextContinuousAimAcceptAt)) return;
            // Accepted samples are spaced at least 0.045 s apart, a little below the 0.05 s send
            // interval so normal traffic is not thinned.
            nextContinuousAimAcceptAt = Time.unscaledTime + .045f;
            double sampleTick = ServerInputTick(inputTick);
            if (!TryValidateActionAim(requestedOrigin, requestedDirection,
                out serverActiveAimOrigin, out serverActiveAimDirection, sampleTick)) return;
            serverActiveAimValid = true;
        }

        internal void StreamMeleeAim(Physical.MeleeInteraction weapon, uint actionId)
        {
            if (!isOwner) return;
            Ray ray = AimRay;
            UpdateMeleeAimServerRpc(weapon, actionId, ray.origin, ray.direction, CurrentInputTick);
        }

        [ServerRpc(requireOwnership: true)]
        private void UpdateMeleeAimServerRpc(Physical.MeleeInteraction weapon, uint actionId,
            Vector3 requestedOrigin, Vector3 requestedDirection, double inputTick, global::PurrNet.RPCInfo info = default)
        {
            if ((info.sender != this.owner || !weapon || !HeldItem || HeldItem.HeldInteraction != weapon
                || !CanStartInteraction || !double.IsFinite(inputTick) || Time.time < nextMeleeAimAcceptAt)) return;
            nextMeleeAimAcceptAt = Time.time + .045f;
            var tickModule = networkManager?.tickModule; if (tickModule == null) return;
            double sampleTick = ServerInputTick(inputTick), now = tickModule.syncedPreciseTick;
            // The rewind window is converted from seconds to ticks; tickDelta is floored at 0.0001
            // so a zero tick length cannot divide by zero.
            double oldest = now - maximumRewindSeconds / Mathf.Max(.0001f, tickModule.tickDelta);
            // Samples older than the rewind window, or more than 2 ticks ahead of the server, are
            // dropped rather than clamped.
            if (sampleTick < oldest || sampleTick > now + 2d ||
                !TryValidateActionAim(requestedOrigin, requestedDirection,
                    out Vector3 origin, out Vector3 direction, sampleTick)) return;
            // A remote client sees the world delayed by the interpolation delay, so the
            // weapon pose is evaluated at that past instant, clamped between the oldest
            // rewindable tick and the server's present.
            double poseTick = ClampViewTick(sampleTick - (isOwner ? 0f : viewInterpolationTicks), oldest, now);
            weapon.ServerSteerAim(this, actionId, origin, direction, poseTick);
        }

        [ServerRpc(requireOwnership: true)]
        private void RequestClockSampleServerRpc(double inputTick, global::PurrNet.RPCInfo info = default)
        {
            var tickModule = networkManager?.tickModule;
            if (info.sender != this.owner || !double.IsFinite(inputTick) || tickModule == null) return;
            // The offset is in ticks from the client's clock to the server's; samples more than
            // 300 ticks apart are ignored as unusable.
            double offset = CurrentInputTick - inputTick;
            if (Math.Abs(offset) > 300d) return;
            // A jump of more than 5 ticks from the current estimate replaces it outright; smaller
            // differences are smoothed by halving, e.g. an estimate of 10 and a sample of 12 gives
            // 11.
            if (!hasClientTickOffset || Math.Abs(offset - clientTickOffset) > 5d)
            {
                clientTickOffset = offset;
                hasClientTickOffset = true;
            }
            else clientTickOffset += (offset - clientTickOffset) * .5d;
            // The clock offset in seconds, recorded without an action id since the
            // sample belongs to no action.
            InteractionLatencyTelemetry.Record(0, "clock.sample", this,
                (float)(offset * networkManager.tickModule.tickDelta));
        }

        private double ServerInputTick(double inputTick)
        {
            // The owning side already shares the server's clock, so its tick needs no offset; a
            // non-finite tick is passed through for the caller to reject.
            if (isOwner || !double.IsFinite(inputTick)) return inputTick;
            // Without any clock sample yet, the first input tick seeds the offset, so that first
            // sample maps exactly to the server's present.
            if (!hasClientTickOffset)
            {
                clientTickOffset = CurrentInputTick - inputTick;
                hasClientTickOffset = true;
            }
            return inputTick + clientTickOffset;
        }

        private void ReplayBufferedSwing(InteractionChannel channel)
        {
            if (TryGetPlacementOption(out InteractionOption placement))
            { swingBufferedUntil = 0f; return; }
            if (TryGetKillingOption(out InteractionOption lethal))
            { swingBufferedUntil = 0f; return; }
            // The buffer lapses once its time passes; a running action only delays the replay
            // without clearing it.
            if (Time.time > swingBufferedUntil || localTarget) { if (Time.time > swingBufferedUntil) swingBufferedUntil = 0f; return; }
            if (!TryGetHeldUseOption(channel, out InteractionOption option, out NetworkInteraction affordance)) return;

            // The replay only starts a melee swing and only once its recovery has ended; otherwise
            // it waits for a later frame.
            if (!(option.Target is Physical.MeleeInteraction melee) || melee.IsLocallyRecovering) return;
            swingBufferedUntil = 0f;
            BeginLocal(option, affordance);
        }
    }
}
