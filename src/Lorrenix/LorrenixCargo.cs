/*
 * Networked cargo box that players accept, carry, and tie to ship cleats with rope drawn from the
 * session's shared rope count. Tying takes one rope and untying returns one. The server's
 * FixedUpdate applies a damped spring toward the tied cleat and drops the tie when the rope rules
 * report a break. It also adds wind, buoyancy and drag in water, and wears integrity down in
 * seawater. Impacts and Damage calls lower integrity too; at zero, explosive cargo arms and other
 * cargo is destroyed through the session. LateUpdate draws the rope on every peer from the synced
 * cleat and tie offset.
 */
using System.Linq;
using Interaction;
using Physical;
using Player;
using PurrNet;
using UnityEngine;

namespace Lorrenix
{
    [RequireComponent(typeof(PhysicalItem), typeof(Rigidbody))]
    [UnityEngine.Scripting.Preserve]
    public sealed class LorrenixCargo : NetworkInteraction, IPhysicalItemPolicy, IPhysicalItemHitPolicy
    {
        public LorrenixConfig config;
        public bool wine;
        public LorrenixCargoKind kind;
        public SyncVar<int> offerIndex = new(0), value = new(10);
        public SyncVar<float> ropeCondition = new(1);
        public SyncVar<string> cargoId = new("");
        public SyncVar<float> integrity = new(100);
        /// <summary>
        /// cleat is -1 when untied, otherwise an index into the ship's cleats array.
        /// </summary>
        public SyncVar<bool> accepted = new(); public SyncVar<int> cleat = new(-1);
        /// <summary>
        /// Tie point in the box's local space, so it moves with the box.
        /// </summary>
        public SyncVar<Vector3> tieOffset = new();
        public bool Delivered { get; private set; }
        public void SuppressImpacts(float seconds) => damageCooldown = Time.time + seconds;
        Physical.PhysicalItem item; Rigidbody body; LineRenderer rope;
        /// <summary>
        /// restLength is kept only on the server that tied the rope. preSimulationVelocity is
        /// captured before the physics step, so collision handling sees the velocity from before
        /// the solver changed it.
        /// </summary>
        float restLength, damageCooldown; Vector3 preSimulationVelocity;
        public bool RecoverSupport => false;
        public override bool TryCreateInteractionHit(RaycastHit hit, out ushort subTargetId, out Vector3 localHitPoint) => CreateHit(hit, out subTargetId, out localHitPoint);
        public override bool TryResolveInteractionHit(ushort subTargetId, Vector3 localHitPoint, Vector3 requestedWorldPoint, out Vector3 worldPoint, out Rigidbody hitBody) => ResolveHit(subTargetId, localHitPoint, out worldPoint, out hitBody);
        /// <summary>
        /// The sub-target id is fixed at 1 and the point is stored in local space; the result is
        /// true only when the hit collider is this box or one of its children.
        /// </summary>
        public bool CreateHit(RaycastHit hit, out ushort id, out Vector3 localPoint)
        {
            id = 1;
            localPoint = transform.InverseTransformPoint(hit.point);
            return hit.collider && hit.collider.transform.IsChildOf(transform);
        }
        /// <summary>
        /// Rejects a wrong id or non-finite coordinates, then accepts the point only inside the box
        /// collider padded by 0.05 per side; for a 1 m box, that allows up to 0.55 from the centre
        /// on each axis.
        /// </summary>
        public bool ResolveHit(ushort id, Vector3 localPoint, out Vector3 worldPoint,
            out Rigidbody hitBody)
        {
            worldPoint = default; hitBody = null;
            if (id != 1 || !float.IsFinite(localPoint.x) || !float.IsFinite(localPoint.y) ||
                !float.IsFinite(localPoint.z)) return false;
            var box = GetComponent<BoxCollider>();
            if (!box || !new Bounds(box.center, box.size + Vector3.one * .1f).Contains(localPoint))
                return false;
            worldPoint = transform.TransformPoint(localPoint);
            hitBody = GetComponent<Rigidbody>();
            return hitBody;
        }
        /// <summary>
        /// Reasons are checked in priority order, and an empty reason means pickup is allowed.
        /// </summary>
        public bool CanPickup(out string reason)
        { reason = !accepted.value ? "Accept the shipment first." : cleat.value >= 0 ? "Untie the box first." : integrity.value <= 0 ? "Destroyed." : ""; return reason.Length == 0; }
        /// <summary>
        /// A released box takes on the velocity of the ship surface under it, so it does not lag
        /// behind a moving deck.
        /// </summary>
        public Vector3 ReleaseVelocity(Vector3 p)
        {
            var vessel = LorrenixShip.SurfaceAt(p);
            return vessel ? vessel.PointVelocity(p) : Vector3.zero;
        }
        public override InteractionChannel Channel => InteractionChannel.Main;
        public override string Prompt => cleat.value < 0 ? "Secure box to nearest cleat" : "Untie rope";
        public override bool IsActionable => accepted.value && integrity.value > 0 && item && item.HolderCount == 0;
        void Awake() { item = GetComponent<PhysicalItem>(); body = GetComponent<Rigidbody>(); }
        protected override bool CanInteractWith(InteractionController player, out string reason) {
            var session = LorrenixSessionState.Current;
            // The rope-count and cleat-distance checks apply only when tying, that is when cleat
            // is below 0.
            reason = !IsActionable ? "Put the box down first." : !session || session.IsTransitioning ? "Not available." : cleat.value < 0 && session.ropes.value <= 0 ? "No ropes remaining." : cleat.value < 0 && NearestCleat() < 0 ? "Move the box closer to a ship cleat." : "";
            return reason.Length == 0; }
        /// <summary>
        /// Returns -1 when there is no ship or the box is outside it. Otherwise it picks the
        /// closest cleat under 2.5 m, skipping inactive mounts and cleats held by other cargo. For
        /// cleats at 1.8 m (taken) and 2.2 m, it returns the second.
        /// </summary>
        int NearestCleat() {
            var ship = LorrenixSessionState.Current ? LorrenixSessionState.Current.ship : null;
            if (!ship || !ship.Contains(transform.position)) return -1;
            int best = -1; float distance = 2.5f;
            var rig = ship.GetComponent<LorrenixEquipmentRig>();
            for (int i = 0; i < ship.cleats.Length; i++) {
                if (rig && !rig.MountActive(i)) continue;
                if (LorrenixSessionState.Current.Cargo.Any(c => c && c != this && c.cleat.value == i)) continue;
                float d = Vector3.Distance(transform.position, ship.cleats[i].position);
                if (d < distance) { distance = d; best = i; }
            }
            return best; }
        protected override void OnInteractionCompleted(InteractionController player)
        {
            // Rechecked on the server, because the client's view may be stale.
            if (!isServer || !CanInteractWith(player, out _)) return;
            var session = LorrenixSessionState.Current;
            if (cleat.value >= 0) { cleat.value = -1; session.ropes.value++; return; }
            int nearest = NearestCleat();
            if (nearest < 0 || session.ropes.value <= 0) return;
            session.ropes.value--;
            cleat.value = nearest;
            ropeCondition.value = 1;
            // The rest length is the current distance, so a fresh tie starts with zero stretch.
            tieOffset.value = transform.InverseTransformPoint(body.worldCenterOfMass);
            restLength = Vector3.Distance(body.worldCenterOfMass, session.ship.cleats[nearest].position);
        }
        void FixedUpdate()
        {
            // Recorded on every peer before the early returns.
            if (body) preSimulationVelocity = body.linearVelocity;
            var session = LorrenixSessionState.Current;
            if (!isServer || !isSpawned || !accepted.value || !config || !session || session.IsTransitioning ||
                integrity.value <= 0 || Delivered) return;
            if (cleat.value >= 0)
            {
                var anchor = session.ship.cleats[cleat.value].position;
                var local = transform.TransformPoint(tieOffset.value);
                var toAnchor = anchor - local;
                // The spring only pulls when the rope is longer than its rest length. Damping uses
                // the tie point's velocity relative to the ship at the anchor.
                float stretch = Mathf.Max(0, toAnchor.magnitude - restLength);
                var relative = body.GetPointVelocity(local) - session.ship.PointVelocity(anchor);
                var force = toAnchor.normalized * (stretch * config.ropeSpring) - relative * config.ropeDamping;
                // Break force scales with rope condition, floored at 10%; a condition of 0 or
                // below unties at once.
                if (ropeCondition.value <= 0 || LorrenixRules.RopeBreaks(force.magnitude, stretch,
                    config.ropeBreakForce * Mathf.Max(.1f, ropeCondition.value), config.ropeExtension))
                    cleat.value = -1;
                else if (!body.isKinematic) body.AddForceAtPosition(force, local);
            }
            var water = LorrenixWater.Current; var weather = LorrenixWeather.Current;
            if (weather && !body.isKinematic && item.HolderCount == 0) body.AddForce(weather.WindAt(body.position) * .1f, ForceMode.Acceleration);
            if (water && body.position.y < water.Height(body.position) + .1f)
            {
                if (item.HolderCount == 0 && !body.isKinematic)
                {
                    // Depth of the centre of mass plus 0.25, clamped to 0..1.5; at 0.5 m deep this
                    // gives 0.75, which is 16.5 m/s² upward minus four times the vertical speed.
                    float submersion = Mathf.Clamp(water.Height(body.position) - body.worldCenterOfMass.y + .25f, 0, 1.5f);
                    body.AddForce(Vector3.up * (submersion * 22 - body.linearVelocity.y * 4), ForceMode.Acceleration);
                    body.AddForce(-Vector3.ProjectOnPlane(body.linearVelocity, Vector3.up) * .7f, ForceMode.Acceleration);
                }
                // Seawater wear applies even while the box is held or kinematic.
                integrity.value = LorrenixRules.SeawaterIntegrity(integrity.value, Time.fixedDeltaTime, config.waterDamagePerSecond);
            }
            if (integrity.value <= 0)
            {
                var explosive = GetComponent<LorrenixExplosiveCargo>();
                if (explosive) explosive.Arm();
                else
                {
                    session.DestroyCargo(this);
                }
            }
        }

        void OnCollisionEnter(Collision c)
        {
            var session = LorrenixSessionState.Current;
            if (!isServer || !session || session.IsTransitioning || !accepted.value || Time.time < damageCooldown) return;
            if (!LorrenixImpactContact.TryNormalSpeed(c, item, preSimulationVelocity, out float speed)) return;
            // The explosive component receives the impact speed before integrity changes.
            GetComponent<LorrenixExplosiveCargo>()?.ServerImpact(speed);
            float before = integrity.value;
            integrity.value = LorrenixRules.ImpactIntegrity(integrity.value, speed,
                wine ? config.wineImpactThreshold : config.sugarImpactThreshold, config.impactDamage);
            if (integrity.value < before) Debug.Log($"LORRENIX IMPACT cargo={cargoId.value} contact={c.collider.name} normalSpeed={speed:0.00} integrity={before:0.0}->{integrity.value:0.0}");
            // The 0.15 s cooldown stops a cluster of contacts from applying damage repeatedly.
            damageCooldown = Time.time + .15f;
            if (integrity.value <= 0)
            {
                var explosive = GetComponent<LorrenixExplosiveCargo>();
                if (explosive) explosive.Arm();
                else
                {
                    session.DestroyCargo(this);
                }
            }
        }

        void LateUpdate() {
            var ship = LorrenixSessionState.Current ? LorrenixSessionState.Current.ship : null;
            if (cleat.value < 0 || !ship) { if (rope) rope.enabled = false; return; }
            // The rope renderer is created once, lazily, as a child of the box.
            if (!rope) { var go = new GameObject("Tie-down rope"); go.transform.SetParent(transform, false); rope = go.AddComponent<LineRenderer>(); rope.positionCount = 3; rope.startWidth = rope.endWidth = .035f; rope.sharedMaterial = LorrenixPresentation.RopeMaterial; }
            rope.enabled = true; var local = transform.TransformPoint(tieOffset.value); var anchor = ship.cleats[cleat.value].position;
            // The midpoint sags 0.12 m to suggest slack.
            rope.SetPosition(0, local); rope.SetPosition(1, (local + anchor) * .5f + Vector3.down * .12f); rope.SetPosition(2, anchor); }
        public void MarkDelivered() => Delivered = true;
        /// <summary>
        /// Fire arms explosive cargo whatever integrity remains; non-explosive cargo is destroyed
        /// only at zero.
        /// </summary>
        public void Damage(float amount, bool fire = false)
        {
            var session = LorrenixSessionState.Current;
            if (!isServer || !session || session.IsTransitioning || !accepted.value ||
                Delivered || amount <= 0) return;
            integrity.value = Mathf.Max(0, integrity.value - amount);
            var explosive = GetComponent<LorrenixExplosiveCargo>();
            if (explosive) { if (fire || integrity.value <= 0) explosive.Arm(); }
            else if (integrity.value <= 0) { session.DestroyCargo(this); }
        }
    }
}
