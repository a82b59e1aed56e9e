/*
 * Simulates a ship's anchor and its rope. LorrenixAnchorRope binds to an anchor item
 * (LorrenixAnchorLoad) and, on the server each physics step, updates rope length, tension and
 * grounding, pulls the anchor back toward the fairlead and re-berths it when it comes close.
 * Resistance turns that state into braking, yaw and drift correction for the ship. The rope's load
 * and the anchor's mechanism SyncVars point at each other: Bind sets both and Uninstall clears
 * both. LorrenixAnchorRemoval lets a player take a socketed anchor out of its rig.
 */
using System;
using PurrNet;
using UnityEngine;

namespace Lorrenix
{
    public sealed class LorrenixAnchorLoad : NetworkBehaviour, Player.IPhysicalItemHitPolicy
    {
        public SyncVar<NetworkIdentity> mechanism = new();
        public LorrenixAnchorRope Rope => mechanism.value ? mechanism.value.GetComponent<LorrenixAnchorRope>() : null;
        /// <summary>
        /// A mechanism reference alone is not enough; the rope must also point back at this anchor
        /// for the link to count.
        /// </summary>
        public bool Bound => Rope && Rope.load.value == this;

        /// <summary>
        /// wet keeps last step's submersion so the splash RPC fires only on the dry-to-wet
        /// transition, and nextImpact is an unscaled-time cooldown for impact sounds.
        /// </summary>
        private bool wet; private float nextImpact;
        private void FixedUpdate()
        {
            if (!isServer || !Bound || !LorrenixWater.Current || !LorrenixSessionState.Current || LorrenixSessionState.Current.IsTransitioning) return;
            bool submerged = transform.position.y < LorrenixWater.Current.Height(transform.position);
            if (submerged && !wet) WaterEntryObserversRpc(transform.position);
            wet = submerged;
        }
        [ObserversRpc(runLocally: true)]
        private void WaterEntryObserversRpc(Vector3 point)
        {
            var session = LorrenixSessionState.Current; if (!session) return;
            session.GetComponent<LorrenixPresentation>()?.PlayWaterImpact(point, 2f);
            if (LorrenixWater.Current) LorrenixWater.Current.GetComponent<LorrenixSeaEffects>()?.Splash(point, 1f, false);
        }
        private void OnCollisionEnter(Collision collision)
        {
            // Ignores hits slower than 1 unit/s and any within 0.4 s of the last sound, so hits at
            // 10.0 s and 10.3 s produce one sound.
            if (!isServer || !Bound || Time.unscaledTime < nextImpact || collision.relativeVelocity.magnitude < 1f) return;
            nextImpact = Time.unscaledTime + 0.4f; ImpactObserversRpc();
        }
        [ObserversRpc(runLocally: true)] private void ImpactObserversRpc() => LorrenixMechanismAudio.Emit(transform.position, "Anchor");

        /// <summary>
        /// Encodes a hit as the fixed id 1 plus an anchor-local point, and reports success only
        /// when the struck collider is inside this anchor's hierarchy.
        /// </summary>
        public bool CreateHit(RaycastHit hit, out ushort id, out Vector3 point)
        {
            id = 1;
            point = transform.InverseTransformPoint(hit.point);
            return hit.collider && hit.collider.transform.IsChildOf(transform);
        }
        public bool ResolveHit(ushort id, Vector3 point, out Vector3 world, out Rigidbody body)
        {
            world = default; body = null;
            var collider = GetComponent<BoxCollider>();
            // Rejects other ids, non-finite coordinates and points outside the box collider padded
            // by 0.05 on each face; a unit box at the origin accepts x up to 0.55.
            if (id != 1 || !collider || !float.IsFinite(point.x) || !float.IsFinite(point.y) || !float.IsFinite(point.z) ||
                !new Bounds(collider.center, collider.size + Vector3.one * 0.1f).Contains(point)) return false;
            world = transform.TransformPoint(point); body = GetComponent<Rigidbody>(); return true;
        }
    }

    public sealed class LorrenixAnchorRemoval : LorrenixDeckInteraction
    {
        public LorrenixAnchorRope rope;
        public override Interaction.InteractionChannel Channel => Interaction.InteractionChannel.Main;
        public override bool IsActionable => rope && rope.Stowed;
        public override Interaction.InteractionMode Mode => Interaction.InteractionMode.Hold;
        public override float Duration => 0.75f;
        public override int RequiredHands => 2;
        public override string Prompt => "Remove installed anchor for swapping";
        protected override void OnInteractionCompleted(Interaction.InteractionController player)
        {
            // Checked again at completion because the anchor may leave its socket during the 0.75
            // s hold.
            if (isServer && IsActionable) rope.Uninstall(player);
        }
    }

    public sealed class LorrenixAnchorRope : LorrenixRopeControl
    {
        public SyncVar<LorrenixAnchorLoad> load = new();
        /// <summary>
        /// 1.5 is the shortest rope length, shared by Haul, Bind, berthing and RestoreToBerth; side
        /// -1 selects the port fairlead.
        /// </summary>
        public SyncVar<float> length = new(1.5f); public SyncVar<float> tension = new();
        public SyncVar<int> side = new(-1); public SyncVar<bool> grounded = new();
        public Transform port,starboard,drum,berth; public LineRenderer line;
        public const float MaximumLength = 40f;

        public bool Stowed => load.value && load.value.GetComponent<LorrenixItem>().Physical.State == global::Physical.PhysicalItemState.Socketed;
        /// <summary>
        /// Ready holds when no anchor is bound or the bound one is socketed.
        /// </summary>
        public bool Ready => !load.value || Stowed;
        public Vector3 Fairlead => (side.value < 0 ? port : starboard).position;
        public override string LeaveNoun => "anchor rope";
        protected override bool Available => load.value && !Stowed;
        protected override void Haul() => length.value = Mathf.Max(1.5f, length.value - LorrenixMechanismRules.AnchorStroke);

        public void Bind(LorrenixAnchorLoad anchor)
        {
            // Never replaces a bound anchor; a second call is ignored until Uninstall clears load.
            if (!isServer || !anchor || load.value) return;
            load.value = anchor; anchor.mechanism.value = this; length.value = 1.5f; tied.value = true;
        }
        private void FixedUpdate()
        {
            if (!isServer || !isSpawned || !ship) return;
            var session = LorrenixSessionState.Current; if (!session || session.IsTransitioning) return;
            // With nothing bound, adopts the rig's installed anchor and waits a step before
            // simulating it.
            if (!load.value) { var start = ship.GetComponent<LorrenixEquipmentRig>().Installed(LorrenixItemKind.Anchor); if (start && start.TryGetComponent(out LorrenixAnchorLoad l)) Bind(l); return; }

            var item = load.value.GetComponent<LorrenixItem>(); var physical = item.Physical; var body = item.GetComponent<Rigidbody>();
            // Anchor sockets are locked while the anchor is out and unlocked once it is stowed.
            var rig = ship.GetComponent<LorrenixEquipmentRig>(); foreach (var slot in rig.sockets) if (slot.kind == LorrenixItemKind.Anchor && slot.socket) slot.socket.SetLocked(!Stowed);
            if (Stowed) { tension.value = 0; grounded.value = false; return; }
            var local = ship.transform.InverseTransformPoint(body.position);

            // While carried, the side follows the ship-local x of the anchor and rope pays out to
            // distance plus 0.4, capped at 40: distance 10 with length 5 gives 10.4; beyond 40 the
            // holder drops it.
            if (physical.HolderCount > 0) {
                side.value = local.x < 0 ? -1 : 1;
                float distance = Vector3.Distance(Fairlead, body.position);
                length.value = Mathf.Min(MaximumLength, Mathf.Max(length.value, distance + .4f));
                if (distance > MaximumLength && physical.PrimaryHolder) physical.ServerDrop(physical.PrimaryHolder);
                tension.value = 0; return;
            }

            var delta = body.position - Fairlead; float d = delta.magnitude;
            // Grounded only when a 0.7 ray cast from 0.12 above the anchor meets land that is not
            // part of this ship.
            grounded.value = Physics.Raycast(body.position + Vector3.up * .12f, Vector3.down, out var ground, .7f, ~0, QueryTriggerInteraction.Ignore) && ground.collider.GetComponentInParent<LorrenixLand>() && !ground.collider.transform.IsChildOf(ship.transform);
            bool water = LorrenixWater.Current && body.position.y < LorrenixWater.Current.Height(body.position);
            float loadFactor = LorrenixMechanismRules.AnchorTension(d, length.value); tension.value = loadFactor;
            // Untied and unoccupied, the rope runs freely to 0.1 past the anchor's distance.
            if (!tied.value && !IsOccupied) length.value = Mathf.Min(MaximumLength, Mathf.Max(length.value, d + .1f));
            // Tension over 0.85 pays out 2 units per second, for example 0.04 per step at a 0.02 s
            // fixed step.
            if (loadFactor > .85f) length.value = Mathf.Min(MaximumLength, length.value + Time.fixedDeltaTime * 2f);
            if (!body.isKinematic) {
                if (water) body.AddForce(-body.linearVelocity * 2.5f, ForceMode.Acceleration);
                // Pulls back 30 per unit of overshoot, capped at 80: 2 units past gives 60, 3
                // gives 80.
                if (d > length.value) body.AddForce(-delta.normalized * Mathf.Min(80f, (d - length.value) * 30f), ForceMode.Acceleration);
            }

            // A free anchor within 0.7 of the berth goes into the first empty anchor socket; the
            // loop stops there whether or not placement succeeds.
            if (berth && Vector3.Distance(body.position, berth.position) < .7f && physical.State == global::Physical.PhysicalItemState.Free)
                foreach (var socket in rig.sockets) if (socket.kind == LorrenixItemKind.Anchor && socket.socket && !socket.socket.Occupant) { if (socket.socket.ServerPlace(physical)) { tied.value = true; length.value = 1.5f; } break; }
        }

        /// <summary>
        /// Outputs stay zero unless the anchor is out, unheld and underwater. Grounded braking is
        /// tension times the rig's deceleration; floating braking is tension capped at 0.8, with
        /// yaw cut to 0.35. Correction, grounded only, is the horizontal fairlead offset times
        /// tension times 0.08, clamped to length 1: offset 10 at tension 1 gives 0.8.
        /// </summary>
        public void Resistance(float speed, out float braking, out float yawRate, out Vector3 correction)
        {
            braking = yawRate = 0; correction = Vector3.zero;
            if (!load.value || Stowed || load.value.GetComponent<Physical.PhysicalItem>().HolderCount > 0) return;
            if (!(LorrenixWater.Current && load.value.transform.position.y < LorrenixWater.Current.Height(load.value.transform.position))) return;
            float holdingPower = ship.GetComponent<LorrenixEquipmentRig>().AnchorDeceleration;
            braking = grounded.value ? tension.value * holdingPower : Mathf.Min(.8f, tension.value);
            yawRate = LorrenixMechanismRules.Pivot(ship.transform.InverseTransformPoint(load.value.transform.position), speed, tension.value) * (grounded.value ? 1 : .35f);
            if (grounded.value) correction = Vector3.ClampMagnitude(Vector3.ProjectOnPlane(load.value.transform.position - Fairlead, Vector3.up) * tension.value * .08f, 1);
        }

        /// <summary>
        /// Runs on every peer, drawing the rope from synced values.
        /// </summary>
        protected override void Update()
        {
            base.Update();
            if (!load.value || !line) { if (line) line.enabled = false; return; }
            // The drum turns 90 degrees per unit of rope length.
            if (drum) drum.localRotation = Quaternion.Euler(length.value * 90, 0, 0);
            // A drum sound plays whenever length drifts more than 0.05 from the last value that
            // sounded.
            if (Mathf.Abs(displayedLength - length.value) > .05f) { LorrenixMechanismAudio.Emit(transform.position,"Drum"); displayedLength=length.value; }
            line.enabled = !Stowed; if (!line.enabled) return;
            // Point 0 is the rope's own transform, then 13 points from fairlead to anchor sag by a
            // sine arc; slack is clamped to 0 to 3, so slack 2 sags 0.5 at the midpoint.
            line.positionCount = 14; line.SetPosition(0, transform.position);
            var fair = Fairlead; var end = load.value.transform.position; float slack = Mathf.Clamp(length.value - Vector3.Distance(fair, end), 0, 3);
            for (int i = 0; i < 13; i++) { float t = i / 12f; line.SetPosition(i + 1, Vector3.Lerp(fair, end, t) + Vector3.down * Mathf.Sin(t * Mathf.PI) * slack * .25f); }
        }
        float displayedLength;

        /// <summary>
        /// Forces the anchor out of any hand, sockets it if needed and resets the rope as tied at
        /// 1.5.
        /// </summary>
        public void RestoreToBerth()
        {
            if (!isServer || !load.value) return;
            var item = load.value.GetComponent<LorrenixItem>(); var physical = item.Physical;
            if (physical.PrimaryHolder) physical.ServerDrop(physical.PrimaryHolder);
            if (!Stowed) foreach (var socket in ship.GetComponent<LorrenixEquipmentRig>().sockets)
            {
                if (socket.kind != LorrenixItemKind.Anchor || !socket.socket || socket.socket.Occupant) continue;
                socket.socket.ServerPlace(physical);
                break;
            }
            length.value = 1.5f; tension.value = 0; grounded.value = false; tied.value = true;
        }

        public void Uninstall(Interaction.InteractionController player)
        {
            // Both link SyncVars and the item's install fields are cleared before the anchor goes
            // into the player's hands.
            if (!isServer || !Stowed || !player.HandsFree) return;
            var anchor = load.value; var item = anchor.GetComponent<LorrenixItem>();
            anchor.mechanism.value = null; load.value = null;
            item.installed.value = false; item.installedRig.value = null; item.socket.value = -1;
            item.Physical.ServerPickup(player);
        }

    }
}
