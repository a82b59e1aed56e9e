/*
 * Swaps in water movement, downed-and-rescue handling and stern boarding for a networked player,
 * and answers the game's policy questions about damage, interaction, stowing, tool use and
 * recovery. On the owner, TryMove drives the CharacterController while the player is seated,
 * boarding or in water, and sends throttled reports that the server uses to decide the swimming
 * state. On the server, Update ticks stamina, breath and the rescue countdown about every 0.1 s,
 * downs the player when stamina or breath runs out, and kills them when the countdown ends.
 * ServerBoard records a boarding start, TryMove animates the climb, and Update places the player
 * aboard after 1.1 s. On the owner, LateUpdate parents the player to the ship they stand or sit on
 * so they ride with it.
 */
using UnityEngine;
using PurrNet;
using Player;
using Interaction;
using Physical;
using UnityEngine.Scripting;
using System;

namespace Lorrenix
{
    /// <summary>
    /// Preserve stops Unity's code stripping from removing this class.
    /// </summary>
    [Preserve]
    public sealed class LorrenixSwimmer : NetworkBehaviour, IPlayerMovementMode, IPlayerHealthPolicy, IPlayerFinalDeathPolicy, IPlayerLethalDamagePolicy, IPlayerRescueInventoryPolicy, IPlayerRecoveryPolicy, IInventoryStowPolicy, IPlayerInteractionPolicy, IPlayerWorldToolPolicy
    {
        /// <summary>
        /// Supplies rescueSeconds, the swim speeds and swimSeconds; TryMove and the server vitals
        /// do nothing while it is unset.
        /// </summary>
        public LorrenixConfig config;
        /// <summary>
        /// Stamina and breath are fractions up to 1; rescue is the seconds left before a downed
        /// player dies.
        /// </summary>
        public SyncVar<float> stamina = new(1f), breath = new(1f), rescue = new(15f);
        /// <summary>
        /// Exhausted is the downed state that Incapacitated reports; swimming decides whether a
        /// downed body floats or lies ragdolled.
        /// </summary>
        public SyncVar<bool> swimming = new(false), exhausted = new(false);
        /// <summary>
        /// While the player is downed and has no harpoon, a set rescuer tows the body; a reeling
        /// LorrenixHarpoon overrides the swim velocity.
        /// </summary>
        public SyncVar<NetworkIdentity> rescuer = new((NetworkIdentity)null), harpoon = new((NetworkIdentity)null);
        /// <summary>
        /// Holds the LorrenixWater.Seconds value when boarding began; 0 means no boarding is under
        /// way.
        /// </summary>
        public SyncVar<double> boardStarted = new(0d);
        public SyncVar<Vector3> boardFrom = new(default(Vector3));
        public SyncVar<NetworkIdentity> boardingVessel = new((NetworkIdentity)null);
        /// <summary>
        /// Velocity is the smoothed swim velocity carried between frames; nextReport, nextVitals
        /// and lastVitalsTime schedule the owner reports and the server vitals ticks.
        /// </summary>
        Vector3 velocity; NetworkPlayer player; InteractionController interactions; PlayerMotor motor; float nextReport, nextVitals, lastVitalsTime;
        bool sprinting, diving; public bool Underwater { get; private set; }
        /// <summary>
        /// The camera's local pose is captured in Awake so it can be restored after a respawn;
        /// detachedUntil is a grace time during which LateUpdate won't parent the player to a ship.
        /// </summary>
        Camera playerCamera; Vector3 cameraLocalPosition; Quaternion cameraLocalRotation; bool wasDead; float detachedUntil; LorrenixLookoutLadder lastLadder;
        public bool Incapacitated => exhausted.value;
        public bool PreservePocketItems => exhausted.value && !player.IsDead;
        /// <summary>
        /// False only for a player downed out of the water.
        /// </summary>
        public bool AllowsRecovery => !exhausted.value || swimming.value;
        /// <summary>
        /// Returns true once the player is downed, whether already or by this call; returns false
        /// on clients and for dead players. Being up to 0.2 above the surface still counts as wet,
        /// so a surface at 0 and feet at 0.1 start a swimming rescue.
        /// </summary>
        public bool TryBeginRescue(DamageHit hit)
        {
            if (!isServer || player.IsDead) return false;
            if (exhausted.value) return true;
            var water = LorrenixWater.Current;
            bool wet=water && transform.position.y<water.Height(transform.position)+.2f;
            BeginRescue(wet);
            return true;
        }
        void BeginRescue(bool wet)
        {
            // A rescue in water lasts config.rescueSeconds; on land it lasts 20 s. The player then
            // gives up the interaction, both held and dragged items, and any station.
            exhausted.value=true;swimming.value=wet;rescue.value=wet?config.rescueSeconds:20;
            interactions.ServerCancelActiveInteraction();interactions.HeldItem?.ServerDrop(interactions);interactions.DraggedItem?.ServerDrop(interactions);interactions.CurrentStation?.ServerExit(interactions);
            // Only land rescues ragdoll; in water the swim code keeps moving the body.
            if(!wet)GetComponent<NetworkRagdoll>().SetRagdolled(true);
        }
        /// <summary>
        /// Damage is blocked with no session or during a transition.
        /// </summary>
        public bool AllowsPlayerDamage => LorrenixSessionState.Current && !LorrenixSessionState.Current.IsTransitioning;
        /// <summary>
        /// Cargo never stows; items without LorrenixItem do, and LorrenixItems must be paid for,
        /// defined and stowable.
        /// </summary>
        public bool CanStow(PhysicalItem item)
        {
            if(!item || item.GetComponent<LorrenixCargo>())return false;
            var unit=item.GetComponent<LorrenixItem>();
            return !unit || (!unit.Unpaid && unit.definition && unit.definition.stowable);
        }
        public void BeforeFinalDeath(){LorrenixItemLifecycle.DestroyInventory(player);}
        /// <summary>
        /// Interaction is allowed with no session, but not while downed or transitioning.
        /// </summary>
        public bool AllowsInteraction => !exhausted.value && (!LorrenixSessionState.Current || !LorrenixSessionState.Current.IsTransitioning);
        /// <summary>
        /// The held item must be a paid, defined LorrenixItem. An anchor drop accepts only the
        /// bound load of its own rope; cannons take powder or balls, harpoons take bolts, and hull
        /// work takes hammers.
        /// </summary>
        public bool AllowsWorldTool(PhysicalItem held,NetworkInteraction target)
        {
            var item=held?held.GetComponent<LorrenixItem>():null;
            if(!item || item.Unpaid || !item.definition)return false;
            if(target is LorrenixAnchorDrop drop){var load=item.GetComponent<LorrenixAnchorLoad>();return load is not null && load.Bound && load.Rope==drop.rope;}
            if((target is LorrenixCannon && (item.definition.kind==LorrenixItemKind.PowderCharge || item.definition.kind==LorrenixItemKind.Cannonball))||(target is LorrenixHarpoon && item.definition.kind==LorrenixItemKind.HarpoonBolt)||(target is LorrenixHullWork && item.definition.kind==LorrenixItemKind.Hammer))return true;
            return false;
        }
        /// <summary>
        /// Checks run in order and the first match decides. A ragdoll handle that passes its check
        /// and an unbound lifted item fall through to the later rules; several targets are offered
        /// only while SecureCargo is held.
        /// </summary>
        public bool ShouldOffer(NetworkInteraction target)
        {
            if(target is LorrenixAnchorRemoval)return motor && motor.GetAction("SecureCargo").IsPressed();
            // Offered only when the held item is exactly the load on this drop's rope.
            if(target is LorrenixAnchorDrop dropTarget)return interactions && interactions.HeldItem && dropTarget.rope && dropTarget.rope.load.value && interactions.HeldItem==dropTarget.rope.load.value.GetComponent<PhysicalItem>();
            if(target is PhysicalItem lifted){var load=lifted.GetComponent<LorrenixAnchorLoad>();if(load is not null && load.Bound)return true;}
            if(target is RagdollHandle handle)
            {
                var body=handle.GetComponent<NetworkRagdoll>();
                // Handles count only on ragdolled bodies or on detached parts that are available.
                if(body is null || !body.IsRagdolled){var detached=handle.GetComponent<DetachedBodyPart>();if(detached is null || !detached.IsAvailable)return false;}
            }
            if(target is ItemSocket socket)
            {
                // A socket holding a bound anchor load is never offered.
                if(socket.Occupant){var anchorLoad=socket.Occupant.GetComponent<LorrenixAnchorLoad>();if(anchorLoad is not null && anchorLoad.Bound)return false;}
                // An empty socket is offered when the rig lists this socket for the held item's
                // kind.
                if(!socket.Occupant){
                    var item=interactions && interactions.HeldItem ? interactions.HeldItem.GetComponent<LorrenixItem>() : null;
                    var rig=socket.GetComponentInParent<LorrenixEquipmentRig>();
                    return item && !item.Unpaid && item.definition && rig && rig.sockets!=null && Array.Exists(rig.sockets,entry=>entry.socket==socket && entry.kind==item.definition.kind);
                }
                // Taking from an occupied socket is blocked while its station is in use, and
                // otherwise needs SecureCargo; the motor is fetched again if Awake left it null.
                var occupant=socket.Occupant.GetComponent<OccupiedStation>();
                if(occupant is not null && occupant.IsOccupied) return false;
                if(motor==null)motor=GetComponent<PlayerMotor>();
                return motor && motor.GetAction("SecureCargo").IsPressed();
            }
            // Socketed Lorrenix items follow the same rule as occupied sockets.
            if(target is PhysicalItem wearable && wearable.State==PhysicalItemState.Socketed && wearable.GetComponent<LorrenixItem>())
            {
                var occupant=wearable.GetComponent<OccupiedStation>();
                if(occupant is not null && occupant.IsOccupied) return false;
                if(motor==null)motor=GetComponent<PlayerMotor>();
                return motor && motor.GetAction("SecureCargo").IsPressed();
            }
            // While SecureCargo is held, station primary inputs are not offered.
            if(target is IStationPrimaryInput && motor && motor.GetAction("SecureCargo").IsPressed())
                return false;
            if((target is LorrenixRescue || target is LorrenixHullWork) && !target.IsActionable)
                return false;
            // Anything other than cargo is offered, and so is cargo whose cleat is 0 or more;
            // cargo with a negative cleat needs SecureCargo.
            if(!(target is LorrenixCargo cargo)||cargo.cleat.value>=0)return true;
            if(motor==null)motor=GetComponent<PlayerMotor>();
            return motor && motor.GetAction("SecureCargo").IsPressed();
        }
        void Awake()
        {
            player=GetComponent<NetworkPlayer>();
            interactions=GetComponent<InteractionController>();
            motor=GetComponent<PlayerMotor>();
            playerCamera=GetComponentInChildren<Camera>(true);
            if(playerCamera){cameraLocalPosition=playerCamera.transform.localPosition;cameraLocalRotation=playerCamera.transform.localRotation;}
        }
        /// <summary>
        /// Returning false hands movement back to the default motor; true means this mode moved the
        /// controller. The cases run in order: station, boarding, a downed body sinking on land,
        /// then water.
        /// </summary>
        public bool TryMove(CharacterController controller,Vector2 input,bool sprint,bool jump,bool locked,float dt,out Vector3 result)
        {
            result=default; var session=LorrenixSessionState.Current; var water=LorrenixWater.Current;
            if(!session||!water||!config||session.IsTransitioning) return false;
            Underwater=playerCamera && playerCamera.transform.position.y<water.Height(playerCamera.transform.position);
            // Pushes the ship's latest transform into physics before moving against its colliders.
            if(transform.parent && transform.parent.GetComponent<LorrenixShip>())Physics.SyncTransforms();
            var occupied=interactions.CurrentStation;
            // On leaving a ladder, the player keeps the ship's point velocity and gets 0.35 s
            // before LateUpdate may parent them again.
            if(lastLadder && occupied!=lastLadder){motor.InheritSurfaceVelocity(lastLadder.ship.PointVelocity(transform.position));detachedUntil=Time.time+.35f;lastLadder=null;}
            if(occupied)
            {
                // Hand controls are approached at up to 4 units per second; other stations snap
                // exactly. A ladder is remembered only through this branch.
                if(occupied is LorrenixHandControl){
                    var ladder=occupied as LorrenixLookoutLadder;
                    if(ladder!=null)lastLadder=ladder;
                    controller.Move(Vector3.ClampMagnitude(occupied.SeatAnchor.position-transform.position,dt*4));
                }
                else MoveExact(controller,occupied.SeatAnchor.position,occupied.SeatAnchor.rotation);
                return true;
            }
            if(boardStarted.value>0)
            {
                // p runs from 0 to 1 over 1.1 s. The first 55% rises to 0.8 above the boarding
                // point at the start x and z, and the rest moves to the point, each with
                // smoothstep. At 0.55 s, p is 0.5, local is 0.909, and the eased value is about
                // 0.977.
                float p=Mathf.Clamp01((float)(LorrenixWater.Seconds-boardStarted.value)/1.1f);
                var vessel=boardingVessel.value?boardingVessel.value.GetComponent<LorrenixShip>():null;
                if(!vessel||!vessel.boardingPoint)return false;
                Vector3 target=vessel.boardingPoint.position,lift=new Vector3(boardFrom.value.x,target.y+.8f,boardFrom.value.z);
                float local=p<.55f?p/.55f:(p-.55f)/.45f;local=local*local*(3-2*local);
                MoveExact(controller,p<.55f?Vector3.Lerp(boardFrom.value,lift,local):Vector3.Lerp(lift,target,local),transform.rotation);
                return true;
            }
            float waterY=water.Height(transform.position);
            // A downed body above the water sinks at 1 unit per second.
            if(exhausted.value && !swimming.value && transform.position.y>waterY+.4f){controller.Move(Vector3.down*dt);return true;}
            // Wet means more than 0.1 below the surface, and either airborne or more than 0.55
            // below. With the surface at 0, a grounded player at -0.3 walks and one at -0.6 swims.
            bool wet=transform.position.y<waterY-.1f && (!controller.isGrounded || transform.position.y<waterY-.55f);
            if(!wet && !swimming.value && !exhausted.value) return false;
            // Stepping out onto ground clears the swim velocity and reports dry.
            if(!wet && controller.isGrounded && !exhausted.value){velocity=Vector3.zero;Report(false,false,false);return false;}
            // Levels pitch and roll exponentially, keeping only yaw.
            transform.rotation=Quaternion.Slerp(transform.rotation,Quaternion.Euler(0,transform.eulerAngles.y,0),1-Mathf.Exp(-12*dt));
            sprinting=sprint && !exhausted.value;
            diving=!exhausted.value && motor.GetAction("Crouch").IsPressed();
            bool carryingCargo = interactions.HeldItem && interactions.HeldItem.GetComponent<LorrenixCargo>();
            // Carrying cargo cuts speed to 55%.
            float speed = (sprinting ? config.fastSwimSpeed : config.swimSpeed) * (carryingCargo ? .55f : 1);
            var desired=locked||exhausted.value?Vector3.zero:Vector3.ProjectOnPlane(transform.right*input.x+transform.forward*input.y,Vector3.up)*speed;
            var line=harpoon.value as LorrenixHarpoon;if(line!=null && line.Reeling)desired=line.CrewPull(transform.position);
            // Accelerates toward the desired velocity at 5 units per second squared.
            velocity=Vector3.MoveTowards(velocity,desired,dt*5);
            // A spring pulls the body toward 1.15 below the surface (0.8 when downed), gain 4,
            // clamped to ±3, with -1.8 for diving and +1.2 for a jump. With the surface at 0, a
            // body at 0 gets -4.6, clamped to -3; a body at -2 gets 3.4, clamped to 3.
            float buoyancy=Mathf.Clamp((waterY-(exhausted.value?.8f:1.15f)-transform.position.y)*4,-3,3)-(diving?1.8f:0)+(jump && !exhausted.value?1.2f:0);
            if(rescuer.value && exhausted.value && !harpoon.value){
                Vector3 goal=rescuer.value.transform.position-rescuer.value.transform.forward*.8f;
                // Tows to a point 0.8 behind the rescuer at three times the gap, capped at 4.
                velocity=Vector3.ClampMagnitude((goal-transform.position)*3,4);
            }
            controller.Move((velocity+Vector3.up*buoyancy)*dt);
            // Recomputed from the local view camera, which may not be this player's camera.
            Underwater=Player.NetworkPlayer.LocalViewCamera && Player.NetworkPlayer.LocalViewCamera.transform.position.y<water.Height(Player.NetworkPlayer.LocalViewCamera.transform.position);
            result=velocity;Report(true,sprinting,Underwater);return true;
        }
        /// <summary>
        /// Owner only, at most every 0.1 s of unscaled time.
        /// </summary>
        void Report(bool wet,bool fast,bool under){if(!isOwner||Time.unscaledTime<nextReport)return;nextReport=Time.unscaledTime+.1f;ReportServerRpc(wet,fast,under);}
        [ServerRpc]void ReportServerRpc(bool wet,bool fast,bool under){
            var water=LorrenixWater.Current;if(!water||!config)return;
            bool near=transform.position.y<water.Height(transform.position)+.4f;
            // The server checks the owner's claim against its own position: within 0.4 above the
            // surface, and either reported wet or more than 0.6 under. Diving here means 1.5 below
            // the surface.
            swimming.value=near && (wet||transform.position.y<water.Height(transform.position)-.6f);
            sprinting=fast && swimming.value;diving=swimming.value && transform.position.y+1.5f<water.Height(transform.position);
        }
        void Update()
        {
            var session=LorrenixSessionState.Current;
            if(!isSpawned||!session||!config) return;
            // Restores the camera pose on the frame the player comes back from death.
            if(isOwner && wasDead && !player.IsDead && playerCamera)playerCamera.transform.SetLocalPositionAndRotation(cameraLocalPosition,cameraLocalRotation);
            wasDead=player.IsDead;
            if(isServer && !session.IsTransitioning && !player.IsDead)
            {
                var body=GetComponent<NetworkRagdoll>();
                var center=body.IsRagdolled && body.Pelvis ? body.Pelvis.position : transform.position;
                // A downed body that ends up more than 0.2 underwater becomes a swimming rescue,
                // with the countdown capped at config.rescueSeconds.
                if(exhausted.value && !swimming.value && LorrenixWater.Current && center.y<LorrenixWater.Current.Height(center)-.2f){
                    swimming.value=true;rescue.value=Mathf.Min(rescue.value,config.rescueSeconds);body.SetRagdolled(false);
                }
                // Finishes boarding after 1.1 s; the boarding state is cleared even if the vessel
                // is gone.
                if(boardStarted.value>0 && LorrenixWater.Seconds-boardStarted.value>=1.1f)
                {
                    var vessel=boardingVessel.value?boardingVessel.value.GetComponent<LorrenixShip>():null;
                    if(vessel && vessel.boardingPoint){interactions.ServerPlaceAt(vessel.boardingPoint,false);swimming.value=false;rescuer.value=null;}
                    boardStarted.value=0;boardingVessel.value=null;
                }
                if(Time.time>=nextVitals)
                {
                    // The first tick uses 0.1 s, and gaps are clamped to 0.25 s; the else branch
                    // below keeps lastVitalsTime current while ticks are paused.
                    float elapsed=lastVitalsTime>0?Mathf.Clamp(Time.time-lastVitalsTime,0,.25f):.1f;lastVitalsTime=Time.time;nextVitals=Time.time+.1f;
                    if(exhausted.value)
                    {
                        rescue.value=LorrenixRules.Countdown(rescue.value,elapsed);
                        // Returns straight after the kill so no other vitals run.
                        if(rescue.value<=0){GetComponent<NetworkHealth>().ServerKill();session.RecordDeath(player.owner);return;}
                    }
                    else if(swimming.value)
                    {
                        float cold=LorrenixWeather.Current?LorrenixWeather.Current.State.cold:0;
                        // Cold speeds up the elapsed time used for stamina; cold 1 makes it 1.25
                        // times faster.
                        stamina.value=LorrenixRules.SwimmingStamina(stamina.value,elapsed*(1+.25f*cold),config.swimSeconds,sprinting,interactions.HeldItem && interactions.HeldItem.GetComponent<LorrenixCargo>());
                        // Diving empties breath in 10 s; breath refills at 0.5 per second.
                        breath.value=diving?Mathf.Max(0,breath.value-elapsed/10):Mathf.Min(1,breath.value+elapsed*.5f);
                        if(stamina.value<=0 || breath.value<=0)
                            BeginRescue(true);
                    }
                    else {stamina.value=Mathf.Min(1,stamina.value+elapsed*.2f);breath.value=1;}
                }
            }
            else if(isServer)lastVitalsTime=Time.time;
        }
        void OnControllerColliderHit(ControllerColliderHit hit)
        {
            // Owner-side contact trace, logged only when tracing support is on.
            if(!isOwner || !LorrenixValidationClient.TracingSupport || !hit.collider)return;
            var item=hit.collider.GetComponentInParent<PhysicalItem>();if(!item)return;
            var soft=item.GetComponent<NetworkRigidbody>()?.softParent;
            Debug.Log($"LORRENIX CONTACT time={Time.time:0.000} item={item.name} state={item.State} heldBySelf={interactions.CarriesItem(item)} frame={(soft?soft.name:"")} normal={hit.normal:F3} move={hit.moveDirection:F3} itemLocal={ShipLocalPosition(item.transform.position):F3}");
        }
        /// <summary>
        /// Falls back to world space when there is no session ship.
        /// </summary>
        Vector3 ShipLocalPosition(Vector3 world){var s=LorrenixSessionState.Current;return s&&s.ship?s.ship.transform.InverseTransformPoint(world):world;}
        void LateUpdate()
        {
            if(!isSpawned || !isOwner || !player || !motor || !interactions) return;
            var session=LorrenixSessionState.Current;if(!session||!session.ship)return;
            if(motor.JumpedThisFrame)detachedUntil=Time.time+.35f;
            bool controllable=!player.IsDead && !GetComponent<NetworkRagdoll>().IsRagdolled;
            var stationItem=interactions.CurrentStation?interactions.CurrentStation.GetComponent<PhysicalItem>():null;
            var stationOwner=interactions.CurrentStation?interactions.CurrentStation.GetComponentInParent<LorrenixShip>():null;
            if(!stationOwner && stationItem && stationItem.Socket)stationOwner=stationItem.Socket.GetComponentInParent<LorrenixShip>();
            var liveSurface=motor.MovingSurface?motor.MovingSurface.GetComponent<LorrenixShip>():null;
            var inheritedShip=transform.parent?transform.parent.GetComponent<LorrenixShip>():null;
            // The ship is chosen in this order: the station's ship, the moving surface, the
            // current parent ship, then the session ship.
            var owner=stationOwner?stationOwner:liveSurface?liveSurface:inheritedShip?inheritedShip:session.ship;
            bool seated=controllable && interactions.CurrentStation && stationOwner;
            float localY=owner.transform.InverseTransformPoint(transform.position).y;
            bool lookout=transform.parent==owner.transform && localY>.5f && localY<1.3f;
            // Parent to the ship when seated. Otherwise the player must be controllable, out of
            // the water, not boarding, past the grace time, grounded or on the ship or lookout,
            // and inside its hull or lookout.
            Transform desired=(seated||(controllable && !swimming.value && boardStarted.value<=0 && Time.time>=detachedUntil && (motor.IsGrounded||motor.MovingSurface==owner.transform||lookout) && (owner.Contains(transform.position)||owner.OnLookout(transform.position))))?owner.transform:null;
            // Unparents only from a ship, keeping the world pose, so other parents stay.
            if(transform.parent!=desired && (desired || inheritedShip))transform.SetParent(desired,true);
            if(!desired && controllable)transform.rotation=Quaternion.Euler(0,transform.eulerAngles.y,0);
        }
        /// <summary>
        /// Disables the controller while teleporting so it can't override the transform.
        /// </summary>
        static void MoveExact(CharacterController c,Vector3 p,Quaternion r){c.enabled=false;c.transform.SetPositionAndRotation(p,r);c.enabled=true;}
        /// <summary>
        /// Picks the nearest live ship, sunk no deeper than 1, whose boarding point is within 4 and
        /// whose stern corridor holds the player (local |x| &lt; 1.4, z &lt; -4.6). A player at
        /// local z -5 and 3 from the point qualifies.
        /// </summary>
        LorrenixShip BoardingCandidate(LorrenixShip requested=null)
        {
            var session=LorrenixSessionState.Current;
            if(!session||session.IsTransitioning||player.IsDead||!swimming.value||boardStarted.value>0)
                return null;
            LorrenixShip selected=null;
            float selectedDistance=4;
            foreach(var candidate in LorrenixShip.Live)
            {
                if(!candidate || !candidate.boardingPoint || requested && candidate!=requested)
                    continue;
                if(candidate.SinkDepth>1)continue;
                var local=candidate.transform.InverseTransformPoint(transform.position);
                float distance=Vector3.Distance(transform.position,candidate.boardingPoint.position);
                if(Mathf.Abs(local.x)<1.4f && local.z<-4.6f && distance<selectedDistance)
                {
                    selected=candidate;
                    selectedDistance=distance;
                }
            }
            return selected;
        }
        public bool CanBoard(LorrenixShip requested=null){return BoardingCandidate(requested);}
        /// <summary>
        /// Checks the same two legs as the climb in TryMove, then the space at the point, and posts
        /// a notice on failure.
        /// </summary>
        public void ServerBoard(LorrenixShip requested=null)
        {
            if(!isServer)return;
            var vessel=BoardingCandidate(requested);
            if(!vessel)
            {
                LorrenixSessionState.Current.notice.value="Swim to the open stern recovery point to climb aboard.";
                return;
            }
            Vector3 destination=new(transform.position.x,vessel.boardingPoint.position.y+.8f,transform.position.z);
            if(BoardingBlocked(transform.position,destination,vessel) || BoardingBlocked(destination,vessel.boardingPoint.position,vessel))
            {
                LorrenixSessionState.Current.notice.value="Boarding path blocked. Clear the stern recovery corridor.";
                return;
            }
            Vector3 point=vessel.boardingPoint.position;var rider=GetComponent<CharacterController>();
            // Ignores the player's own colliders, the ship's boarding handle and triggers, on all
            // layers.
            foreach(var collider in Physics.OverlapCapsule(point+Vector3.up*rider.radius,point+Vector3.up*(rider.height-rider.radius),rider.radius*.9f,~0,QueryTriggerInteraction.Ignore))
                if(!collider.transform.IsChildOf(transform) && !IsRecoveryHandle(collider,vessel))
                {
                    LorrenixSessionState.Current.notice.value="Boarding space occupied. Clear the stern recovery point.";
                    Debug.Log($"LORRENIX BOARD destination blocked by {collider.name} at {collider.bounds}");
                    return;
                }
            boardingVessel.value=vessel;boardFrom.value=transform.position;boardStarted.value=LorrenixWater.Seconds;
        }
        static bool IsRecoveryHandle(Collider collider,LorrenixShip ship)
        {
            var action=collider.GetComponent<LorrenixAction>();
            return action && action.action==LorrenixActionKind.Board && action.GetComponentInParent<LorrenixShip>()==ship;
        }
        bool BoardingBlocked(Vector3 from,Vector3 to,LorrenixShip ship)
        {
            var travel=to-from;
            if(travel.sqrMagnitude<.0001f)return false;
            var rider=GetComponent<CharacterController>();var held=interactions.HeldItem;
            // The capsule is raised 0.04 and narrowed to 85% of the radius. The player, the handle
            // and the held item are ignored, and zero-length travel is never blocked.
            foreach(var hit in Physics.CapsuleCastAll(from+Vector3.up*(rider.radius+.04f),from+Vector3.up*(rider.height-rider.radius),rider.radius*.85f,travel.normalized,travel.magnitude,~0,QueryTriggerInteraction.Ignore))
            {
                if(hit.collider.transform.IsChildOf(transform) || IsRecoveryHandle(hit.collider,ship) || held && hit.collider.transform.IsChildOf(held.transform))continue;
                Debug.Log($"LORRENIX BOARD corridor blocked by {hit.collider.name} at {hit.point}");
                return true;
            }
            return false;
        }
        public void ServerRevive()
        {
            // The player stands up with half stamina, full breath and a fresh rescue countdown.
            if(!isServer)return;exhausted.value=false;GetComponent<NetworkHealth>().ServerResetHealth();GetComponent<NetworkRagdoll>().SetRagdolled(false);
            stamina.value=.5f;breath.value=1;rescue.value=config.rescueSeconds;rescuer.value=null;
        }
        public void ServerReset()
        {
            // Revives the player as well as this component, clears boarding and swimming, and
            // releases any harpoon line.
            if(!isServer)return;
            player.ServerRevive();
            GetComponent<NetworkRagdoll>()?.SetRagdolled(false);
            ServerRevive();stamina.value=1;boardStarted.value=0;boardingVessel.value=null;swimming.value=false;
            if(harpoon.value is LorrenixHarpoon line)line.Release();
            harpoon.value=null;
        }
    }
}
