using UnityEngine;

namespace DwarfInn
{
    using Actors;

    // A yawning guest's routine. It owns the actor while the guest is drowsy and relinquishes the moment they lie down
    // or wake, which is what lets the Lifecycle state take over in the same tick.
    //
    // The route mirrors GuestServiceState.BeginBedTask: the guest walks to a standoff before a closed door, the door
    // is unlocked for them there, and then they walk on to the bed.
    public sealed class GuestDrowsyState : ActorState
    {
        private enum Leg : byte { None, Door, Bed }

        [SerializeField] private GuestActor guest;
        [SerializeField, Min(0.25f)] private float doorApproachDistance = 1.1f;
        [Tooltip("Metres above the floor a guest lying down where they stand is placed, like the mattress pose.")]
        [SerializeField, Min(0f)] private float floorLift = 0.15f;
        [Tooltip("Seconds a guest takes to buckle and topple when the draught takes them where they stand.")]
        [SerializeField, Min(0f)] private float collapseSeconds = 1.6f;

        private RigClipAnimator rig;
        private Leg leg;
        private float retryAt;

        private void Awake()
        {
            if (!guest) guest = GetComponent<GuestActor>();
        }

        public override bool WantsControl(ActorBrain brain) => guest && guest.IsDrowsy && !guest.IsDead;

        public override void OnEnter(ActorBrain brain)
        {
            leg = Leg.None;
            retryAt = 0f;
            // Whatever task the previous state left running is dropped, so the drowsy route starts
            // clean.
            brain.Actor.ServerCancelTask();
        }

        public override void OnTick(ActorBrain brain, float deltaTime)
        {
            if (!guest || !brain.Actor) return;
            InnRoom room = guest.Room;

            // Once the draught takes them, a guest who is not already at the bed lies down wherever they are.
            if (guest.ShouldPassOut && !guest.AtBed)
            {
                brain.Actor.ServerCancelTask();
                LieDownHere();
                return;
            }

            if (!room || !room.Bed)
            {
                if (guest.ShouldPassOut) LieDownHere();
                else if (brain.Actor.CurrentTask == ActorTaskType.None) brain.Actor.ServerWait(0f);
                return;
            }

            if (guest.AtBed)
            {
                GoUnderInBed(room);
                return;
            }

            // A dead task is retried once a second so a request to an unreachable bed cannot mean one per frame.
            if (brain.Actor.CurrentTask != ActorTaskType.None || Time.time < retryAt) return;
            retryAt = Time.time + 1f;

            // A guest already inside the room walks straight to the bed, even if the door is
            // closed behind them.
            bool inside = InnRoom.FindContaining(transform.position) == room;
            if (room.Door && !room.Door.IsOpen && !inside)
            {
                // The doorway is reached through a standoff, never by standing on the threshold:
                // a guest stopped astride the jamb is caught by the swinging leaf. The door is unlocked
                // once they reach the standoff, and the walk into the room follows.
                leg = Leg.Door;
                brain.Actor.ServerGoTo(
                    GuestServiceState.DoorApproachPosition(room.Door.transform.position, transform.position,
                        doorApproachDistance));
                return;
            }
            leg = Leg.Bed;
            brain.Actor.ServerGoTo(room.Bed);
        }

        public override void OnTaskFinished(ActorBrain brain, ActorTaskType task, ActorTaskResult result)
        {
            if (!guest || task != ActorTaskType.GoTo) return;
            InnRoom room = guest.Room;
            // A failed walk resets the leg, and OnTick starts the route again after its one-second
            // retry.
            if (result != ActorTaskResult.Succeeded || !room) { leg = Leg.None; return; }

            if (leg == Leg.Door && room.Door)
            {
                // At the doorway: unlock it and go on to the bed rather than standing in the corridor.
                room.Door.ServerSetLocked(false);
                leg = Leg.Bed;
                // The retry timer is not reset here. If the room has no bed, the next OnTick
                // handles it.
                if (room.Bed) brain.Actor.ServerGoTo(room.Bed);
                return;
            }

            if (leg == Leg.Bed)
            {
                leg = Leg.None;
                guest.ServerReachedBed();
                GoUnderInBed(room);
            }
        }

        // The mattress is used when the bed was placed with one; a bed without it puts the guest lying where they
        // stand, which is the same pose the draught gives them.
        private void GoUnderInBed(InnRoom room)
        {
            if (room.SleepAnchor)
                guest.ServerGoUnder(room.SleepAnchor, room.SittingAnchor);
            else
                LieDownHere();
        }

        private void LieDownHere()
        {
            Vector3 spot = transform.position;
            // The ray skips stain surfaces and ignores hits on the guest's own colliders, so the
            // body is placed on real floor. If nothing is found within 2.5 m down from one metre
            // up, the body goes where it stands.
            if (Physics.Raycast(spot + Vector3.up, Vector3.down, out RaycastHit floor, 2.5f, StainSurface.WithoutStains(~0),
                QueryTriggerInteraction.Ignore) && !floor.collider.transform.IsChildOf(transform))
            {
                spot = floor.point;
            }
            // A rig with the knock-out pose sits on the floor itself: the root is then left upright and only its
            // posed rig lies down. A rig without the pose keeps the lying-root arrangement and the body is lifted
            // a little, or the shoulders meet the floor.
            if (!rig) rig = GetComponentInChildren<RigClipAnimator>(true);
            bool posedDown = rig && rig.HasKnockout;
            guest.ServerGoUnder(posedDown ? spot : spot + Vector3.up * floorLift,
                posedDown ? Quaternion.Euler(0f, transform.eulerAngles.y, 0f)
                    : GuestActor.LyingRotation(transform.eulerAngles.y),
                posedDown ? 0.25f : collapseSeconds);
        }
    }
}
