/*
 * Tracks a ship's integrity as four synced section values plus a flooding percentage. On the
 * server, every section below 80 counts as a leak, and leaks raise flooding each frame while
 * sailing or returning. At 100 the player's own ship fails the voyage, while any other hull raises
 * Sank. Explosions damage the hull through the hazards event, and LorrenixHullWork lets players
 * repair sections with wood or bail water. A static helper measures impact speed relative to
 * moving surfaces.
 */
using Interaction;
using Physical;
using PurrNet;
using System;
using UnityEngine;
using UnityEngine.Scripting;

namespace Lorrenix
{
    /// <summary>Four-section ship integrity. A leak floods wherever the ship is; at 100% the ship visibly sinks.</summary>
    [Preserve] public sealed class LorrenixHull : NetworkBehaviour
    {
        /// <summary>
        /// Each section runs from 0 to 100. Flooding runs from 0 to 100, and once sinking is set,
        /// flooding stops updating.
        /// </summary>
        public SyncArray<float> sections = new(4); public SyncVar<float> flooding = new(); public SyncVar<bool> sinking = new();
        LorrenixHazards hazards;
        public bool Initialized { get; private set; }
        public event Action Sank;
        public int Leaks
        {
            // A section counts as leaking below 80, so sections at (100, 79, 50, 80) give two
            // leaks.
            get { int leaks = 0; for (int index = 0; index < sections.Length; index++) if (sections[index] < 80) leaks++; return leaks; }
        }
        /// <summary>Closed-form equivalent of simulating every fixed tick until the flood/sink trigger.</summary>
        public static float FloodAfter(float current, int leaks, float seconds) => Mathf.Clamp(current + Mathf.Max(0, leaks) * Mathf.Max(0, seconds) * .7f, 0, 100);
        protected override void OnSpawned()
        {
            // Initialized is set on clients as well, but Update only acts on the server.
            if (isServer) Restore(); Initialized = true;
            if (GetComponent<LorrenixEnemyShip>()) Debug.Log($"LORRENIX ENEMY HULL SPAWN server={isServer} sections={string.Join(",", sections)}");
        }
        public void Restore()
        { if (!isServer) return; for (int index = 0; index < sections.Length; index++) sections[index] = 100; flooding.value = 0; sinking.value = false; }
        void Update()
        {
            var session = LorrenixSessionState.Current; if (!isServer || !isSpawned || !Initialized || !session) return;
            // The hazards subscription is made lazily, because the session may not exist at spawn.
            // It is made only once, since later frames find hazards already set.
            if (!hazards) { hazards = session.GetComponent<LorrenixHazards>(); if (hazards) hazards.Explosion += Blast; }
            if (session.IsTransitioning || session.phase.value is not (LorrenixPhase.Sailing or LorrenixPhase.Returning) || sinking.value) return;
            // Flooding rises by 0.7 per leak per second. Two leaks over one second take 50 to
            // 51.4.
            flooding.value = FloodAfter(flooding.value, Leaks, Time.deltaTime);
            if (flooding.value < 100) return; sinking.value = true;
            // The session's own ship fails the voyage instead of raising Sank, and returns early
            // so both never happen together.
            if (session.ship && session.ship.GetComponent<LorrenixHull>() == this) { session.FailVoyage(false); return; }
            Sank?.Invoke();
        }
        void Blast(Vector3 point, float radius, float damage)
        {
            var local = transform.InverseTransformPoint(point);
            // The blast counts only when its point lies inside the hull's local box (half-extents
            // 2.5, 3, 5), widened by the blast radius. The hull then takes 45% of the blast
            // damage.
            if (Mathf.Abs(local.x) <= 2.5f + radius && Mathf.Abs(local.z) <= 5 + radius && Mathf.Abs(local.y) <= 3 + radius) Damage(point, damage * .45f);
        }
        public void Damage(Vector3 point, float amount)
        {
            // Rejected during transitions or for non-finite or non-positive amounts. With no
            // session at all, damage still applies.
            var session = LorrenixSessionState.Current; if (!isServer || session && session.IsTransitioning || !float.IsFinite(amount) || amount <= 0) return;
            // The section is chosen by the quadrant in local space: x > 0 adds 1 and z > 0 adds 2.
            // A hit at local (1, 0, −2) lands on section 1, and one at (−1, 0, 3) lands on section
            // 2.
            var local = transform.InverseTransformPoint(point); int section = (local.x > 0 ? 1 : 0) + (local.z > 0 ? 2 : 0);
            sections[section] = Mathf.Max(0, sections[section] - amount);
        }
        public bool Repair(int section)
        {
            if (!isServer || section < 0 || section >= sections.Length || sections[section] >= 100) return false;
            // Each repair adds 25 up to 100, so a section at 60 reaches 85. It returns false for
            // invalid indices or sections already full.
            sections[section] = Mathf.Min(100, sections[section] + 25); return true;
        }
        public bool Bail()
        { if (!isServer || flooding.value <= 0) return false; flooding.value = Mathf.Max(0, flooding.value - 15); return true; }
        /// <summary>
        /// Unsubscribing from the shared hazards object stops a despawned hull from receiving later
        /// blasts.
        /// </summary>
        protected override void OnDespawned() { if (hazards) hazards.Explosion -= Blast; hazards = null; base.OnDespawned(); }
    }

    /// <summary>
    /// A hold interaction bound to one hull, which either repairs the configured section or, when
    /// bailing is set, removes flooding.
    /// </summary>
    [Preserve] public sealed class LorrenixHullWork : NetworkInteraction
    {
        public LorrenixHull hull; public int section; public bool bailing;
        public override InteractionChannel Channel => InteractionChannel.Main; public override InteractionMode Mode => InteractionMode.Hold;
        /// <summary>
        /// Bailing always takes 3.3 s. Repair takes 5 s scaled by 1 + 0.25 × the weather's cold
        /// value, so a cold value of 2 gives 7.5 s. Without weather it is 5 s.
        /// </summary>
        public override float Duration => (bailing?3.3f:5)*(bailing?1:1+.25f*(LorrenixWeather.Current ? LorrenixWeather.Current.State.cold : 0));
        public override int RequiredHands => 1;
        public override string Prompt => bailing ? $"Bail flooding · {hull.flooding.value:0}%" : $"Repair hull {section + 1} · {hull.sections[section]:0}% · one wood";
        public override bool IsActionable => hull && (bailing ? hull.flooding.value > 0 : hull.sections[section] < 100);
        protected override bool CanInteractWith(InteractionController player, out string reason)
        {
            reason = ""; var session = LorrenixSessionState.Current;
            if (!IsActionable || !session || session.IsTransitioning) { reason = "No work available."; return false; }
            if (bailing) return true;
            // Repair needs a held hammer that LorrenixSupplies accepts and a stowed wood bundle.
            // Bailing needs neither.
            if (!LorrenixSupplies.Valid(player.HeldItem ? player.HeldItem.GetComponent<LorrenixItem>() : null, LorrenixItemKind.Hammer)) { reason = "Hold a paid hammer."; return false; }
            if (!LorrenixSupplies.Find(player, LorrenixItemKind.Wood)) { reason = "Stow a wood bundle."; return false; }
            return true;
        }
        protected override void OnInteractionCompleted(InteractionController player)
        {
            // Conditions are checked again on the server at completion, because state may change
            // during the hold.
            if (!isServer || !CanInteractWith(player, out _)) return;
            if (bailing) { hull.Bail(); return; }
            // Wood is consumed before the repair, and the repair happens only when consumption
            // succeeds.
            if (LorrenixSupplies.Consume(player, LorrenixItemKind.Wood)) hull.Repair(section);
        }
    }

    internal static class LorrenixImpactContact
    {
        /// <summary>
        /// Returns false for a missing collider, or when the struck controller is carrying or
        /// dragging this load, so those contacts are ignored. With no contact points it returns
        /// true with speed 0.
        /// </summary>
        public static bool TryNormalSpeed(Collision collision, Physical.PhysicalItem load, Vector3 preSimulationVelocity, out float speed)
        {
            speed = 0;
            if (collision == null || !collision.collider) return false;
            var carrier = collision.collider.GetComponentInParent<Interaction.InteractionController>();
            if (carrier && load && (carrier.CarriesItem(load) || carrier.DraggedItem == load)) return false;
            if (collision.contactCount == 0) return true;
            Vector3 relative = collision.relativeVelocity;
            var surface = collision.collider.GetComponentInParent<Player.NetworkPlayer>();
            // Against a player, relative velocity uses the load's pre-simulation velocity minus
            // the player's planar velocity, rather than the physics-reported value.
            if (surface) relative = preSimulationVelocity - surface.AuthoritativePlanarVelocity;
            else
            {
                // A crate parented to the mast/deck inherits that surface too.
                Player.IMovingSurfaceVelocity movingSurface = collision.collider.GetComponentInParent<Player.IMovingSurfaceVelocity>();
                var item = collision.collider.GetComponentInParent<Physical.PhysicalItem>();
                // When the struck item is socketed and has no moving surface of its own, the
                // surface is taken from its socket's parents.
                if (movingSurface == null && item && item.State == Physical.PhysicalItemState.Socketed && item.Socket)
                    movingSurface = item.Socket.GetComponentInParent<Player.IMovingSurfaceVelocity>();
                if (movingSurface != null) relative = preSimulationVelocity - movingSurface.PointVelocity(collision.GetContact(0).point);
            }
            // The result is the largest normal speed over all contact points.
            for (int index = 0; index < collision.contactCount; index++)
                speed = Mathf.Max(speed, LorrenixRules.NormalImpactSpeed(relative, collision.GetContact(index).normal));
            return true;
        }
    }
}
