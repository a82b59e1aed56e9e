/*
 * LorrenixHandControl is a base for two-handed stations that a player works standing where they
 * began the interaction. When the server claims a station, it saves that stand pose relative to
 * the station, sets the occupant and can tell an enemy ship that its helm is taken; ServerExit
 * undoes the claim. Each frame, the server removes an occupant who no longer passes Allowed, and
 * the occupant's own client either calls Operate or asks to release. LorrenixHandInput provides
 * the tie and release buttons that subclasses and Update read.
 */
using PurrNet;
using Physical;
using Player;
using Interaction;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Scripting;

namespace Lorrenix
{
    [Preserve]
    public abstract class LorrenixHandControl : LorrenixMountedStation, IStationPrimaryInput, IStationControlInput
    {
        public LorrenixShip ship;
        /// <summary>
        /// Synced so every peer puts the seat anchor at the same saved stand pose.
        /// </summary>
        protected SyncVar<Vector3> standPoint=new SyncVar<Vector3>(default,0f,false);
        protected SyncVar<float> standYaw=new SyncVar<float>(0f,0f,false);
        public override Transform SeatAnchor
        {
            get
            {
                // Each read writes the synced pose into seatAnchor, so callers always get the
                // current claim's position and yaw.
                if(seatAnchor) { seatAnchor.localPosition=standPoint.value; seatAnchor.localRotation=Quaternion.Euler(0,standYaw.value,0); }
                return base.SeatAnchor;
            }
        }
        public override Transform CameraAnchor => null;
        public override InteractionChannel Channel => InteractionChannel.Main;
        public override int RequiredHands => 2;
        public override bool IsActionable => !IsOccupied && Available;
        protected virtual bool Available => true;
        protected virtual bool ClaimsVesselControl => true;
        public virtual bool ReservesSecondary => true;
        public abstract string ControlHint { get; }
        public virtual Vector2 FilterLook(Vector2 input) => input;
        protected InteractionController Controller
        {
            get
            {
                // Finds the live player whose owner is Occupant. It returns null when the station
                // is empty or that player no longer exists.
                foreach(var candidate in NetworkPlayer.LivePlayers)
                    if(candidate && candidate.owner==Occupant) return candidate.GetComponent<InteractionController>();
                return null;
            }
        }
        protected bool Allowed(InteractionController controller)
        {
            // Every condition must hold. A player without a NetworkPlayer or LorrenixSwimmer
            // component fails the pattern match and is refused.
            return controller && controller.HandsFree && !controller.DraggedItem && controller.GetComponent<NetworkPlayer>() is { IsDead: false } && controller.GetComponent<LorrenixSwimmer>() is { Incapacitated: false } && LorrenixSessionState.Current && !LorrenixSessionState.Current.IsTransitioning;
        }
        protected override void OnInteractionCompleted(InteractionController player)
        {
            if(!isServer || IsOccupied || !Available || !Allowed(player)) return;
            // The pose is stored in station space, so the anchor stays where the player stood even
            // if the station moves afterwards.
            standPoint.value=transform.InverseTransformPoint(player.transform.position);
            standYaw.value=(Quaternion.Inverse(transform.rotation)*player.transform.rotation).eulerAngles.y;
            occupant.value=player.OwnerId; player.ServerSetStation(this); Claimed();
            LorrenixEnemyShip enemy;
            // The lookout ladder never claims the helm, and the helm is only claimed when the ship
            // carries a LorrenixEnemyShip.
            if(ClaimsVesselControl && !(this is LorrenixLookoutLadder) && ship && ship.TryGetComponent(out enemy)) enemy.ClaimHelm();
        }
        protected virtual void Claimed() { }
        internal override void ServerExit(InteractionController player)
        {
            // Exit requests from anyone but the current occupant are ignored.
            if(!isServer || !player || occupant.value!=player.OwnerId) return;
            occupant.value=null; player.ServerSetStation(null); Released();
        }
        protected virtual void Released() { }
        [ServerRpc(requireOwnership:false)]
        public void ReleaseServerRpc(RPCInfo info=default)
        {
            // requireOwnership is false so any client can call this. The sender check limits the
            // release to the occupant.
            var player=Controller; if(player && info.sender==Occupant) ServerExit(player);
        }
        protected virtual void Update()
        {
            if(!isSpawned) return;
            var player=Controller;
            // If the occupant's controller is gone, there is no player to detach, so occupancy is
            // cleared directly.
            if(isServer && IsOccupied && !Allowed(player)) { if(player) ServerExit(player); else { occupant.value=null; Released(); } }
            if(!player || !player.IsLocallyControlled) return;
            var motor=player.GetComponent<PlayerMotor>();
            // Losing input, opening the pause or options menu, or pressing release all send a
            // release request instead of operating.
            if(!motor || !motor.InputActive || Debugging.PauseMenuView.IsOpen || Settings.OptionsView.Active || motor.GetComponent<LorrenixHandInput>() is { ReleasePressed: true }) { ReleaseServerRpc(); return; }
            Operate(motor);
        }
        /// <summary>
        /// Subclass RPCs can use this to accept input only from the occupant while they still pass
        /// Allowed.
        /// </summary>
        protected bool Authorized(RPCInfo info) => isServer && info.sender==Occupant && Allowed(Controller);
        protected override void OnDespawned()
        {
            if(isServer && Controller) ServerExit(Controller);
            base.OnDespawned();
        }
        protected abstract void Operate(PlayerMotor motor);
    }

    public sealed class LorrenixHandInput : MonoBehaviour
    {
        InputAction tie, release;
        public bool TieHeld => tie!=null && tie.IsPressed();
        public bool ReleasePressed => release!=null && release.WasPressedThisFrame();
        void Awake()
        {
            // Actions are created in Awake, which runs before OnEnable, so they exist before they
            // are enabled.
            tie=new InputAction("LorrenixTie",InputActionType.Button); tie.AddBinding("<Keyboard>/f"); tie.AddBinding("<Gamepad>/buttonNorth");
            release=new InputAction("LorrenixReleaseGrip",InputActionType.Button); release.AddBinding("<Keyboard>/x"); release.AddBinding("<Gamepad>/buttonEast");
        }
        void OnEnable() { tie?.Enable(); release?.Enable(); }
        void OnDisable() { tie?.Disable(); release?.Disable(); }
        void OnDestroy() { tie?.Dispose(); release?.Dispose(); }
    }
}
