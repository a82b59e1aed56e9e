/*
 * Runs a guest's behaviour as one state of an actor brain. Each tick, OnTick moves the guest's
 * stage along the clock (checkout, waking, sleeping) and starts or ends walks out of the room. It
 * then gives the actor one new task for the current stage, but only when the stage changed, the
 * previous task finished or a one-second retry delay ran out. OnTaskFinished reads each finished
 * GoTo, Wait or Leave and moves the guest to the next leg of a room patrol, lobby walk, door
 * approach or stage. Both methods read and write the same leg enums and flags, so a task issued by
 * one is interpreted by the other. Walk timing is in game minutes from the day cycle, while retry
 * and patrol delays are in Time.time seconds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace DwarfInn
{
    using Actors;
    using Gameplay;

    /// <summary>
    /// A guest, driven as an actor. Walks the guest through their stay: arriving,
    /// queueing at reception, following staff to the room, time in the room and on
    /// walks outside it, checking out and leaving.
    /// </summary>
    public sealed class GuestServiceState : NormalServiceState
    {
        /// <summary>
        /// Which leg of a trip to or out of the room the current GoTo belongs to, read by
        /// OnTaskFinished when that GoTo succeeds.
        /// </summary>
        private enum RoomTravelLeg : byte { None, Door, Bed, ExitDoor }

        /// <summary>
        /// Passed to ServerFollow as its stopping distance, with followResumeDistance as the resume
        /// distance, while the guest trails the staff member leading them.
        /// </summary>
        [SerializeField, Min(0.25f)] private float followStoppingDistance = 1.5f;
        [SerializeField, Min(0.25f)] private float followResumeDistance = 2f;
        /// <summary>
        /// How far from the door, on the guest's side, the guest stands before a closed door;
        /// DoorApproachPosition raises it to at least 0.25.
        /// </summary>
        [SerializeField, Min(0.25f)] private float doorApproachDistance = 1.1f;

        [SerializeField] private GuestActor guest;
        [SerializeField] private GuestKnowledge knowledge;
        [SerializeField] private PointOfInterestType receptionType;
        [SerializeField] private PointOfInterestType exitType;

        /// <summary>
        /// Fallbacks used by the properties below only when no behaviour config is found on the
        /// guest.
        /// </summary>
        [SerializeField, HideInInspector, Range(0f, 1f)] private float sitChance = 0.3f;
        [SerializeField, HideInInspector] private Vector2 pauseSeconds = new Vector2(3f, 8f);
        [SerializeField, HideInInspector] private Vector2 sitSeconds = new Vector2(8f, 20f);

        [Header("Milling About")]
        [Tooltip("Lobby seats. Their own type, so nobody wanders over and sits on a bed post.")]
        [SerializeField] private PointOfInterestType seatType;

        [Tooltip("Game minutes a new arrival wanders the lobby before joining the queue at reception.")]
        [SerializeField, HideInInspector] private Vector2 lobbyPatrolMinutes = new Vector2(60f, 120f);

        /// <summary>
        /// Game-minute bounds of the lobby wander. They stay negative until the first check with a
        /// running clock, and are drawn only once because nothing here sets them back.
        /// </summary>
        private float patrolStartMinute = -1f;
        private float patrolEndMinute = -1f;

        // Reused buffers for picking lobby areas and seats.
        private readonly List<InnArea> areas = new List<InnArea>();
        private readonly List<PointOfInterest> seats = new List<PointOfInterest>();

        [Tooltip("How far from the reception point a waiting guest may stand, so a queue fans out instead of stacking.")]
        [SerializeField, Min(0.5f)] private float counterSpread = 3f;

        /// <summary>
        /// counterPosition is where the guest stood on reaching reception; Vector3.zero means it
        /// was never set. counterSpot is the spot picked near it, valid while hasCounterSpot is
        /// set.
        /// </summary>
        private Vector3 counterPosition;
        private Vector3 counterSpot;
        private bool hasCounterSpot;

        /// <summary>
        /// One-element array built on the first sit attempt, because GetAvailable takes a set of
        /// types.
        /// </summary>
        private PointOfInterestType[] seatTypes;
        private RoomTravelLeg roomTravelLeg = RoomTravelLeg.None;
        /// <summary>
        /// Time.time before which OnTick issues no new task unless the stage changed or a refresh
        /// was asked for.
        /// </summary>
        private float retryAt;
        /// <summary>
        /// Keeps the Offer.Expired handler from being added twice across repeated OnEnter calls.
        /// </summary>
        private bool subscribed;

        // An explicit retry: the stage or the plan changed without the actor's own task
        // finishing, so the next pass must pick a new task regardless.
        private bool refresh;

        // Set while the guest is on a walk picked by Mill.
        private bool millingWalk;

        /// <summary>
        /// Step of the walk from the bed to a spot in the room and back. nextRoomPatrolAt is the
        /// Time.time before which no new walk starts.
        /// </summary>
        private RoomPatrolLeg roomPatrolLeg = RoomPatrolLeg.None;
        private float nextRoomPatrolAt;

        // Lock the room door once the guest is out of the room on an outing.
        private bool lockBehind;

        /// <summary>
        /// When a behaviour config is present its values take precedence; otherwise the serialized
        /// fields on this component are used.
        /// </summary>
        private GuestBehaviorConfig Config => guest != null ? guest.BehaviorConfig : null;
        private float SitChance => Config ? Config.SitChance : sitChance;
        private Vector2 PauseSeconds => Config ? Config.PauseSeconds : pauseSeconds;
        private Vector2 SitSeconds => Config ? Config.SitSeconds : sitSeconds;
        private Vector2 LobbyPatrolMinutes => Config ? Config.LobbyPatrolMinutes : lobbyPatrolMinutes;

        [Header("Outings")]
        [Tooltip("Game minutes one walk out of the room lasts, drawn per walk. Never more than an hour.")]
        [SerializeField, HideInInspector] private Vector2 outingMinutes = new Vector2(20f, 60f);

        /// <summary>
        /// Game minutes after a walk ends before UpdateOuting may roll for another.
        /// </summary>
        [SerializeField, HideInInspector, Min(0f)] private float minutesBetweenOutings = 120f;

        // The longest a walk may last, and the span the hourly outing chance is measured over.
        private const float LongestOutingMinutes = 60f;

        [Tooltip("Game minutes a walk always leaves before the guest's bedtime or checkout.")]
        [SerializeField, HideInInspector, Min(0f)] private float outingMarginMinutes = 15f;

        [Tooltip("Chance that a guest in their room decides to go out, per game hour a walk is allowed.")]
        [SerializeField, HideInInspector, Range(0f, 1f)] private float outingChancePerHour = 0.6f;

        private Vector2 OutingMinutes => Config ? Config.OutingMinutes : outingMinutes;
        private float MinutesBetweenOutings => Config ? Config.MinutesBetweenOutings : minutesBetweenOutings;
        private float OutingMarginMinutes => Config ? Config.OutingMarginMinutes : outingMarginMinutes;
        private float OutingChancePerHour => Config ? Config.OutingChancePerHour : outingChancePerHour;

        private enum RoomPatrolLeg : byte { None, Walking, Pausing, Returning }

        /// <summary>
        /// Starts as Gone so the first tick after entering counts as a stage change for any live
        /// guest.
        /// </summary>
        private GuestStage observedStage = GuestStage.Gone;

        // The game-minute the walk out of the room in progress must end by: the guest's
        // bedtime, or their checkout once they are awake. Negative while the guest is
        // not on a walk.
        private float outingEndsMinute = -1f;

        // The game-minute before which no new walk is rolled.
        private float nextOutingMinute = -1f;

        // The last minute a walk was rolled, so an in-game hour costs what it should
        // however often the state ticks.
        private float lastOutingRollMinute = -1f;

        /// <summary>
        /// A walk out of the room is in progress while outingEndsMinute holds a deadline.
        /// </summary>
        private bool IsOnOuting => outingEndsMinute >= 0f;

        /// <summary>
        /// Fills missing references from components on the same GameObject.
        /// </summary>
        private void Awake()
        {
            if (!guest)
            {
                guest = GetComponent<GuestActor>();
            }

            if (!knowledge)
            {
                knowledge = GetComponent<GuestKnowledge>();
            }
        }

        /// <summary>
        /// Keeps control unless the guest's knowledge holds a confirmed crime; with no knowledge
        /// component it always wants control.
        /// </summary>
        public override bool WantsControl(ActorBrain brain)
        {
            return !knowledge || !knowledge.HasConfirmedCrime;
        }

        /// <summary>
        /// Clears the leg and counter state so the first tick starts from scratch. Outing timing
        /// and the lobby patrol window are kept.
        /// </summary>
        public override void OnEnter(ActorBrain brain)
        {
            observedStage = GuestStage.Gone;
            roomTravelLeg = RoomTravelLeg.None;
            millingWalk = false;
            roomPatrolLeg = RoomPatrolLeg.None;
            hasCounterSpot = false;
            retryAt = 0f;

            // Subscribes only once and only when an offer exists; OnTick also polls for expiry in
            // case this never happens.
            if (!subscribed && guest && guest.Offer)
            {
                guest.Offer.Expired += OnOfferExpired;
                subscribed = true;
            }
        }

        /// <summary>
        /// Releases the spot the guest had claimed, so a state taking over does not leave it
        /// reserved.
        /// </summary>
        public override void OnExit(ActorBrain brain)
        {
            Unsubscribe();
            millingWalk = false;
            roomPatrolLeg = RoomPatrolLeg.None;
            GuestSpots.Release(guest);
        }

        private void OnDestroy()
        {
            Unsubscribe();
        }

        /// <summary>
        /// Clears the flag even when the offer is gone, so a later OnEnter can subscribe again.
        /// </summary>
        private void Unsubscribe()
        {
            if (subscribed && guest && guest.Offer)
            {
                guest.Offer.Expired -= OnOfferExpired;
            }

            subscribed = false;
        }

        private void OnOfferExpired()
        {
            if (guest)
            {
                guest.ServerOfferExpired();
            }
        }

        // Where a waiting guest stands: a spot near the reception point, picked once
        // per wait, walked back to whenever the guest has been pushed off it.
        private void WaitAtCounter(ActorBrain brain)
        {
            // The spot is picked on the first call after reaching reception and then kept, so the
            // guest always walks back to the same spot.
            if (!hasCounterSpot)
            {
                // With no recorded reception position, the guest's current position is used as the
                // centre.
                if (counterPosition == Vector3.zero)
                {
                    counterPosition = transform.position;
                }

                GuestSpots.TryPickNear(counterPosition, guest, counterSpread, out counterSpot, GuestSpots.DefaultSpacing);
                hasCounterSpot = true;
            }

            // If the guest was pushed off the spot they walk back. Otherwise they wait a second,
            // and the finished wait brings the next check.
            if (NeedsToReturn(transform.position, counterSpot))
            {
                brain.Actor.ServerGoTo(counterSpot);
                return;
            }

            brain.Actor.ServerWait(1f);
        }

        /// <summary>
        /// Compares horizontal distance only, with height ignored, against 0.7. For example, a spot
        /// 0.5 to the side and 0.5 ahead gives 0.25 + 0.25 = 0.5, which is above 0.49, so the guest
        /// returns.
        /// </summary>
        public static bool NeedsToReturn(Vector3 position, Vector3 spot)
        {
            return Vector3.ProjectOnPlane(spot - position, Vector3.up).sqrMagnitude > 0.7f * 0.7f;
        }

        /// <summary>
        /// Without a day cycle or running clock the wander is skipped and the guest heads straight
        /// for reception. The first call with a clock draws the window's length from
        /// LobbyPatrolMinutes.
        /// </summary>
        private bool StillPatrolling()
        {
            InnDayCycle dayCycle = guest ? guest.DayCycle : null;
            if (!dayCycle || !dayCycle.HasClock)
            {
                return false;
            }

            float now = dayCycle.MinutesFromDayStart;
            if (patrolEndMinute < 0f)
            {
                patrolStartMinute = now;
                Vector2 patrol = LobbyPatrolMinutes;
                patrolEndMinute = now + UnityEngine.Random.Range(patrol.x, patrol.y);
            }

            return PatrolContinues(now, patrolStartMinute, patrolEndMinute);
        }

        /// <summary>
        /// Half-open window. With start 480 and end 570, minute 569.9 continues and 570 stops; a
        /// reading before the start also stops it.
        /// </summary>
        public static bool PatrolContinues(float now, float startMinute, float endMinute)
        {
            return now >= startMinute && now < endMinute;
        }

        /// <summary>
        /// The order of steps matters. Offer expiry and clock-driven stage changes run first, then
        /// the walk timer, then the bedtime cut, and only then the task for whatever stage results.
        /// </summary>
        public override void OnTick(ActorBrain brain, float deltaTime)
        {
            if (!guest || !brain.Actor)
            {
                return;
            }

            // The rent runs on a clock. An offer that ran out while the guest was
            // waiting on an answer is handled here as well as by the event.
            GuestStage stage = guest.Stage;
            // Only the stages where an offer can still be answered treat an expired offer as a
            // refusal.
            bool awaitingAnswer = stage == GuestStage.Waiting || stage == GuestStage.Following || stage == GuestStage.AwaitingPayment;
            if (awaitingAnswer && guest.Offer && guest.Offer.State == OfferState.Expired)
            {
                guest.ServerOfferExpired();
            }

            // At most one of these clock changes happens per tick, and checkout takes priority
            // over waking or going to sleep. Sleep starts only once the guest is actually at the
            // bed.
            if ((guest.Stage == GuestStage.Staying || guest.Stage == GuestStage.Sleeping) && guest.IsCheckoutTime)
            {
                guest.ServerCheckout();
            }
            else if (guest.Stage == GuestStage.Sleeping && !guest.IsSleepTime)
            {
                guest.ServerWakeUp();
            }
            else if (guest.Stage == GuestStage.Staying && guest.AtBed && guest.IsSleepTime)
            {
                guest.ServerSleep();
            }

            // Runs every tick, before the gate below, so a walk's deadline is enforced even while
            // a task is still running.
            UpdateOuting(brain);

            // At bedtime any walk in progress is cut short and the guest is sent back
            // to the room.
            if (guest.Stage == GuestStage.Staying && guest.IsSleepTime
                && (roomPatrolLeg == RoomPatrolLeg.Walking || roomPatrolLeg == RoomPatrolLeg.Pausing || IsOnOuting || millingWalk))
            {
                // Drops every walk at once and cancels the running task. The refresh forces the
                // Staying case to send the guest back to the bed this same tick.
                roomPatrolLeg = RoomPatrolLeg.None;
                roomTravelLeg = RoomTravelLeg.None;
                outingEndsMinute = -1f;
                millingWalk = false;
                GuestSpots.Release(guest);
                brain.Actor.ServerCancelTask();
                refresh = true;
                retryAt = 0f;
            }

            // Read before observedStage is updated, so a refresh requested by UpdateOuting or the
            // bedtime cut counts as a change.
            bool stageChanged = observedStage != guest.Stage || refresh;
            refresh = false;

            if (observedStage != guest.Stage)
            {
                // The walk legs only mean anything within the stage that started
                // them. A new stage starts from scratch.
                roomTravelLeg = RoomTravelLeg.None;
                millingWalk = false;
                roomPatrolLeg = RoomPatrolLeg.None;
                GuestSpots.Release(guest);
            }

            observedStage = guest.Stage;

            // Only the stage changing, the task finishing, or the retry delay running
            // out sends the guest anywhere.
            if (!stageChanged && (brain.Actor.CurrentTask != ActorTaskType.None || Time.time < retryAt))
            {
                return;
            }

            // A guest who cannot reach anywhere retries once a second rather than
            // every tick.
            retryAt = Time.time + 1f;

            switch (guest.Stage)
            {
                case GuestStage.Arriving:
                {
                    // A new arrival wanders the lobby for a while before joining the
                    // queue at reception.
                    if (StillPatrolling())
                    {
                        Mill(brain, false);
                        break;
                    }
                    // With no reception type or no free reception point, no task is issued and the
                    // arrival looks again a second later.
                    PointOfInterest reception = receptionType
                        ? PointOfInterest.FindNearestAvailable(receptionType, transform.position)
                        : null;

                    if (reception)
                        brain.Actor.ServerGoTo(reception);
                    break;
                }
                case GuestStage.Waiting:
                    WaitAtCounter(brain);
                    break;
                case GuestStage.Following:
                    // A guest whose guide is gone gives up the stay through ServerAbandon.
                    if (guest.Following)
                    {
                        brain.Actor.ServerFollow(guest.Following.transform, followStoppingDistance, followResumeDistance);
                        break;
                    }

                    guest.ServerAbandon();
                    break;
                case GuestStage.Staying:
                    // A guest with no room or no bed is given nothing to do; the one-second retry
                    // keeps checking.
                    if (!guest.Room || !guest.Room.Bed)
                    {
                        break;
                    }

                    // A walk out of the room takes precedence over a walk within it and over
                    // resting at the bed.
                    if (IsOnOuting)
                    {
                        GoOut(brain);
                        break;
                    }

                    if (roomPatrolLeg != RoomPatrolLeg.None)
                    {
                        ContinueRoomPatrol(brain);
                        break;
                    }

                    if (guest.AtBed)
                    {
                        // Still awake: walk about the room once in a while rather
                        // than standing at the bed forever.
                        if (Time.time >= nextRoomPatrolAt && !guest.IsSleepTime && TryStartRoomPatrol(brain))
                        {
                            break;
                        }

                        brain.Actor.ServerWait(1f);
                        break;
                    }

                    // Not at the bedside: a closed door is approached first, on the
                    // guest's side of it, then the bed.
                    roomTravelLeg = RoomTravelLeg.Door;
                    if (guest.Room.Door && !guest.Room.Door.IsOpen)
                    {
                        // The guest stops at the door on their own side of it. Arrival is handled
                        // in OnTaskFinished under the Door leg.
                        brain.Actor.ServerGoTo(DoorApproachPosition(guest.Room.Door.transform.position, transform.position, doorApproachDistance));
                    }
                    else
                    {
                        roomTravelLeg = RoomTravelLeg.Bed;
                        brain.Actor.ServerGoTo(guest.Room.Bed);
                    }
                    break;
                case GuestStage.CheckingOut:
                {
                    // Same lookup as for arrivals; reaching the point makes OnTaskFinished start
                    // the payment wait.
                    PointOfInterest reception = receptionType
                        ? PointOfInterest.FindNearestAvailable(receptionType, transform.position)
                        : null;

                    // No reception point built, or it is taken right now: wait for
                    // payment where the guest stands.
                    if (reception)
                    {
                        brain.Actor.ServerGoTo(reception);
                    }
                    else
                    {
                        guest.ServerBeginPaymentWait();
                    }

                    break;
                }
                case GuestStage.AwaitingPayment:
                    // A zero-length wait finishes at once, so the guest is polled again through
                    // OnTaskFinished and the gate rather than moving.
                    brain.Actor.ServerWait(0f);
                    break;
                case GuestStage.Leaving:
                    // Without an exit type the guest stays in Leaving and retries each second.
                    if (exitType)
                        brain.Actor.ServerLeave(exitType);

                    break;
            }
        }

        /// <summary>
        /// Branches are checked in order. Room patrol comes first, then lobby walks of any outcome,
        /// then only successful tasks keyed by stage.
        /// </summary>
        public override void OnTaskFinished(ActorBrain brain, ActorTaskType task, ActorTaskResult result)
        {
            if (!guest)
            {
                return;
            }

            // A walk about the room and its pause. Checked first, as the patrol never
            // changes the stage the handling below is keyed on.
            if (guest.Stage == GuestStage.Staying && roomPatrolLeg != RoomPatrolLeg.None)
            {
                if (roomPatrolLeg == RoomPatrolLeg.Walking && task == ActorTaskType.GoTo)
                {
                    GuestSpots.Release(guest);
                    // A reached spot earns a random pause. A failed walk heads straight back to
                    // the bed.
                    roomPatrolLeg = result == ActorTaskResult.Succeeded ? RoomPatrolLeg.Pausing : RoomPatrolLeg.Returning;
                    if (roomPatrolLeg == RoomPatrolLeg.Pausing)
                    {
                        Vector2 pause = PauseSeconds;
                        brain.Actor.ServerWait(UnityEngine.Random.Range(pause.x, pause.y));
                    }
                    else
                    {
                        ContinueRoomPatrol(brain);
                    }

                    return;
                }

                if (roomPatrolLeg == RoomPatrolLeg.Pausing && task == ActorTaskType.Wait)
                {
                    roomPatrolLeg = RoomPatrolLeg.Returning;
                    ContinueRoomPatrol(brain);
                    return;
                }

                // Back at the bed: the guest is marked as at the bed again and the next patrol
                // waits 4 to 10 seconds.
                if (roomPatrolLeg == RoomPatrolLeg.Returning && task == ActorTaskType.GoTo
                    && result == ActorTaskResult.Succeeded)
                {
                    roomPatrolLeg = RoomPatrolLeg.None;
                    guest.ServerReachedBed();
                    nextRoomPatrolAt = Time.time + UnityEngine.Random.Range(4f, 10f);
                    return;
                }

                if (roomPatrolLeg == RoomPatrolLeg.Returning && task == ActorTaskType.GoTo)
                {
                    // A failed return drops all leg state and schedules a retry, so the Staying
                    // case routes the guest to the bed from scratch.
                    roomPatrolLeg = RoomPatrolLeg.None;
                    roomTravelLeg = RoomTravelLeg.None;
                    GuestSpots.Release(guest);
                    refresh = true;
                    retryAt = Time.time + 1f;
                    return;
                }
            }

            // A lobby walk, told apart from the other walks by the flag rather than
            // the stage.
            if (task == ActorTaskType.GoTo && millingWalk)
            {
                millingWalk = false;
                if (result != ActorTaskResult.Succeeded)
                {
                    GuestSpots.Release(guest);
                    return;
                }

                // Lock the room behind a guest who has left it.
                if (lockBehind && guest.Room && guest.Room.Door
                    && InnRoom.FindContaining(transform.position) != guest.Room)
                {
                    if (guest.LocksRoom && guest.HasPhysicalRoomKey)
                    {
                        guest.Room.Door.ServerSetLocked(true);
                    }

                    lockBehind = false;
                }

                // After each lobby walk the guest pauses, and the finished wait sends them through
                // OnTick for the next walk.
                Vector2 pause = PauseSeconds;
                brain.Actor.ServerWait(UnityEngine.Random.Range(pause.x, pause.y));
                return;
            }

            // Only a completed leg counts. A task that was cancelled or could not
            // reach its target is not an arrival.
            if (result != ActorTaskResult.Succeeded)
            {
                return;
            }

            // Reaching reception records the position the counter spot is picked around, moves the
            // guest to Waiting and opens the price offer.
            if (guest.Stage == GuestStage.Arriving && task == ActorTaskType.GoTo)
            {
                counterPosition = transform.position;
                hasCounterSpot = false;
                guest.ServerSetStage(GuestStage.Waiting);

                if (guest.Offer && guest.Definition)
                {
                    guest.Offer.ServerOpen(guest.OpeningOfferPrice, guest.Definition.OfferSeconds);
                }
                return;
            }

            if (guest.Stage == GuestStage.Staying && task == ActorTaskType.GoTo)
            {
                // The ExitDoor leg is set only by GoOut, so this branch belongs to a guest leaving
                // the room for a walk.
                if (roomTravelLeg == RoomTravelLeg.ExitDoor && guest.Room && guest.Room.Door)
                {
                    // At the door from the room side: unlock it, take the key along
                    // and head out.
                    guest.Room.Door.ServerSetLocked(false);
                    roomTravelLeg = RoomTravelLeg.None;
                    // lockBehind takes the result of ServerRetrieveRoomKey, so the door is locked
                    // again later only when that call reports success.
                    lockBehind = guest.ServerRetrieveRoomKey();
                    Mill(brain, true);
                    return;
                }

                if (roomTravelLeg == RoomTravelLeg.Door && guest.Room && guest.Room.Door)
                {
                    // Arrived at the threshold. A guest without a key stays locked
                    // out of a locked room.
                    if (guest.Room.Door.IsLocked && !guest.HasPhysicalRoomKey)
                    {
                        return;
                    }

                    guest.Room.Door.ServerSetLocked(false);
                    if (guest.HasPhysicalRoomKey)
                    {
                        // A guest holding the key hangs it in the room on entering.
                        guest.Room.ServerHangGuestKey(guest.RoomKey);
                    }

                    roomTravelLeg = RoomTravelLeg.Bed;
                    if (guest.Room.Bed)
                    {
                        brain.Actor.ServerGoTo(guest.Room.Bed);
                    }
                }
                else if (roomTravelLeg == RoomTravelLeg.Bed)
                {
                    // Reaching the bed cancels any lock still pending from a walk.
                    lockBehind = false;
                    guest.ServerReachedBed();
                }
                return;
            }

            if (guest.Stage == GuestStage.CheckingOut && task == ActorTaskType.GoTo)
            {
                guest.ServerBeginPaymentWait();
                return;
            }

            if (guest.Stage == GuestStage.Leaving && task == ActorTaskType.Leave)
            {
                guest.ServerSetStage(GuestStage.Gone);
            }
        }

        /// <summary>
        /// Tries to start a short walk inside the room. It returns false, with a 5-second delay,
        /// when no usable spot is found in four draws.
        /// </summary>
        private bool TryStartRoomPatrol(ActorBrain brain)
        {
            InnRoom room = guest.Room;

            // A room too small to hold a spot away from the walls is skipped.
            if (!room || !room.Bed || room.RoomBounds.size.x < 1.5f || room.RoomBounds.size.z < 1.5f)
            {
                return false;
            }

            // Keep away from the walls.
            Bounds keepOut = room.RoomBounds;
            // Bounds.Expand with -1.2 shrinks the box by 0.6 on each side. For example, a 3 by 4
            // room leaves a 1.8 by 2.8 area to pick from.
            keepOut.Expand(new Vector3(-1.2f, 0f, -1.2f));

            // A few draws; a spot next to the bed or the door, outside the room, or
            // only reachable through another room is refused.
            for (int attempt = 0; attempt < 4; attempt++)
            {
                if (!GuestSpots.TryPickIn(keepOut, guest, out Vector3 spot, 1f))
                {
                    break;
                }

                // Spots within 1.2 of the bed or door, or outside this room, are refused. The
                // claimed spot is released before the next draw.
                if (Vector3.Distance(spot, room.Bed.transform.position) < 1.2f
                    || (room.Door && Vector3.Distance(spot, room.Door.transform.position) < 1.2f)
                    || InnRoom.FindContaining(spot) != room)
                {
                    GuestSpots.Release(guest);
                    continue;
                }

                NavMeshPath path = new NavMeshPath();
                // Only a complete navmesh path is accepted, and every corner must lie inside the
                // room, so the route never passes through another room.
                if (!NavMesh.CalculatePath(transform.position, spot, NavMesh.AllAreas, path)
                    || path.status != NavMeshPathStatus.PathComplete)
                {
                    GuestSpots.Release(guest);
                    continue;
                }

                bool strays = false;
                foreach (Vector3 corner in path.corners)
                {
                    if (InnRoom.FindContaining(corner) != room)
                    {
                        strays = true;
                        break;
                    }
                }
                if (strays)
                {
                    GuestSpots.Release(guest);
                    continue;
                }

                if (!brain.Actor.ServerGoTo(spot))
                {
                    GuestSpots.Release(guest);
                    continue;
                }

                // Leaving the bed must be recorded so that sleep and outing checks do not treat
                // the guest as still at it.
                guest.ServerLeftBed();
                roomPatrolLeg = RoomPatrolLeg.Walking;
                return true;
            }

            nextRoomPatrolAt = Time.time + 5f;
            return false;
        }

        /// <summary>
        /// Converts a walk or pause into the return leg and sends the guest to the bed. If the bed
        /// cannot be targeted, the patrol is dropped and retried after 5 seconds.
        /// </summary>
        private void ContinueRoomPatrol(ActorBrain brain)
        {
            if (roomPatrolLeg == RoomPatrolLeg.Walking || roomPatrolLeg == RoomPatrolLeg.Pausing)
            {
                roomPatrolLeg = RoomPatrolLeg.Returning;
                GuestSpots.Release(guest);
            }

            if (roomPatrolLeg != RoomPatrolLeg.Returning || !guest.Room || !guest.Room.Bed)
            {
                return;
            }

            // Tagged as the Bed leg, so the success handling in OnTaskFinished marks the guest as
            // at the bed.
            roomTravelLeg = RoomTravelLeg.Bed;
            if (!brain.Actor.ServerGoTo(guest.Room.Bed))
            {
                roomPatrolLeg = RoomPatrolLeg.None;
                nextRoomPatrolAt = Time.time + 5f;
            }
        }

        /// <summary>
        /// Ends a walk whose deadline passed or whose stage changed. Otherwise, while the guest
        /// rests at the bed, it rolls once per tick whether to start one, with the chance scaled by
        /// the game minutes since the last roll.
        /// </summary>
        private void UpdateOuting(ActorBrain brain)
        {
            InnDayCycle dayCycle = guest.DayCycle;
            if (!dayCycle || !dayCycle.Plan || !dayCycle.HasClock)
            {
                return;
            }

            float now = dayCycle.MinutesFromDayStart;

            if (IsOnOuting)
            {
                if (guest.Stage == GuestStage.Staying && now < outingEndsMinute)
                {
                    return;
                }

                // The walk is over: back to the room, and no new walk for a while.
                outingEndsMinute = -1f;
                // The cooldown runs from the moment the walk ends.
                nextOutingMinute = now + MinutesBetweenOutings;
                GuestSpots.Release(guest);
                if (guest.Stage != GuestStage.Staying)
                {
                    return;
                }

                // The running walk task is cancelled and the refresh sends the guest back to the
                // bed on this tick.
                brain.Actor.ServerCancelTask();
                refresh = true;
                return;
            }

            if (guest.Stage != GuestStage.Staying || !guest.AtBed)
            {
                // Time away from the bed is not counted toward the next roll.
                lastOutingRollMinute = -1f;
                return;
            }

            float windowEnd = OutingWindowEnd(now, guest.ScheduledSleepMinute, dayCycle.Plan.SleepEndMinute,
                guest.ScheduledCheckoutMinute, OutingMarginMinutes);
            Vector2 length = OutingMinutes;
            if (!CanStartOuting(now, windowEnd, nextOutingMinute, Mathf.Min(length.x, LongestOutingMinutes)))
            {
                // Minutes where no walk is allowed still advance the roll clock, so blocked time
                // is not credited later as one large chance.
                lastOutingRollMinute = now;
                return;
            }

            // The first roll after a reset covers zero minutes and so cannot succeed.
            float elapsed = lastOutingRollMinute < 0f ? 0f : now - lastOutingRollMinute;
            lastOutingRollMinute = now;
            if (UnityEngine.Random.value >= ChanceOver(OutingChancePerHour, elapsed))
            {
                return;
            }

            // The walk's deadline is its drawn length, capped at an hour and cut off at the window
            // end. Cancelling the task with a refresh makes the Staying case call GoOut this tick.
            outingEndsMinute = OutingEnd(now, UnityEngine.Random.Range(length.x, length.y), windowEnd);
            guest.ServerLeftBed();
            roomTravelLeg = RoomTravelLeg.None;
            brain.Actor.ServerCancelTask();
            refresh = true;
        }

        /// <summary>
        /// A guest inside a room with a shut door walks to its inner side first. Otherwise they go
        /// straight to wandering, including corridors.
        /// </summary>
        private void GoOut(ActorBrain brain)
        {
            Door door = guest.Room ? guest.Room.Door : null;

            // Still inside with the door shut: go to the door first.
            if (door && !door.IsOpen && InnRoom.FindContaining(transform.position) == guest.Room)
            {
                roomTravelLeg = RoomTravelLeg.ExitDoor;
                brain.Actor.ServerGoTo(DoorApproachPosition(door.transform.position, transform.position, doorApproachDistance));
                return;
            }

            Mill(brain, true);
        }

        /// <summary>
        /// Picks the next lobby activity: sitting when the chance roll and a seat allow, then a
        /// walk to a random spot in a random area, and otherwise a random pause.
        /// </summary>
        private void Mill(ActorBrain brain, bool corridorToo)
        {
            if (UnityEngine.Random.value < SitChance && TrySit(brain))
            {
                return;
            }

            InnArea.Collect(areas, corridorToo);
            if (areas.Count > 0
                && GuestSpots.TryPickIn(areas[UnityEngine.Random.Range(0, areas.Count)].WorldBounds, guest, out Vector3 spot, GuestSpots.DefaultSpacing)
                && brain.Actor.ServerGoTo(spot))
            {
                // The flag is set only when a walk was actually issued, so OnTaskFinished handles
                // its end as a lobby walk.
                millingWalk = true;
                return;
            }

            Vector2 pause = PauseSeconds;
            brain.Actor.ServerWait(UnityEngine.Random.Range(pause.x, pause.y));
        }

        /// <summary>
        /// Sits on a random free seat of the seat type for a random time. It returns false with no
        /// seat type, no free seat, or when ServerSit declines.
        /// </summary>
        private bool TrySit(ActorBrain brain)
        {
            if (!seatType)
            {
                return false;
            }

            if (seatTypes == null)
            {
                seatTypes = new[] { seatType };
            }

            PointOfInterest.GetAvailable(seatTypes, seats);
            if (seats.Count == 0)
            {
                return false;
            }

            // The spot held for walking is released before sitting.
            GuestSpots.Release(guest);
            Vector2 sit = SitSeconds;
            return brain.Actor.ServerSit(seats[UnityEngine.Random.Range(0, seats.Count)], UnityEngine.Random.Range(sit.x, sit.y));
        }

        /// <summary>
        /// A point at the given distance from the door, toward the actor, at the door's height. For
        /// example, door (0,0,0), actor (3,1,4) and distance 1.1 give (0.66,0,0.88). An actor
        /// standing on the door falls back to Vector3.back.
        /// </summary>
        public static Vector3 DoorApproachPosition(Vector3 doorPosition, Vector3 actorPosition, float distance)
        {
            Vector3 away = Vector3.ProjectOnPlane(actorPosition - doorPosition, Vector3.up);
            if (away.sqrMagnitude < 0.001f)
            {
                away = Vector3.back;
            }

            return doorPosition + away.normalized * Mathf.Max(0.25f, distance);
        }

        /// <summary>
        /// Latest minute a walk may run to. Before bedtime it is bedtime minus the margin: sleep
        /// 1320, margin 15, now 900 give 1305. After bedtime it is checkout minus the margin once
        /// the clock has reached morning. Otherwise it is -1, meaning no walk.
        /// </summary>
        public static float OutingWindowEnd(float now, float sleepMinute, float morningMinute, float checkoutMinute, float margin)
        {
            if (sleepMinute < 0f)
            {
                return -1f;
            }

            if (now < sleepMinute)
            {
                return sleepMinute - margin;
            }

            // Written as negations, so a NaN reading also gives -1.
            if (!(now >= morningMinute) || !(checkoutMinute >= 0f))
            {
                return -1f;
            }

            return checkoutMinute - margin;
        }

        /// <summary>
        /// For example, window end 1305 and shortest walk 20: at minute 1280 there are 25 minutes
        /// left, so a walk may start if the cooldown passed; at minute 1290 only 15 remain.
        /// </summary>
        public static bool CanStartOuting(float now, float windowEnd, float nextAllowed, float shortestOuting)
        {
            return windowEnd >= 0f && now >= nextAllowed && windowEnd - now >= Mathf.Max(0f, shortestOuting);
        }

        /// <summary>
        /// Length is clamped to 0 to 60 and the end to the window. For example, now 600, length 75
        /// and window end 650 give min(660, 650) = 650.
        /// </summary>
        public static float OutingEnd(float now, float length, float windowEnd)
        {
            return Mathf.Min(now + Mathf.Clamp(length, 0f, LongestOutingMinutes), windowEnd);
        }

        /// <summary>
        /// Chance over the given minutes when each hour has perHour. For example, 0.6 per hour over
        /// one minute gives 1 - 0.4^(1/60), about 0.015, and sixty such rolls combine back to 0.6.
        /// </summary>
        public static float ChanceOver(float perHour, float minutes)
        {
            return 1f - Mathf.Pow(1f - Mathf.Clamp01(perHour), Mathf.Max(0f, minutes) / LongestOutingMinutes);
        }
    }
}
