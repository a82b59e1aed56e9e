/*
 * Runs a server-only autopilot for an enemy ship. Each frame it freezes the ship outside the
 * Sailing and Delivering phases, and while sunk it lowers the hull until `Clear` despawns it.
 * Otherwise, every quarter second it steers toward or around the player ship (`session.ship`), or
 * patrols a circle around its spawn point, then loads and fires one broadside cannon. The hull's
 * `Sank` event calls `Sink`, which destroys loose items, cargo and mounted equipment aboard and
 * kills the crew. The timers `nextDecision`, `nextFire` and `nextLoad` are all compared against
 * `LorrenixWater.Seconds`.
 */
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using Physical;
using PurrNet;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Scripting;

namespace Lorrenix
{
    [Preserve]
    public sealed class LorrenixEnemyShip : NetworkBehaviour
    {
        /// <summary>
        /// `hostile` starts true and `SetFaction` turns it off only for merchants; `crewControlled`
        /// marks the ship as occupied, which stops both the steering and the firing below.
        /// </summary>
        public SyncVar<LorrenixEnemyFaction> faction = new(); public SyncVar<bool> hostile = new(true), sunk = new(), crewControlled = new();
        public GameObject cannonballPrefab;
        public LorrenixEncounterProfile[] profiles;
        public readonly List<LorrenixEnemyActor> crew = new();
        public readonly List<LorrenixItem> merchandise = new();
        private LorrenixShip ship; private LorrenixHull hull; private LorrenixStation[] stations;
        /// <summary>
        /// `patrol` is set to the spawn position on the server, and `sankAt` is the start time for
        /// the sink depth.
        /// </summary>
        private double nextDecision, nextFire, nextLoad, sankAt; private Vector3 patrol; private bool initialized;

        /// <summary>
        /// Nothing in this class sets `crewControlled` back to false.
        /// </summary>
        public void ClaimHelm() { if (isServer) crewControlled.value = true; }
        /// <summary>
        /// Returns the first profile matching the current faction, or null; callers then fall back
        /// to 0.6 sail and a 9 second cannon interval.
        /// </summary>
        private LorrenixEncounterProfile Profile => profiles?.FirstOrDefault(p => p && p.faction == faction.value);
        private void Awake(){ship = GetComponent<LorrenixShip>();hull=GetComponent<LorrenixHull>();stations=GetComponentsInChildren<LorrenixStation>();}
        /// <summary>
        /// `initialized` keeps `Update` idle until `patrol` is set and `Sink` is subscribed.
        /// </summary>
        protected override void OnSpawned() { if (isServer) { patrol = transform.position; hull.Sank += Sink; initialized = true; } }
        public void Provoke() { if (isServer) hostile.value = true; }
        /// <summary>
        /// Also allowed before spawn, so the faction can be set before the ship goes on the
        /// network.
        /// </summary>
        public void SetFaction(LorrenixEnemyFaction kind) { if (isServer || !isSpawned) { faction.value = kind; hostile.value = kind != LorrenixEnemyFaction.Merchant; } }
        private void Update()
        {
            var session = LorrenixSessionState.Current;
            if (!isServer || !isSpawned || !initialized || !hull.Initialized || !session) return;
            // Ships hold still outside the Sailing and Delivering phases and during transitions, so
            // nothing drifts between scenes.
            if (session.IsTransitioning || !(session.phase.value is LorrenixPhase.Sailing or LorrenixPhase.Delivering)) { ship.Frozen = true; return; }
            ship.Frozen = false;
            // Depth grows by 1.2 per second, capped at 12. For example, 5 s after sinking the
            // depth is 6, and at 10 s it reaches 12 and `Clear` despawns the ship.
            if (sunk.value) { ship.anchor.value = true; ship.sail.value = 0; ship.SinkDepth = Mathf.Min(12f, (float)(LorrenixWater.Seconds - sankAt) * 1.2f); if (ship.SinkDepth >= 12f) Clear(); return; }
            // A merchant turns hostile once any hull section drops below 100; the log fires only
            // on that first change.
            if (faction.value == LorrenixEnemyFaction.Merchant && hull.sections.Any(v => v < 100)) { if (!hostile.value) Debug.Log("LORRENIX MERCHANT HULL PROVOKED sections=" + string.Join(",", hull.sections)); Provoke(); }
            // Everything below runs at most every 0.25 s.
            if (LorrenixWater.Seconds < nextDecision) return; nextDecision = LorrenixWater.Seconds + .25;
            bool occupied = crewControlled.value || stations.Any(s => s && s.IsOccupied), hasLiving = crew.Any(c => c && !c.GetComponent<Physical.NetworkHealth>().IsDead);
            // With no living crew and no one at a station, the ship drifts with no sail and no
            // steering.
            if (!hasLiving && !occupied) { ship.sail.value = 0; ship.Steering = 0; return; }
            Vector3 target = session.ship.transform.position; float distance = Vector3.Distance(target, transform.position);
            // A hostile ship within 170 heads for the player. Otherwise it circles its spawn point
            // at radius 35, at 0.025 rad/s, taking about 251 s per lap.
            if (!occupied) { ship.anchor.value = false; ship.sail.value = Profile ? Profile.sailDeployment : .6f; Vector3 destination = hostile.value && distance < 170 ? target : patrol + new Vector3(Mathf.Sin((float)LorrenixWater.Seconds*.025f)*35,0,Mathf.Cos((float)LorrenixWater.Seconds*.025f)*35);
                 // Within 105, the ship aims for a point 45 units to the side of the player,
                 // perpendicular to the line between them, so it circles rather than rams.
                 if (hostile.value&&distance<105){Vector3 away=(transform.position-target);away.y=0;destination=target+Vector3.Cross(Vector3.up,away.normalized)*45;}
                 // Steering is proportional to heading error and saturates at 35°; for example,
                 // 17.5° off gives 0.5. Within 22 units the sail drops to 0.15.
                 float desired=LorrenixNavigationRules.Bearing(transform.position,destination); ship.Steering=Mathf.Clamp(Mathf.DeltaAngle(transform.eulerAngles.y,desired)/35f,-1,1); if(distance<22&&hostile.value)ship.sail.value=.15f; }
            // Firing needs the autopilot in control, a range between 12 and 145, an elapsed
            // cooldown and living crew.
            if (!hostile.value || occupied || distance > 145 || distance < 12 || LorrenixWater.Seconds < nextFire || !hasLiving) return;
            var rig = GetComponent<LorrenixEquipmentRig>(); LorrenixItem chosen = null;
            // An even socket index counts as the left side and an odd one as the right. A dot
            // product above 0.25 means the target lies within about 75° of that side's beam, and
            // the first such cannon wins.
            if (rig && rig.sockets != null) foreach (var mount in rig.sockets) { if (mount.kind != LorrenixItemKind.Cannon || !mount.socket || !mount.socket.Occupant) continue; var cannon = mount.socket.Occupant.GetComponent<LorrenixItem>(); if (!cannon) continue; var side = transform.right * (cannon.socket.value % 2 == 0 ? -1 : 1); if (Vector3.Dot(side, (target - transform.position).normalized) > .25f) { chosen = cannon; break; } }
            // Cannons being worked by anyone else are left alone.
            if (!chosen) return; var gun = chosen.GetComponent<LorrenixCannon>(); if (!gun || gun.IsOccupied || gun.ActiveUsers > 0) return;
            // Stages run 0 powder, 1 ball, 2 ramming, 3 ready; each step waits 0.9 s.
            if (gun.loadStage.value < 3) {
                if (LorrenixWater.Seconds < nextLoad) return; nextLoad = LorrenixWater.Seconds + .9;
                // A step advances only if one unit is taken from a supply aboard this ship; an
                // emptied supply item is destroyed.
                if (gun.loadStage.value < 2) { var supply = Supply(gun.loadStage.value == 0 ? LorrenixItemKind.PowderCharge : LorrenixItemKind.Cannonball); if (!supply || !supply.Consume(1)) return; if (supply.units.value == 0) supply.DestroyItem(); }
                // Each tick moves the rammer 0.2 in or out, and stage 3 is set once `Ram` reports
                // it seated. The sync values are copied to locals because `ref` needs variables.
                if (gun.loadStage.value == 2) { var d = gun.ramDepth.value; bool r = gun.retracting.value; bool seated=LorrenixBallistics.Ram(ref r,ref d,r?-.2f:.2f); if(seated) gun.loadStage.value=3; gun.ramDepth.value=d; gun.retracting.value=r; return; }
                gun.loadStage.value++; return;
            }
            // Compares only horizontal directions and fires only within 65. The cooldown below is
            // set only when `Fire` succeeds.
            Vector3 desiredAim = target - gun.MuzzlePosition; desiredAim.y=0; Vector3 current=gun.AimRotation*Vector3.forward; current.y=0; if (distance>65||!LorrenixBallistics.Aligned(current,desiredAim)) return;
            if(gun.Fire(false)) nextFire = LorrenixWater.Seconds + (Profile?Profile.cannonInterval:9);
        }
        /// <summary>
        /// Picks a paid, unheld item of that kind with units left, lying inside this ship's bounds.
        /// </summary>
        private LorrenixItem Supply(LorrenixItemKind kind) => LorrenixItem.Live.FirstOrDefault(i => i && i.definition.kind == kind && !i.Unpaid && i.units.value > 0 && i.Physical.HolderCount == 0 && ship.Contains(i.transform.position));
        private void Sink()
        {
            // The `sunk` check makes a repeated `Sank` event a no-op.
            if (!isServer || sunk.value) return;
            sunk.value = true; sankAt = LorrenixWater.Seconds;
            var state = LorrenixSessionState.Current;
            // Loose items inside this ship are destroyed unless they also lie inside the player
            // ship. `ToArray` snapshots `Live` before destroying.
            foreach (var item in LorrenixItem.Live.Where(i => i && !i.IsInstalled && i.Physical.HolderCount == 0 && ship.Contains(i.transform.position) && (!state || !state.ship || !state.ship.Contains(i.transform.position))).ToArray()) item.DestroyItem();
            if (state && state.ship)
                foreach (var cargo in state.Cargo.Where(c => c && c.GetComponent<Physical.PhysicalItem>().HolderCount == 0 && ship.Contains(c.transform.position) && !state.ship.Contains(c.transform.position)).ToArray())
                    state.DestroyCargo(cargo);
            DestroyMountedEquipment();
            // Crew are killed, not despawned; despawning happens later in `Clear`.
            foreach (var npc in crew) if (npc && !npc.GetComponent<Physical.NetworkHealth>().IsDead) npc.GetComponent<Physical.NetworkHealth>().ServerKill();
        }
        public void Clear()
        {
            if (!isServer || !isSpawned) return;
            var state = LorrenixSessionState.Current;
            foreach (var item in merchandise.ToArray())
                if (item && item.Physical.HolderCount == 0 && !item.IsInstalled && (!state || !state.ship || !state.ship.Contains(item.transform.position)) && (!sunk.value || ship.Contains(item.transform.position))) item.DestroyItem();
            // The ship itself is despawned last, after its crew and equipment.
            merchandise.Clear(); foreach (var npc in crew.ToArray()) if (npc && npc.isSpawned) npc.Despawn(); crew.Clear(); DestroyMountedEquipment(); Despawn();
        }
        private void DestroyMountedEquipment()
        {
            // The anchor hangs from the rope rather than a socket, so it is destroyed separately.
            var anchorRig = GetComponentInChildren<LorrenixAnchorRope>(); if (anchorRig && anchorRig.load.value) anchorRig.load.value.GetComponent<LorrenixItem>().DestroyItem();
            var rig = GetComponent<LorrenixEquipmentRig>(); if (rig && rig.sockets != null) foreach (var mount in rig.sockets) if (mount.socket && mount.socket.Occupant) mount.socket.Occupant.GetComponent<LorrenixItem>()?.DestroyItem();
        }

        protected override void OnDespawned() { if (hull) hull.Sank -= Sink; base.OnDespawned(); }
    }
}
