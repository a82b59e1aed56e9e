/*
 * Defines a networked harpoon bolt with its line and reel controls. The server flies the bolt by
 * sweeping between physics steps and embeds it on a ship or swimming player on a hit. Every peer
 * then pins the embedded bolt to its target each LateUpdate. The line action ties or releases the
 * gun's recovery line. The reel keeps the gun's reeling flag set only while the client holding it
 * keeps sending pulses.
 */
using System;
using System.Collections.Generic;
using Interaction;
using Physical;
using PurrNet;
using UnityEngine;
using UnityEngine.Scripting;

namespace Lorrenix
{
    /// <summary>
    /// The very high execution order runs this script's updates after scripts with lower order, so
    /// the LateUpdate pin follows any movement they made to the target that frame.
    /// </summary>
    [DefaultExecutionOrder(10000), Preserve]
    public sealed class LorrenixHarpoonBolt : NetworkBehaviour, Player.IPhysicalAttachmentPolicy
    {
        public SyncVar<LorrenixHarpoon> gun = new(default);
        public SyncVar<NetworkIdentity> attachment = new(default);
        public SyncVar<Vector3> contact = new(default);
        public SyncVar<Quaternion> facing = new(Quaternion.identity);
        public SyncVar<bool> flying = new(), embedded = new(), networkAttachment = new();
        Rigidbody body;NetworkRigidbody networkBody;NetworkTransform networkTransform;
        readonly RaycastHit[] hits=new RaycastHit[48];readonly List<Collider> ignored=new();
        /// <summary>
        /// previous is the sweep start point and travel is the path length flown so far.
        /// savedFlight holds the velocity frozen during a session transition, and lastVelocity
        /// backs it up when the body is already kinematic.
        /// </summary>
        Vector3 previous;float travel;bool applied,restoreBody,restoreTransform,pausedFlight;Vector3 savedFlight, lastVelocity;
        LorrenixShip firingShip;
        public bool IsAttached => embedded.value;
        /// <summary>
        /// True only when the bolt's gun exists, lists this bolt as its loaded bolt, and the gun's
        /// item is installed.
        /// </summary>
        public bool ProtectedLoaded => gun.value && gun.value.loaded.value == this && gun.value.GetComponent<LorrenixItem>().IsInstalled;
        void Awake(){body=GetComponent<Rigidbody>();networkBody=GetComponent<NetworkRigidbody>();networkTransform=GetComponent<NetworkTransform>();}
        public void Launch(LorrenixHarpoon source,Vector3 point,Vector3 velocity,LorrenixShip vessel)
        {
            // Detaching first clears any earlier embed before the bolt is reused. The item is
            // released from its socket before physics is turned back on.
            if(!isServer)return;ServerDetach();gun.value=source;firingShip=vessel;var item=GetComponent<PhysicalItem>();var socket=item.Socket;
            if(socket)socket.ServerRelease(item);item.ServerUnsocket();body.position=point;body.rotation=Quaternion.LookRotation(velocity.normalized);
            networkBody.isKinematic=false;body.useGravity=true;body.linearVelocity=velocity;previous=point;travel=0;flying.value=true;lastVelocity=velocity;
            // Collisions with the firing ship and the gun are ignored so the bolt cannot hit them
            // at the muzzle. RestoreCollisions undoes this once flight ends.
            if(vessel)foreach(var c in vessel.GetComponentsInChildren<Collider>())Ignore(c);
            foreach(var c in source.GetComponentsInChildren<Collider>())Ignore(c);
        }
        void FixedUpdate()
        {
            if(!isSpawned||!isServer)return;
            var state=LorrenixSessionState.Current;
            if(state!=null&&state.IsTransitioning)
            {
                // Stops the bolt in place for the transition, keeping its velocity so flight can
                // resume unchanged.
                if(flying.value&&!pausedFlight)
                {pausedFlight=true;savedFlight=body.isKinematic?lastVelocity:body.linearVelocity;networkBody.isKinematic=true;}
                return;
            }
            if(pausedFlight)
            {pausedFlight=false;networkBody.isKinematic=false;body.linearVelocity=savedFlight;previous=body.position;}
            // Sweeps a 0.04 radius from the last position to the current one, which catches thin
            // colliders a fast bolt would skip past in one step. After 80 units of travel the bolt
            // stops counting as flying and falls as a loose item.
            if(flying.value)
            {var p=body.position;travel+=Vector3.Distance(previous,p);if(LorrenixBallistics.Sweep(previous,p,.04f,hits,transform,firingShip?firingShip.transform:null,out var hit)){Hit(hit.collider,hit.point);return;}previous=p;lastVelocity=body.linearVelocity;if(travel>=80f){flying.value=false;RestoreCollisions();}
            // Falling below the water surface ends flight and plays a splash on all observers.
            var water=LorrenixWater.Current;if(water&&p.y<water.Height(p)){flying.value=false;RestoreCollisions();SplashObserversRpc(p);}}
            // Buoyancy applies only to a loose, unheld bolt.
            if(!flying.value&&!IsAttached&&GetComponent<PhysicalItem>().State==PhysicalItemState.Free&&!body.isKinematic)
            {
                var water=LorrenixWater.Current;
                // Uses a spring plus damping force, clamped to 0..20. For example, at 0.5 below
                // the surface and sinking at 1, the force is 0.5·14 + 1·4 = 11 upward.
                if(water&&body.position.y<water.Height(body.position))body.AddForce(Vector3.up*Mathf.Clamp((water.Height(body.position)-body.position.y)*14-body.linearVelocity.y*4,0,20),ForceMode.Acceleration);
            }
        }
        void OnCollisionEnter(Collision collision){if(isServer&&isSpawned&&flying.value)Hit(collision.collider,collision.GetContact(0).point);}
        void Hit(Collider collider,Vector3 point)
        {
            var state=LorrenixSessionState.Current;
            if(!flying.value||state!=null&&state.IsTransitioning)return;
            // Flight ends here even if the hit is then ignored. A swimmer is the target only while
            // swimming and alive; otherwise any ship above the collider is the target.
            flying.value=false;RestoreCollisions();var swimmer=collider.GetComponentInParent<LorrenixSwimmer>();var vessel=collider.GetComponentInParent<LorrenixShip>();NetworkIdentity target=swimmer&&swimmer.swimming.value&&!swimmer.GetComponent<Player.NetworkPlayer>().IsDead?swimmer:vessel;
            // A hit on the firing ship, or on a non-eligible swimmer with no ship above, leaves
            // the bolt loose.
            if((vessel&&vessel==firingShip)||(swimmer&&!target))return;
            // Stores the contact and rotation in the target's local space so the bolt moves with
            // it. With no target, such as static scenery, they stay in world space.
            attachment.value=target;networkAttachment.value=target;contact.value=target?target.transform.InverseTransformPoint(point):point;facing.value=target?Quaternion.Inverse(target.transform.rotation)*body.rotation:body.rotation;embedded.value=true;
            if(gun.value)gun.value.BoltContact(this,target);
            ImpactObserversRpc(point);
        }
        void LateUpdate()
        {
            if(!isSpawned)return;
            if(!embedded.value){Restore();return;}
            // The attachment was set but is now gone, as when the target has despawned, so the
            // bolt is released.
            if(networkAttachment.value&&!attachment.value){if(isServer)ServerDetach();Restore();return;}
            // On the first embedded frame, turns off network rigidbody and transform sync so they
            // don't fight the local pin. Their previous enabled states are saved for Restore.
            if(!applied){applied=true;restoreBody=networkBody&&networkBody.enabled;restoreTransform=networkTransform&&networkTransform.enabled;if(networkBody)networkBody.enabled=false;if(networkTransform)networkTransform.enabled=false;}
            body.isKinematic=true;var target=attachment.value;transform.SetPositionAndRotation(target?target.transform.TransformPoint(contact.value):contact.value,target?target.transform.rotation*facing.value:facing.value);
        }
        public void ServerDetach()
        {
            if(!isServer)return;embedded.value=false;attachment.value=default;Restore();RestoreCollisions();
        }
        void Ignore(Collider collider)
        {if(collider&&collider!=GetComponent<Collider>()&&!ignored.Contains(collider)){ignored.Add(collider);Physics.IgnoreCollision(GetComponent<Collider>(),collider);}}
        void RestoreCollisions()
        {
            // Destroyed colliders are skipped; the list is always emptied.
            foreach(var c in ignored)if(c)Physics.IgnoreCollision(GetComponent<Collider>(),c,false);
            ignored.Clear();
        }
        void Restore()
        {
            if(!applied)return;applied=false;if(networkBody)networkBody.enabled=restoreBody;if(networkTransform)networkTransform.enabled=restoreTransform;
            // On the server, physics stays kinematic unless the item is free, for example still
            // held or socketed.
            if(networkBody&&isServer)networkBody.isKinematic=GetComponent<PhysicalItem>().State!=PhysicalItemState.Free;
        }
        [ObserversRpc]
        void SplashObserversRpc(Vector3 point)=>LorrenixProjectileEffects.Impact(point,Vector3.up,true,.8f);
        [ObserversRpc]
        void ImpactObserversRpc(Vector3 point)=>LorrenixProjectileEffects.Impact(point,Vector3.up,false,.6f);
        /// <summary>
        /// Tells the gun on the server that its bolt is gone before base cleanup runs.
        /// </summary>
        protected override void OnDespawned(){Restore();if(isServer&&gun.value)gun.value.BoltLost(this);base.OnDespawned();}
    }

    [Preserve]
    public sealed class LorrenixHarpoonLineAction : LorrenixDeckInteraction
    {
        public LorrenixHarpoon gun;public LorrenixHarpoonLineActionKind action;
        public override InteractionChannel Channel=>InteractionChannel.Main;public override InteractionMode Mode=>InteractionMode.Hold;public override float Duration=>.75f;public override int RequiredHands=>2;
        /// <summary>
        /// Tie needs a loaded gun without a line. Release needs a fitted line.
        /// </summary>
        public override bool IsActionable=>gun&&(action==LorrenixHarpoonLineActionKind.Tie?gun.loaded.value&&!gun.lineFitted.value:gun.lineFitted.value);
        public override string Prompt=>action==LorrenixHarpoonLineActionKind.Tie?"Tie recovery line · optional":"Release line · rope is lost";
        protected override bool CanInteractWith(InteractionController player,out string reason)
        {reason="";if(!IsActionable||!player.HandsFree||LorrenixSessionState.Current==null||LorrenixSessionState.Current.IsTransitioning){reason="Free hands; idle mechanism required.";return false;}
            // Only tying uses up a shared rope, so it alone checks the rope count.
            if(action==LorrenixHarpoonLineActionKind.Tie&&LorrenixSessionState.Current.ropes.value<=0){reason="No rope; untethered firing remains available.";return false;}
            return true;}
        /// <summary>
        /// The server re-checks the conditions at completion, since they may have changed during
        /// the 0.75 s hold.
        /// </summary>
        protected override void OnInteractionCompleted(InteractionController player){if(isServer&&CanInteractWith(player,out _)){if(action==LorrenixHarpoonLineActionKind.Tie)gun.TieLine();else gun.Release();}}
    }

    [Preserve]
    public sealed class LorrenixHarpoonReel : LorrenixHandControl
    {
        public LorrenixHarpoon gun;public Transform crank,leftHand,rightHand;
        float nextPulse,rotation;double lastPulse;
        public override string LeaveNoun=>"harpoon reel";
        public override string Prompt=>gun&&gun.blocked.value?"Recovery obstructed":"Hold to crank recovery line";
        public override string ControlHint=>"Hold Main to crank · release / X / B stops";
        /// <summary>
        /// Cranking is possible only while a bolt is out and a line is fitted.
        /// </summary>
        protected override bool Available=>gun&&gun.activeBolt.value&&gun.lineFitted.value;
        protected override bool ClaimsVesselControl=>false;
        protected override void OnInteractionCompleted(InteractionController player){ship=gun?gun.Vessel:null;base.OnInteractionCompleted(player);}
        protected override void Operate(Player.PlayerMotor motor)
        {if(!motor.GetAction("MainInteract").IsPressed()){StopServerRpc();return;}
            // Limits pulses to one per 0.05 s of unscaled time while Main is held.
            if(Time.unscaledTime<nextPulse)return;nextPulse=Time.unscaledTime+.05f;PulseServerRpc();}
        [ServerRpc(requireOwnership:false)]
        void PulseServerRpc(RPCInfo info=default){if(!Authorized(info)||!Available)return;lastPulse=LorrenixWater.Seconds;gun.reeling.value=true;}
        [ServerRpc(requireOwnership:false)]
        void StopServerRpc(RPCInfo info=default){if(Authorized(info))ServerExit(Controller);}
        protected override void Released(){if(gun)gun.reeling.value=false;}
        protected override void Update()
        {
            base.Update();
            // Roughly four missed pulses (over 0.2 s) or losing availability stops reeling and
            // removes the operator.
            if(isServer&&gun&&gun.reeling.value){if(LorrenixWater.Seconds-lastPulse>.2||!Available){gun.reeling.value=false;if(Controller)ServerExit(Controller);}}
            if(isServer&&IsOccupied&&!Available&&Controller)ServerExit(Controller);
            // Spins the crank at 240 degrees per second and plays drum audio on every peer while
            // the gun reports reeling.
            if(gun&&gun.Reeling){rotation+=Time.deltaTime*240;LorrenixMechanismAudio.Emit(transform.position,"Drum");}if(crank)crank.localRotation=Quaternion.Euler(rotation,0,0);
        }
    }
}
