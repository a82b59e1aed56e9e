/*
 * Keeps a replicated list of puddle and fire areas that only the server changes. Spill adds an
 * area, IgniteRay sets a puddle burning, and each area expires on the LorrenixWater.Seconds clock.
 * Every half second, the server's Update removes expired areas and damages health, cargo and loot
 * inside burning ones. On every peer, Update builds one visual per area id and destroys visuals
 * whose id has left the list. While the session transitions, the server records the pause start
 * and afterwards pushes every expiry forward by the paused time.
 */
using System;
using System.Collections.Generic;
using Physical;
using PurrNet;
using PurrNet.Packing;
using UnityEngine;
using UnityEngine.Scripting;

namespace Lorrenix
{
    /// <summary>
    /// point is stored in ship-local space when aboard is true and in world space otherwise; World
    /// converts it. PurrEquals compares every field.
    /// </summary>
    public struct LorrenixFireArea : IPurrEquatable<LorrenixFireArea>
    {
        public int id; public Vector3 point; public float radius; public bool aboard, burning; public double expires;
        public bool PurrEquals(LorrenixFireArea other) => other.id==id && other.point==point && other.radius==radius && other.aboard==aboard && other.burning==burning && other.expires==expires;
    }

    [Preserve]
    public sealed class LorrenixFire : NetworkBehaviour
    {
        public SyncList<LorrenixFireArea> areas = new SyncList<LorrenixFireArea>(false);
        /// <summary>
        /// nextId is pre-incremented, so ids start at 1. A pausedAt of 0 means no pause is in
        /// progress, which is why Clear resets it.
        /// </summary>
        int nextId; double nextTick; double pausedAt;
        /// <summary>
        /// Shared buffer for the overlap query; colliders beyond 256 in one sphere are not seen.
        /// </summary>
        readonly Collider[] hits = new Collider[256];
        /// <summary>
        /// These sets make a target with several colliders take damage once per area per tick, not
        /// once per collider.
        /// </summary>
        readonly HashSet<NetworkHealth> actors = new HashSet<NetworkHealth>();
        readonly HashSet<LorrenixCargo> cargo = new HashSet<LorrenixCargo>();
        readonly HashSet<LorrenixLoot> loot = new HashSet<LorrenixLoot>();
        readonly Dictionary<int,GameObject> visuals = new Dictionary<int,GameObject>();
        /// <summary>
        /// Ids are gathered here first because visuals cannot be changed while it is being
        /// enumerated.
        /// </summary>
        readonly List<int> obsolete = new List<int>();

        public void Clear()
        {
            if(!isServer) return;
            areas.Clear(); pausedAt=0;
        }
        public void Spill(Vector3 point,bool ignite)
        {
            // Only the server adds areas, and nothing is added during a transition or once 32
            // areas exist.
            var state=LorrenixSessionState.Current; if(!isServer || !state || state.IsTransitioning || areas.Count>=32) return;
            bool aboard=state.ship.Contains(point);
            // Aboard points are stored relative to the ship so the area moves with it. A burning
            // spill gets radius 3.5 for 12 s; a plain puddle gets radius 1.7 for 30 s.
            areas.Add(new LorrenixFireArea{ id=++nextId,point=aboard?state.ship.transform.InverseTransformPoint(point):point,aboard=aboard,radius=ignite?3.5f:1.7f,burning=ignite,expires=LorrenixWater.Seconds+(ignite?12:30)});
        }
        public Vector3 World(LorrenixFireArea area)
        {
            // Without a session state, the stored point is returned unchanged even for aboard
            // areas.
            var state=LorrenixSessionState.Current; return area.aboard && state ? state.ship.transform.TransformPoint(area.point) : area.point;
        }
        public bool IgniteRay(Vector3 origin,Vector3 direction,float maximum)
        {
            // The ray is intersected with each area's horizontal plane, so a direction with almost
            // no vertical part cannot hit and is rejected.
            if(!isServer || Mathf.Abs(direction.y)<.0001f) return false;
            for(int index=0;index<areas.Count;index++)
            {
                var area=areas[index]; if(area.burning) continue;
                // distance solves origin.y + direction.y * distance = area height + 0.03. Example:
                // origin y 2, direction y -0.5 and area y 0 give (0.03 - 2) / -0.5 = 3.94.
                var position=World(area); float distance=(position.y+.03f-origin.y)/direction.y;
                if(distance<0f || distance>maximum || Vector3.Distance(origin+direction*distance,position)>area.radius) continue;
                // Only the first matching puddle is lit. The struct copy must be written back to
                // the list to change it, and lighting also resets its lifetime to 12 s.
                area.burning=true; area.expires=LorrenixWater.Seconds+12; areas[index]=area; return true;
            }
            return false;
        }
        void Update()
        {
            var state=LorrenixSessionState.Current; if(!isSpawned || !state) return;
            // The server records the first transitioning frame and keeps that value until the
            // transition ends.
            if(state.IsTransitioning) { if(isServer && pausedAt==0) pausedAt=LorrenixWater.Seconds; return; }
            if(isServer && pausedAt>0)
            {
                // Example: a pause of 5 s moves an expiry at 100 to 105, so areas do not burn out
                // while time is paused.
                for(int index=0;index<areas.Count;index++) { var area=areas[index]; area.expires+=LorrenixWater.Seconds-pausedAt; areas[index]=area; }
                pausedAt=0;
            }
            // nextTick is measured from the current time, so ticks are at least 0.5 s apart. The
            // loop runs backwards so RemoveAt does not skip the next area.
            if(isServer && LorrenixWater.Seconds>=nextTick)
            {
                nextTick=LorrenixWater.Seconds+.5;
                for(int index=areas.Count-1;index>=0;index--)
                {
                    var area=areas[index]; if(LorrenixWater.Seconds>=area.expires) { areas.RemoveAt(index); continue; }
                    if(!area.burning) continue;
                    // The sphere is centred 0.5 above the area point, checks every layer and
                    // ignores triggers.
                    var position=World(area); int count=Physics.OverlapSphereNonAlloc(position+Vector3.up*.5f,area.radius,hits,~0,QueryTriggerInteraction.Ignore);
                    actors.Clear(); cargo.Clear(); loot.Clear();
                    for(int hit=0;hit<count;hit++) if(hits[hit])
                    {
                        var health=hits[hit].GetComponentInParent<NetworkHealth>(); if(health) actors.Add(health);
                        var lot=hits[hit].GetComponentInParent<LorrenixCargo>(); if(lot) cargo.Add(lot);
                        var pile=hits[hit].GetComponentInParent<LorrenixLoot>(); if(pile) loot.Add(pile);
                    }
                    // Each tick deals 4 damage to actors and 7 to cargo and loot, which is about 8
                    // per second to an actor who stays in the fire.
                    foreach(var actor in actors) if(actor) actor.ServerApplyDamage(new DamageHit(4,actor.transform.position,Vector3.up,DismembermentRegion.Torso));
                    foreach(var item in cargo) if(item) item.Damage(7,true);
                    foreach(var item in loot) if(item) item.Damage(7);
                }
            }
            // The visual pass has no server check, so clients build visuals from the replicated
            // list as well.
            foreach(var area in areas)
            {
                if(!visuals.TryGetValue(area.id,out var visual))
                {
                    visual=new GameObject("Rum puddle / fire"); visual.transform.SetParent(transform,false);
                    // The cylinder's collider is removed so the decorative disc does not block
                    // movement or show up in the overlap query.
                    var disc=GameObject.CreatePrimitive(PrimitiveType.Cylinder); UnityProxy.Destroy(disc.GetComponent<Collider>()); disc.transform.SetParent(visual.transform,false);
                    // The disc's scale is set once from the radius when the visual is created.
                    disc.transform.localScale=new Vector3(area.radius*2,.015f,area.radius*2); disc.GetComponent<Renderer>().sharedMaterial=LorrenixPresentation.RopeMaterial;
                    // Emission is stopped at once, so a puddle that is not burning shows only its
                    // disc until Play is called below.
                    var fire=visual.AddComponent<ParticleSystem>(); fire.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
                    var main=fire.main; main.startLifetime=.8f; main.startSpeed=1.4f; main.startSize=.3f; main.startColor=new Color(1,.35f,.08f,.75f); main.maxParticles=64;
                    var shape=fire.shape; shape.shapeType=ParticleSystemShapeType.Circle; shape.radius=area.radius;
                    var emission=fire.emission; emission.rateOverTime=35f;
                    var presentation=GetComponent<LorrenixPresentation>();
                    if(presentation) visual.GetComponent<ParticleSystemRenderer>().sharedMaterial=presentation.splashMaterial;
                    visuals.Add(area.id,visual);
                }
                visual.transform.position=World(area);
                var effect=visual.GetComponent<ParticleSystem>();
                if(area.burning && !effect.isPlaying) effect.Play();
                else if(!area.burning && effect.isPlaying) effect.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
            }
            // Any visual whose id is no longer in areas is marked for removal; this compares every
            // visual against every area.
            obsolete.Clear(); foreach(var pair in visuals) { bool alive=false; foreach(var area in areas) if(area.id==pair.Key) { alive=true; break; } if(!alive) obsolete.Add(pair.Key); }
            foreach(var id in obsolete) { UnityProxy.Destroy(visuals[id]); visuals.Remove(id); }
        }
        protected override void OnDespawned()
        {
            // Visuals are destroyed on despawn so none are left behind for the next spawn.
            foreach(var visual in visuals.Values) if(visual) UnityProxy.Destroy(visual);
            visuals.Clear(); base.OnDespawned();
        }
    }
}
