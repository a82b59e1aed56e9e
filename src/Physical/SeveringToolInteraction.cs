/*
 * A held-tool interaction that cuts a part off a ragdoll target that is not a player.
 * IsValidFocusedTarget and TryGetAimBody filter candidates before capture. On the server,
 * ServerCaptureFocusedTarget stores who is cutting, which body, a hit point local to that body,
 * and the player's action direction. Every continuation check resolves that stored point again and
 * rechecks range and access. Completion severs with an impulse along the stored direction, and
 * release, cancel, completion and despawn each clear the captured state.
 */
using Player;
using Interaction;
using UnityEngine;
using UnityEngine.Scripting;

namespace Physical
{
    [Preserve]
    [RequireComponent(typeof(PhysicalItem))]
    public sealed class SeveringToolInteraction : HeldItemInteraction
    {
        [SerializeField, Min(0.5f)] private float range = 3f;
        [SerializeField, Min(0f)] private float separationImpulse = 2f;

        private InteractionController user;
        private RagdollHandle handle;
        private Rigidbody targetBody;
        private ushort targetPartId;
        private Vector3 targetLocalPoint;
        private Vector3 separationDirection;

        public override string Prompt => "Cut";
        public override InteractionChannel Channel => InteractionChannel.Main;
        public override InteractionMode Mode => InteractionMode.Hold;
        public override int RequiredHands => 1;
        public override bool RequiresFocusedTarget => true;
        public RagdollHandle CapturedHandle => handle;
        public Rigidbody CapturedBody => targetBody;
        public ushort CapturedPartId => targetPartId;

        public override bool IsValidFocusedTarget(InteractionController player, InteractionOption option)
        {
            return option.Target is RagdollHandle target
                && !NetworkHealth.IsPlayerTarget(target.transform)
                && target.CanSeverWithTool(target.GetDraggableBody(option.SubTargetId), item);
        }

        public override bool TryGetAimBody(InteractionController player, out Rigidbody body)
        {
            body = null;
            if (player == null || !player.TryGetHeldUseOption(Channel, out InteractionOption option, out NetworkInteraction current) || !(current is RagdollHandle target))
                return false;
            body = target.GetDraggableBody(option.SubTargetId);
            // The distance is compared squared: with range 3, a hit 3.1 units from the aim origin
            // gives 9.61 > 9 and is refused.
            if (!body || (option.HitPoint - player.AimRay.origin).sqrMagnitude > range * range) return false;
            return target.CanInteractAt(player, option.HitPoint, out _);
        }

        internal override bool ServerCaptureFocusedTarget(InteractionController player, NetworkInteraction focused, ushort subTargetId, Vector3 worldPoint, Rigidbody hitBody)
        {
            // Clearing first means a failed capture leaves no target from an earlier attempt
            // behind.
            Clear();
            if (!(focused is RagdollHandle target) || NetworkHealth.IsPlayerTarget(target.transform))
                return false;
            var body = target.GetDraggableBody(subTargetId);
            // The body named by the sub-target id must be the body the ray actually struck, so the
            // stored part matches the hit.
            if (!body || body != hitBody || !target.CanSeverWithTool(body, item) || !IsReachable(target, player, worldPoint))
                return false;

            user = player;
            handle = target;
            targetBody = body;
            targetPartId = subTargetId;
            // The point is kept in the body's local space so it follows the limb if the limb moves
            // while the cut is held.
            targetLocalPoint = body.transform.InverseTransformPoint(worldPoint);
            // The direction is fixed when the hold starts and is reused at completion for the
            // separation impulse.
            separationDirection = player.ActionDirection;
            return true;
        }

        internal override void ServerReleaseFocusedTarget() => Clear();

        public override bool CanContinueInteraction(InteractionController player, out string reason)
        {
            if (!base.CanContinueInteraction(player, out reason)) return false;
            // Only the player who made the capture can continue, and only while the stored point
            // still resolves on the same body within reach.
            if (user == player && TryResolveTarget(player)) return true;
            reason = "Cut target is no longer valid.";
            return false;
        }

        protected override void OnInteractionCompleted(InteractionController player)
        {
            // A completion from any other player leaves this capture untouched.
            if (user != player) return;
            if (isServer && item && TryResolveTarget(player))
                handle.ServerTrySeverWithTool(targetBody, item, separationDirection.normalized * separationImpulse);
            Clear();
        }

        protected override void OnInteractionCancelled(InteractionController player)
        {
            if (user == player) Clear();
        }

        private bool TryResolveTarget(InteractionController player)
        {
            if (!handle || !targetBody || !handle.CanSeverWithTool(targetBody, item))
                return false;
            // The hit resolved from the stored part and local point must land on the captured
            // body; otherwise the target counts as gone.
            if (!handle.TryResolveInteractionHit(targetPartId, targetLocalPoint, default, out Vector3 hit, out Rigidbody body) || body != targetBody)
                return false;
            return IsReachable(handle, player, hit);
        }

        private bool IsReachable(RagdollHandle target, InteractionController player, Vector3 worldPoint)
            => player && (worldPoint - player.AimRay.origin).sqrMagnitude <= range * range && target.CanInteractAt(player, worldPoint, out _);

        private void Clear()
        {
            user = null;
            handle = null;
            targetBody = null;
            targetPartId = 0;
            targetLocalPoint = Vector3.zero;
            separationDirection = Vector3.zero;
        }

        protected override void OnDespawned()
        {
            // The capture is dropped before the base despawn logic runs.
            Clear();
            base.OnDespawned();
        }
    }
}
