/*
 * Runs one navigation task at a time for an actor steered by a NavMeshAgent on the server: go to a
 * point, sit, wait, look at, follow, flee or leave, each reported through TaskFinished. The
 * Server* methods start tasks through Begin, which cancels any running task first. Update advances
 * the active task each frame and ends it through Finish, which stops the agent, begins standing
 * up, releases the reserved point of interest and raises the event. Sleep poses, seats and ragdoll
 * knock-downs take the transform from the agent by disabling it or its transform updates, then
 * hand it back with a Warp. Clients only read the SyncVars and smooth the synced speed for
 * display.
 */
using System;
using DwarfInn;
using Physical;
using PurrNet;
using Player;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Scripting;

namespace Actors
{
    [RequireComponent(typeof(NavMeshAgent))]
    [Preserve]
    public sealed class BasicActor : NetworkBehaviour
    {
        /// <summary>
        /// Assigned in the inspector or found in Awake. Sleep, ragdoll and death switch it off, and
        /// Begin refuses to start a task while it is disabled.
        /// </summary>
        [SerializeField] private NavMeshAgent agent;
        [SerializeField, Tooltip("Injuries that slow this actor down. Optional: an actor with no dismemberment rig simply never gets hurt badly enough to limp.")]
        private NetworkDismemberment dismemberment;
        /// <summary>
        /// While its FeetBound is set, movement tasks are refused or cancelled and the agent is
        /// held stopped.
        /// </summary>
        [SerializeField] private ActorRestraint restraint;
        /// <summary>
        /// Slack added to the agent's stoppingDistance when testing arrival, and Sit uses at least
        /// 0.5. With stoppingDistance 0 and this at 0.2, a GoTo completes once remainingDistance is
        /// 0.2 or less.
        /// </summary>
        [SerializeField, Min(0.05f)] private float arrivalThreshold = 0.2f;
        /// <summary>
        /// Seconds without the remaining distance dropping by more than 0.05 before CheckNavigation
        /// ends the task as Unreachable.
        /// </summary>
        [SerializeField, Min(0.5f)] private float stuckTimeout = 4f;
        /// <summary>
        /// Minimum seconds between follow re-paths, so a moving target is not re-queried every
        /// frame.
        /// </summary>
        [SerializeField, Min(0.25f)] private float followRepathInterval = 0.25f;
        /// <summary>
        /// When set, a successful Leave despawns the actor right after TaskFinished has been
        /// raised.
        /// </summary>
        [SerializeField] private bool despawnOnLeave = true;
        /// <summary>
        /// Written only on the server; None while idle.
        /// </summary>
        [SerializeField] private SyncVar<ActorTaskType> currentTask = new(ActorTaskType.None);
        /// <summary>
        /// Set by LookAt and reset to zero by Finish.
        /// </summary>
        [SerializeField] private SyncVar<Vector3> lookPosition = new();
        [SerializeField] private SyncVar<bool> seatedState = new();
        [SerializeField] private SyncVar<bool> wakingFromSleep = new();
        [SerializeField] private SyncVar<SleepPoseKind> sleepPoseKind = new(SleepPoseKind.None);
        /// <summary>
        /// The server's horizontal speed, pushed at most every 0.1 seconds except when the actor
        /// stops; clients smooth it into displayedSpeed.
        /// </summary>
        [SerializeField] private SyncVar<float> locomotionSpeed = new();

        /// <summary>
        /// Raised by Finish after the task state has been cleared, carrying the task that ended and
        /// how it ended.
        /// </summary>
        public event Action<BasicActor, ActorTaskType, ActorTaskResult> TaskFinished;
        public ActorTaskType CurrentTask => currentTask.value;
        public Vector3 LookPosition => lookPosition.value;
        public bool IsSeated => seatedState.value;
        /// <summary>
        /// Null on clients, because a point is only reserved after Begin's server check.
        /// </summary>
        public PointOfInterest SeatedPoint => IsSeated ? reservedPoi : null;
        public bool IsWakingFromSleep => wakingFromSleep.value;
        /// <summary>
        /// The server reads its local flag; clients rely on the synced pose kind.
        /// </summary>
        public bool IsSleepPoseActive => sleepingPose || sleepPoseKind.value != SleepPoseKind.None;
        /// <summary>
        /// The server reads the agent directly; clients use the smoothed copy of the synced speed.
        /// </summary>
        public float Speed => isServer ? NavigationSpeed : displayedSpeed;

        float NavigationSpeed
        {
            get
            {
                // Any state that holds the body still reports zero, even if the agent has leftover
                // velocity.
                if (ragdoll && ragdoll.IsRagdolled || health && health.IsDead || IsSleepPoseActive || IsSeated ||
                    restraint && restraint.FeetBound)
                    return 0f;
                // Only the horizontal part of the velocity counts, so slopes and steps do not
                // raise the speed.
                return agent && agent.enabled
                    ? Vector3.ProjectOnPlane(agent.velocity, Vector3.up).magnitude
                    : 0f;
            }
        }

        /// <summary>
        /// Frame-rate independent approach toward the target speed. At 60 fps the factor is 1 -
        /// e^(-15/60), about 0.221, so moving from 0 toward 2 gives about 0.44 on the first frame.
        /// Targets of 0.1 or less return exactly 0 at once.
        /// </summary>
        public static float SmoothPresentationSpeed(float current, float target, float deltaTime)
        {
            if (target <= 0.1f) return 0f;
            const float responseRate = 15f;
            return Mathf.Lerp(current, target, 1f - Mathf.Exp(-responseRate * deltaTime));
        }

        /// <summary>
        /// Time after which the server may push locomotionSpeed again.
        /// </summary>
        float nextSpeedSend;
        /// <summary>
        /// Client-side smoothed speed.
        /// </summary>
        float displayedSpeed;
        /// <summary>
        /// Created once in Awake and handed to GuestFollowBoundary on each guest re-path.
        /// </summary>
        NavMeshPath followPath;
        /// <summary>
        /// Refreshed only on re-path frames, so the hold check between re-paths measures against a
        /// stable point.
        /// </summary>
        Vector3 boundedFollowDestination;
        /// <summary>
        /// True when a GuestActor is on this object; guests get boundary-limited following and the
        /// player collision handling in LateUpdate.
        /// </summary>
        bool guestFollower;
        Transform target;
        /// <summary>
        /// Point held by the current task; released by Finish, by death and on despawn.
        /// </summary>
        PointOfInterest reservedPoi;
        /// <summary>
        /// Absolute end time of a timed task; 0 means it runs until finished or cancelled.
        /// </summary>
        float taskEndsAt;
        /// <summary>
        /// Sit duration held until the actor is seated, when it becomes taskEndsAt.
        /// </summary>
        float taskDuration;
        /// <summary>
        /// Server-side: Sit has reached its point. Until then the Sit task is still navigating.
        /// </summary>
        bool seated;
        float nextRepathAt;
        float lastProgressAt;
        /// <summary>
        /// Best remaining distance seen so far; reset to infinity for each new destination so the
        /// first reading counts as progress.
        /// </summary>
        float lastRemainingDistance;
        /// <summary>
        /// Unimpaired agent values captured in Awake, so impairment always scales the originals and
        /// repeated severing does not compound.
        /// </summary>
        float baseSpeed;
        float baseAcceleration;
        float baseAngularSpeed;
        /// <summary>
        /// Follow hysteresis: the actor stops within the first distance and resumes only beyond the
        /// second.
        /// </summary>
        float followStoppingDistance;
        float followResumeDistance;
        bool holdingFollowPosition;

        /// <summary>
        /// Server-side flag for either sleep kind, bed or collapse.
        /// </summary>
        bool sleepingPose;
        NetworkHealth health;
        NetworkRagdoll ragdoll;
        /// <summary>
        /// Set at knock-down when navigation should come back once the body stands again.
        /// </summary>
        bool resumeNavigationAfterRagdoll;
        /// <summary>
        /// Pose the actor had when the sleep pose began; waking returns it there.
        /// </summary>
        Vector3 wakePosition;
        Quaternion wakeRotation;
        Transform sleepAnchor;
        Transform sleepSitPose; // Optional sitting pose between standing and
                               // lying in bed. Without it the actor sits
                               // where they stood.
        float sleepTransitionStartedAt;

        /// <summary>
        /// Length of the animated collapse; 0 means no collapse animation is running.
        /// </summary>
        float collapseSeconds;
        float collapseStartedAt;
        Vector3 collapseTargetPosition;
        Quaternion collapseTargetRotation;

        /// <summary>
        /// Where the actor stood before sitting. Standing up ends here, and the agent is warped
        /// back to it.
        /// </summary>
        Vector3 seatReturnPosition;
        Vector3 seatFromPosition;
        Quaternion seatFromRotation;
        Pose seatPose;
        float seatStartedAt;
        float seatStandStartedAt;
        /// <summary>
        /// While set, UpdateSeat owns the transform and the agent's position and rotation updates
        /// are off.
        /// </summary>
        bool offMeshSeat;
        bool seatStandingUp;
        // The sit animation plays at 1.5x, so the seat transition lasts
        // 2.233/1.5 = 1.4887s.
        public const float SeatClipSpeed = 1.5f;
        public const float SeatTransitionSeconds = SeatAnimationSeconds / SeatClipSpeed;
        /// <summary>
        /// How long a bed sleep takes to glide from the standing spot onto the sit pose; the rest
        /// of the sit clip time is spent holding there.
        /// </summary>
        const float SeatSettleSeconds = 0.35f;

        /// <summary>
        /// Caches sibling components and reads the agent's base speeds here, before OnSpawned
        /// applies any impairment.
        /// </summary>
        private void Awake()
        {
            followPath = new NavMeshPath();
            guestFollower = GetComponent<GuestActor>();
            health = GetComponent<NetworkHealth>();
            ragdoll = GetComponent<NetworkRagdoll>();
            if (!agent) agent = GetComponent<NavMeshAgent>();
            if (!dismemberment) dismemberment = GetComponent<NetworkDismemberment>();
            if (!restraint) restraint = GetComponent<ActorRestraint>();
            baseSpeed = agent.speed;
            baseAcceleration = agent.acceleration;
            baseAngularSpeed = agent.angularSpeed;
        }

        /// <summary>
        /// Pure: the navigation policy. Only the server steers actors, and
        /// never while a pose, death or a limp body owns them.
        /// </summary>
        public static bool CanEnableNavigation(bool server, bool poseControlled, bool dead, bool limp)
        {
            // For example, a server actor that is ragdolled gets false, so its agent stays off.
            return server && !poseControlled && !dead && !limp;
        }

        /// <summary>
        /// Clients never enable the agent. The server enables it unless a pose, death or ragdoll,
        /// including recovery, owns the body. Subscriptions made here are removed in OnDespawned.
        /// </summary>
        protected override void OnSpawned()
        {
            agent.enabled = CanEnableNavigation(
                isServer,
                IsSleepPoseActive || offMeshSeat,
                health && health.IsDead,
                ragdoll && (ragdoll.IsRagdolled || ragdoll.IsRecovering));
            if (health) health.Died += OnDeath;
            if (restraint) restraint.Changed += OnRestraintChanged;
            if (dismemberment)
            {
                dismemberment.PartSevered += OnPartSevered;
                // Applied at spawn as well as on each severing, so the agent starts with the
                // current multiplier.
                ApplyImpairment();
            }
        }

        protected override void OnDespawned()
        {
            if (health) health.Died -= OnDeath;
            if (restraint) restraint.Changed -= OnRestraintChanged;
            if (dismemberment) dismemberment.PartSevered -= OnPartSevered;
            // Frees any reserved point so a despawned actor does not keep it held.
            ReleasePoi();
        }

        /// <summary>
        /// Runs after the frame's Update calls, so it can undo a re-enabled agent in the same
        /// frame. It then refreshes guest-versus-player collision at most four times a second.
        /// </summary>
        void LateUpdate()
        {
            // An actor in a sleep pose must not have an active agent; if
            // something re-enabled it, stop it and switch it off again.
            if (isServer && IsSleepPoseActive && agent && agent.enabled)
            {
                // ResetPath and setting the velocity need an agent that is on the NavMesh.
                if (agent.isOnNavMesh)
                {
                    agent.ResetPath();
                    agent.velocity = Vector3.zero;
                }
                agent.enabled = false;
            }

            // Only guest followers touch collision pairs, and only every 0.25 seconds, because the
            // refresh walks every collider pair.
            if (!guestFollower || Time.time < nextCollisionRefresh) return;
            nextCollisionRefresh = Time.time + 0.25f;

            // A standing guest never blocks players; a dead or ragdolled
            // body collides with them again.
            bool standing = (!health || !health.IsDead)
                && (!ragdoll || !ragdoll.IsRagdolled);
            // Pairs are reapplied for each live player on each refresh, so a change in standing
            // reaches all players within 0.25 seconds.
            foreach (NetworkPlayer player in NetworkPlayer.LivePlayers)
            {
                if (!player) continue;

                // Includes inactive children; colliders that are disabled now are skipped by the
                // check below and handled on a later refresh once enabled.
                var actorColliders = GetComponentsInChildren<Collider>(true);
                var playerColliders = player.GetComponentsInChildren<Collider>(true);
                // The ignore flag is true while standing and false once dead or ragdolled, so a
                // fallen body collides with players again.
                foreach (var actorCollider in actorColliders)
                foreach (var playerCollider in playerColliders)
                    if (actorCollider && playerCollider && actorCollider.enabled && playerCollider.enabled)
                        Physics.IgnoreCollision(actorCollider, playerCollider, standing);
            }
        }

        float nextCollisionRefresh;

        // -------------------------------------------------------------
        // Ragdoll hand-off. Navigation is parked while the body is knocked
        // down and re-armed at the actor's position once it stands again.
        // -------------------------------------------------------------

        public void ServerSetKnockedDown(bool value)
        {
            // Client calls and actors without an agent return here, which also skips the
            // ActorBrain nudge at the end.
            if (!isServer || !agent) return;

            if (value)
            {
                // Navigation is resumed later if the agent was running, or if a sleep pose or seat
                // had only parked it.
                resumeNavigationAfterRagdoll = agent.enabled || sleepingPose || offMeshSeat;
                sleepingPose = false;
                sleepAnchor = null;
                sleepSitPose = null;
                collapseSeconds = 0f;
                sleepPoseKind.value = SleepPoseKind.None;
                wakingFromSleep.value = false;
                // The seat is dropped without CompleteStand, so the body is not snapped back to
                // its seat return point while ragdolling.
                if (offMeshSeat) offMeshSeat = false;
                seatStandingUp = false;
                // Runs Finish, so listeners get Cancelled and any reserved point is released.
                ServerCancelTask();
                if (agent.enabled && agent.isOnNavMesh)
                {
                    agent.ResetPath();
                    agent.velocity = Vector3.zero;
                }
                agent.enabled = false;
                // Restore the agent's transform updates a seat may have
                // switched off.
                agent.updatePosition = true;
                agent.updateRotation = true;
            }
            else if (resumeNavigationAfterRagdoll)
            {
                // A dead body stays parked, and the resume flag stays set.
                if (!health || !health.IsDead)
                {
                    agent.enabled = true;
                    // Warp so the agent starts from where the ragdoll left the body.
                    if (agent.isOnNavMesh) agent.Warp(transform.position);
                    resumeNavigationAfterRagdoll = false;
                }
            }

            // Let the brain react to the change right away instead of at its
            // next scheduled evaluation.
            GetComponent<ActorBrain>()?.RequestImmediateEvaluation();
        }

        /// <summary>
        /// Server-side teardown on death: the task ends as Cancelled, the point is freed and the
        /// agent is switched off. Begin and ServerSetKnockedDown both refuse to re-enable a dead
        /// actor.
        /// </summary>
        void OnDeath()
        {
            if (!isServer) return;
            ServerCancelTask();
            ReleasePoi();
            if (agent && agent.enabled)
            {
                if (agent.isOnNavMesh)
                {
                    agent.ResetPath();
                    agent.velocity = Vector3.zero;
                }
                agent.enabled = false;
            }
        }

        /// <summary>
        /// Acts only while the feet are bound. Movement tasks are cancelled, while a Wait or LookAt
        /// keeps running with the agent frozen. Update calls this every frame while bound, and
        /// FinishSleepPose calls it after waking.
        /// </summary>
        void OnRestraintChanged()
        {
            if (!isServer || !restraint || !restraint.FeetBound) return;
            if (IsMovementTask(currentTask.value)) ServerCancelTask();
            // Touches the agent only while it still moves or holds a path, so the per-frame call
            // does little once the actor is stopped.
            if (agent && agent.enabled && agent.isOnNavMesh &&
                (!agent.isStopped || agent.hasPath || agent.velocity.sqrMagnitude > 0.0001f))
            {
                agent.isStopped = true;
                agent.ResetPath();
                agent.velocity = Vector3.zero;
            }
        }

        void OnPartSevered(DismembermentRegion region, DismembermentCause cause)
        {
            ApplyImpairment();
        }

        /// <summary>
        /// Scales speed, acceleration and turn rate by one factor taken from the base values. With
        /// base speed 3.5 and a multiplier of 0.5 the agent runs at 1.75. Without a dismemberment
        /// component the factor is 1.
        /// </summary>
        void ApplyImpairment()
        {
            if (!agent) return;
            float multiplier = dismemberment ? dismemberment.MovementMultiplier : 1f;
            agent.speed = baseSpeed * multiplier;
            agent.acceleration = baseAcceleration * multiplier;
            agent.angularSpeed = baseAngularSpeed * multiplier;
        }

        void Update()
        {
            // The using declaration keeps the profiler scope open through every early return
            // below.
            using var scope = InnProfiling.Navigation.Auto();

            if (isServer)
            {
                float speed = NavigationSpeed;
                // Sends every 0.1 seconds, or at once when the actor has just stopped, so clients
                // drop to zero without waiting for the next send.
                if (Time.time >= nextSpeedSend || speed <= 0.1f && locomotionSpeed.value > 0.1f)
                {
                    locomotionSpeed.value = speed;
                    nextSpeedSend = Time.time + 0.1f;
                }
            }
            else
            {
                displayedSpeed = SmoothPresentationSpeed(displayedSpeed, locomotionSpeed.value, Time.deltaTime);
            }

            // Dead or ragdolled actors skip all pose, seat and task work; the speed sync above
            // still runs, so clients see them at zero.
            if (health && health.IsDead || ragdoll && ragdoll.IsRagdolled)
                return;

            if (isServer && sleepingPose)
                UpdateSleepPose();

            if (isServer && offMeshSeat)
                UpdateSeat();

            // Reapplied every frame while bound, so nothing can restart the agent.
            if (isServer && restraint && restraint.FeetBound)
                OnRestraintChanged();

            if (!isServer || currentTask.value == ActorTaskType.None)
                return;

            switch (currentTask.value)
            {
                case ActorTaskType.Wait:
                case ActorTaskType.Sit:
                    // Sit shares Wait's timing, but until the actor is seated it is still walking
                    // and completes through CheckNavigation.
                    if (currentTask.value == ActorTaskType.Sit && !seated)
                    {
                        CheckNavigation(true);
                        return;
                    }

                    // A taskEndsAt of 0 marks an untimed wait or sit, which runs until cancelled.
                    if (taskEndsAt > 0f && Time.time >= taskEndsAt)
                    {
                        Finish(ActorTaskResult.Succeeded);
                        return;
                    }
                    break;
                case ActorTaskType.LookAt:
                    UpdateLookAt();
                    if (taskEndsAt > 0f && Time.time >= taskEndsAt)
                    {
                        Finish(ActorTaskResult.Succeeded);
                        return;
                    }
                    break;
                case ActorTaskType.Follow:
                    // A destroyed or missing target ends the follow as Failed.
                    if (!target)
                    {
                        Finish(ActorTaskResult.Failed);
                        return;
                    }

                    bool repath = ShouldRepath(Time.time, nextRepathAt);
                    if (repath)
                    {
                        nextRepathAt = Time.time + followRepathInterval;
                        boundedFollowDestination = target.position;
                        // For guests, GuestFollowBoundary writes the destination they may walk to
                        // in place of the raw target position.
                        if (guestFollower)
                            GuestFollowBoundary.RestrictDestination(
                                agent, target.position, followPath, out boundedFollowDestination);
                    }

                    Vector3 destination = boundedFollowDestination;
                    // Horizontal distance only, so height differences such as stairs do not start
                    // the actor moving.
                    float distance = Vector3.ProjectOnPlane(destination - transform.position, Vector3.up).magnitude;
                    bool hold = ShouldHoldFollowPosition(
                        distance,
                        followStoppingDistance,
                        followResumeDistance,
                        holdingFollowPosition);
                    // Within the stop distance the agent stops and clears its path once, then
                    // holds until the target moves beyond the resume distance. With the defaults
                    // 1.5 and 2 it stops at 1.4 m, keeps holding at 1.9 m and moves again at 2.1
                    // m.
                    if (hold)
                    {
                        if (!holdingFollowPosition)
                        {
                            agent.isStopped = true;
                            agent.ResetPath();
                        }

                        holdingFollowPosition = true;
                        // Progress time is refreshed so the stuck timer does not fire as soon as
                        // following resumes.
                        lastProgressAt = Time.time;
                        return;
                    }

                    holdingFollowPosition = false;
                    // A new path is requested only on re-path frames; a failed request ends the
                    // follow as Unreachable.
                    if (repath && !SetDestination(destination))
                        Finish(ActorTaskResult.Unreachable);
                    // Follow never completes on arrival; this only checks for an incomplete path
                    // or a stuck actor.
                    CheckNavigation(false);
                    return;
                default:
                    // GoTo, Flee and Leave complete once they arrive.
                    CheckNavigation(true);
                    break;
            }
        }

        /// <summary>
        /// No point is reserved here, so arriving simply succeeds.
        /// </summary>
        public bool ServerGoTo(Vector3 destination)
        {
            return StartNavigation(ActorTaskType.GoTo, destination, null);
        }

        /// <summary>
        /// Reserves the point and walks to its pose; on arrival the point must also be occupied, or
        /// the task fails.
        /// </summary>
        public bool ServerGoTo(PointOfInterest poi)
        {
            return StartPoiNavigation(ActorTaskType.GoTo, poi, 0f);
        }

        public bool ServerWait(float duration)
        {
            // A duration of 0 or less waits until the task is cancelled.
            if (!Begin(ActorTaskType.Wait)) return false;
            taskEndsAt = duration > 0f ? Time.time + duration : 0f;
            return true;
        }

        /// <summary>
        /// The duration clock starts only once the actor is seated, not when it starts walking.
        /// </summary>
        public bool ServerSit(PointOfInterest poi, float duration = 0f)
        {
            return StartPoiNavigation(ActorTaskType.Sit, poi, duration);
        }

        public bool ServerLookAt(Transform lookTarget, float duration = 0f)
        {
            // Begin runs before the null check, so a null target still cancels the previous task
            // before this one reports Failed.
            if (!Begin(ActorTaskType.LookAt)) return false;
            if (!lookTarget)
            {
                Finish(ActorTaskResult.Failed);
                return false;
            }

            target = lookTarget;
            lookPosition.value = lookTarget.position;
            taskEndsAt = duration > 0f ? Time.time + duration : 0f;
            return true;
        }

        /// <summary>
        /// Stopping distance is at least 0.25, and the resume distance is never below it: inputs of
        /// 0.1 and 0.2 become 0.25 and 0.25. A nextRepathAt of 0 forces a path on the first Update.
        /// </summary>
        public bool ServerFollow(Transform followTarget, float stoppingDistance = 1.5f, float resumeDistance = 2f)
        {
            if (!Begin(ActorTaskType.Follow)) return false;
            if (!followTarget)
            {
                Finish(ActorTaskResult.Failed);
                return false;
            }

            target = followTarget;
            followStoppingDistance = Mathf.Max(0.25f, stoppingDistance);
            followResumeDistance = Mathf.Max(followStoppingDistance, resumeDistance);
            holdingFollowPosition = false;
            nextRepathAt = 0f;
            return true;
        }

        /// <summary>
        /// Aims at least 1 m straight away from the threat on the horizontal plane and snaps that
        /// point to the NavMesh within at least 2 m. With the default of 6 it aims 6 m away and
        /// searches 6 m around that point.
        /// </summary>
        public bool ServerFlee(Transform threat, float distance = 6f)
        {
            if (!Begin(ActorTaskType.Flee)) return false;
            if (!threat)
            {
                Finish(ActorTaskResult.Failed);
                return false;
            }

            Vector3 away = CalculateFleeDirection(transform.position, threat.position, transform.forward);
            Vector3 destination = transform.position + away * Mathf.Max(1f, distance);
            if (!NavMesh.SamplePosition(destination, out NavMeshHit hit, Mathf.Max(2f, distance), NavMesh.AllAreas))
            {
                Finish(ActorTaskResult.Unreachable);
                return false;
            }

            if (!SetDestination(hit.position))
            {
                Finish(ActorTaskResult.Unreachable);
                return false;
            }

            return true;
        }

        public bool ServerLeave(PointOfInterestType exitType)
        {
            // The server check comes first because the exit lookup runs before Begin; a missing
            // exit then fails through StartPoiNavigation.
            if (!isServer) return false;
            PointOfInterest exit = PointOfInterest.FindNearestAvailable(exitType, transform.position);
            return StartPoiNavigation(ActorTaskType.Leave, exit, 0f);
        }

        public void ServerCancelTask()
        {
            // Idle actors raise no event.
            if (isServer && currentTask.value != ActorTaskType.None)
                Finish(ActorTaskResult.Cancelled);
        }

        private bool StartPoiNavigation(ActorTaskType task, PointOfInterest poi, float duration)
        {
            if (!Begin(task)) return false;
            // The point is reserved before its pose is read. If reserving fails, Finish releases
            // nothing; if reading the pose fails, Finish releases the reservation.
            if (!poi || !poi.TryReserve(this, out _))
            {
                Finish(ActorTaskResult.Failed);
                return false;
            }

            reservedPoi = poi;
            if (!poi.TryGetPose(this, out Pose pose))
            {
                Finish(ActorTaskResult.Failed);
                return false;
            }

            taskDuration = Mathf.Max(0f, duration);
            if (!SetDestination(pose.position))
            {
                Finish(ActorTaskResult.Unreachable);
                return false;
            }

            return true;
        }

        /// <summary>
        /// target is set after Begin because Begin clears it.
        /// </summary>
        private bool StartNavigation(ActorTaskType task, Vector3 destination, Transform followTarget)
        {
            if (!Begin(task)) return false;
            target = followTarget;
            if (!SetDestination(destination))
            {
                Finish(ActorTaskResult.Unreachable);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Shared gate for every task start. It refuses dead or client actors and a missing or
        /// disabled agent, and it refuses movement tasks while the feet are bound.
        /// </summary>
        private bool Begin(ActorTaskType task)
        {
            if (health && health.IsDead)
                return false;
            if (!isServer || !agent || !agent.enabled) return false;

            // Snaps an off-mesh agent back within 1 m, using this agent's type and area mask.
            // Snapping is skipped while the body is on a seat or in a sleep pose.
            if (!agent.isOnNavMesh && !offMeshSeat && !IsSleepPoseActive &&
                NavMesh.SamplePosition(transform.position, out NavMeshHit hit, 1f,
                    new NavMeshQueryFilter { agentTypeID = agent.agentTypeID, areaMask = agent.areaMask }))
                agent.Warp(hit.position);
            if (!agent.isOnNavMesh) return false;
            if (restraint && restraint.FeetBound && IsMovementTask(task)) return false;
            // The old task ends as Cancelled, raising TaskFinished and starting a stand-up if
            // seated, before the new task's state is written.
            if (currentTask.value != ActorTaskType.None) Finish(ActorTaskResult.Cancelled);

            currentTask.value = task;
            target = null;
            taskEndsAt = 0f;
            taskDuration = 0f;
            seated = false;
            seatedState.value = false;
            lastProgressAt = Time.time;
            lastRemainingDistance = float.PositiveInfinity;
            // Wait and LookAt hold the actor still; movement tasks unstop the agent in
            // SetDestination.
            agent.isStopped = task == ActorTaskType.Wait || task == ActorTaskType.LookAt;
            if (agent.isStopped)
                agent.ResetPath();
            return true;
        }

        public bool ServerEnterSleepPose(Transform sleepAnchor) =>
            ServerEnterSleepPose(sleepAnchor, null);

        /// <summary>
        /// Returns false with no anchor or while already in a sleep pose. Anchor and sit pose are
        /// assigned after BeginSleepPose, which clears them.
        /// </summary>
        public bool ServerEnterSleepPose(Transform sleepAnchor, Transform sitPose)
        {
            if (!isServer || !sleepAnchor || sleepingPose) return false;

            BeginSleepPose(SleepPoseKind.Bed);
            this.sleepAnchor = sleepAnchor;
            this.sleepSitPose = sitPose;
            return true;
        }

        Vector3 SitPosition => sleepSitPose ? sleepSitPose.position : wakePosition;
        Quaternion SitRotation => sleepSitPose ? sleepSitPose.rotation : wakeRotation;

        /// <summary>
        /// With collapseSeconds of 0 or less the body is placed at the target at once; otherwise
        /// UpdateCollapse animates the fall.
        /// </summary>
        public bool ServerEnterSleepPose(Vector3 position, Quaternion rotation, float collapseSeconds = 0f)
        {
            if (!isServer || sleepingPose) return false;

            BeginSleepPose(SleepPoseKind.Collapse);
            if (collapseSeconds <= 0f)
            {
                transform.SetPositionAndRotation(position, rotation);
                return true;
            }

            this.collapseSeconds = collapseSeconds;
            collapseStartedAt = Time.time;
            collapseTargetPosition = position;
            collapseTargetRotation = rotation;
            return true;
        }

        /// <summary>
        /// Sit and lie clip lengths in seconds; the bed transitions are timed to them.
        /// </summary>
        const float SeatAnimationSeconds = 2.233f;
        const float LieAnimationSeconds = 5.733f;
        float SleepTransitionTime => Time.time - sleepTransitionStartedAt;

        /// <summary>
        /// Common start for both sleep kinds. It cancels the task, jumps straight out of any seat
        /// so the wake pose is the standing spot, records that pose and switches the agent off.
        /// </summary>
        void BeginSleepPose(SleepPoseKind kind)
        {
            ServerCancelTask();
            LeaveSeat(true);
            wakePosition = transform.position;
            wakeRotation = transform.rotation;
            sleepAnchor = null;
            sleepSitPose = null;
            collapseSeconds = 0f;
            sleepingPose = true;
            sleepPoseKind.value = kind;
            wakingFromSleep.value = false;
            sleepTransitionStartedAt = Time.time;

            if (agent && agent.enabled)
                agent.enabled = false;
        }

        public bool IsInSleepPose => sleepingPose;
        public SleepPoseKind SleepPose => sleepPoseKind.value;

        /// <summary>
        /// Position and rotation both follow the tip angle as a fraction of the 90-degree rest. At
        /// progress 0.3 the tip is 8 degrees, so the body is about 9% of the way down.
        /// </summary>
        void UpdateCollapse()
        {
            float progress = Mathf.Clamp01((Time.time - collapseStartedAt) / collapseSeconds);
            float tip = CollapseTip(progress);
            Quaternion rotation = Quaternion.SlerpUnclamped(wakeRotation, collapseTargetRotation, tip / CollapseTipRest);
            Vector3 position = Vector3.Lerp(wakePosition, collapseTargetPosition, Mathf.Clamp01(tip / CollapseTipRest));
            transform.SetPositionAndRotation(position, rotation);

            // Thud at the foot of the curve, not when they start leaning.
            if (progress >= 1f)
            {
                // Snaps to the exact target, and zeroing collapseSeconds stops UpdateSleepPose
                // from calling this again.
                transform.SetPositionAndRotation(collapseTargetPosition, collapseTargetRotation);
                collapseSeconds = 0f;
                if (isServer)
                    PlayCollapseLandingObserversRpc(
                        collapseTargetPosition,
                        PlayerFootsteps.StandingOnGrass(collapseTargetPosition));
            }
        }

        /// <summary>
        /// runLocally makes the server play the landing sound as well as its observers.
        /// </summary>
        [ObserversRpc(runLocally: true)]
        void PlayCollapseLandingObserversRpc(Vector3 position, bool grass)
        {
            InnSounds.PlayAt(PlayerFootsteps.LandingSound(grass), position, 0.65f, 0.03f, 1f);
        }

        // Tip angles of the collapse: a small lean, then down to lying flat.
        const float CollapseTipPeak = 8f;
        const float CollapseTipRest = 90f;

        /// <summary>Pure and testable: the collapse's tip (degrees forward of
        /// vertical) at normalized time t. Piecewise because the two halves
        /// want different acceleration: a slump out of the back support, then
        /// a quick collapse to rest with a small knock on landing.</summary>
        public static float CollapseTip(float t)
        {
            // Worked values: t = 0.15 gives 8 x (1 - 0.25) = 6 degrees; t = 0.575 gives x = 0.5
            // and 8 + 82 x 0.25 = 28.5 degrees; t = 0.925 gives s = 0.5 and 90 - 4 x 1 x 0.5 = 88
            // degrees. The pieces meet at 8 and 90 degrees, and t = 1 ends at exactly 90.
            t = Mathf.Clamp01(t);
            if (t < 0.30f)
            {
                // Out of the support at the start of the motion: ease-out.
                float x = t / 0.30f;
                return CollapseTipPeak * (1f - (1f - x) * (1f - x));
            }
            if (t < 0.85f)
            {
                // A real drop: slow off the peak, accelerating into the floor.
                float x = (t - 0.30f) / 0.55f;
                return Mathf.Lerp(CollapseTipPeak, CollapseTipRest, x * x);
            }
            // Settle: a small knock and back.
            float s = (t - 0.85f) / (1f - 0.85f);
            return CollapseTipRest - 4f * Mathf.Sin(s * Mathf.PI) * (1f - s);
        }

        public void ServerExitSleepPose() => ServerExitSleepPose(false);

        /// <summary>
        /// Immediate exits and collapses snap back to the wake pose at once. A bed exit with an
        /// anchor animates sitting up and standing, which takes about 8 seconds. Repeated
        /// non-immediate calls while waking are ignored, and an immediate call cuts the animation
        /// short.
        /// </summary>
        public void ServerExitSleepPose(bool immediate)
        {
            // A dead actor stays where it lies.
            if (health && health.IsDead) return;
            if (!isServer || !sleepingPose || wakingFromSleep.value && !immediate) return;

            if (!immediate && sleepPoseKind.value == SleepPoseKind.Bed && sleepAnchor)
            {
                wakingFromSleep.value = true;
                // Restarting the clock makes UpdateSleepPose play the wake sequence from its
                // start.
                sleepTransitionStartedAt = Time.time;
            }
            else
            {
                transform.SetPositionAndRotation(wakePosition, wakeRotation);
                FinishSleepPose();
            }
        }

        void UpdateSleepPose()
        {
            // A collapse only animates while collapseSeconds is positive; after landing, the body
            // stays where it lies.
            if (sleepPoseKind.value == SleepPoseKind.Collapse)
            {
                if (collapseSeconds > 0f) UpdateCollapse();
                return;
            }

            // Every frame is a function of how long we have been transitioning.
            if (!sleepAnchor) return;
            float time = SleepTransitionTime;

            // Waking spends LieAnimationSeconds getting from the bed to the sit pose and
            // SeatAnimationSeconds getting from there to the wake spot: 5.733 + 2.233 = 7.966
            // seconds in all.
            if (wakingFromSleep.value)
            {
                // lying -> sitting up -> standing where they were.
                float up = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(time / LieAnimationSeconds));
                transform.SetPositionAndRotation(
                    Vector3.Lerp(sleepAnchor.position, SitPosition, up),
                    Quaternion.Slerp(sleepAnchor.rotation, SitRotation, up));
                if (time < LieAnimationSeconds) return;

                // Past the lie phase, the placement above is overwritten in the same frame by this
                // stand-up placement.
                float progress = Mathf.SmoothStep(0f, 1f,
                    Mathf.Clamp01((time - LieAnimationSeconds) / SeatAnimationSeconds));
                transform.SetPositionAndRotation(
                    Vector3.Lerp(SitPosition, wakePosition, progress),
                    Quaternion.Slerp(SitRotation, wakeRotation, progress));
                if (time < SeatAnimationSeconds + LieAnimationSeconds) return;

                transform.SetPositionAndRotation(wakePosition, wakeRotation);
                FinishSleepPose();
                return;
            }

            // Going to bed: sit first, then lie back.
            if (time < SeatAnimationSeconds)
            {
                // The glide onto the sit pose takes only SeatSettleSeconds (0.35 s); the actor
                // then holds it until the full 2.233 s sit clip has passed.
                float progress = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(time / SeatSettleSeconds));
                transform.SetPositionAndRotation(
                    Vector3.Lerp(wakePosition, SitPosition, progress),
                    Quaternion.Slerp(wakeRotation, SitRotation, progress));
                return;
            }

            // The actor then lies back onto the anchor over 5.733 s and rests there until woken.
            float lay = Mathf.SmoothStep(0f, 1f,
                Mathf.Clamp01((time - SeatAnimationSeconds) / LieAnimationSeconds));
            transform.SetPositionAndRotation(
                Vector3.Lerp(SitPosition, sleepAnchor.position, lay),
                Quaternion.Slerp(SitRotation, sleepAnchor.rotation, lay));
        }

        /// <summary>
        /// Ends either sleep kind. It clears the pose state, re-enables the agent, warps it to the
        /// wake pose, then reapplies bound feet so a tied actor stays stopped.
        /// </summary>
        void FinishSleepPose()
        {
            sleepingPose = false;
            sleepAnchor = null;
            sleepSitPose = null;
            collapseSeconds = 0f;
            sleepPoseKind.value = SleepPoseKind.None;
            wakingFromSleep.value = false;
            if (!agent) return;
            agent.enabled = true;
            if (!agent.isOnNavMesh) return;

            agent.Warp(wakePosition);
            OnRestraintChanged();
        }

        /// <summary>
        /// Wait and LookAt are not movement tasks, so an actor with bound feet can still do them.
        /// </summary>
        public static bool IsMovementTask(ActorTaskType task)
        {
            return task == ActorTaskType.GoTo || task == ActorTaskType.Sit ||
                   task == ActorTaskType.Follow || task == ActorTaskType.Flee ||
                   task == ActorTaskType.Leave;
        }

        /// <summary>
        /// Requests a path and, on success, unstops the agent and restarts progress tracking. Bound
        /// feet or an off-mesh agent make it fail.
        /// </summary>
        private bool SetDestination(Vector3 destination)
        {
            if (restraint && restraint.FeetBound) return false;
            if (!agent.isOnNavMesh || !agent.SetDestination(destination)) return false;
            agent.isStopped = false;
            lastProgressAt = Time.time;
            lastRemainingDistance = float.PositiveInfinity;
            return true;
        }

        /// <summary>
        /// Waits out a pending path and fails on a partial or invalid one. Otherwise it either
        /// completes on arrival or watches for progress.
        /// </summary>
        private void CheckNavigation(bool completeOnArrival)
        {
            if (agent.pathPending) return;

            if (agent.pathStatus != NavMeshPathStatus.PathComplete)
            {
                Finish(ActorTaskResult.Unreachable);
                return;
            }

            float remaining = agent.remainingDistance;
            float allowedArrivalDistance = currentTask.value == ActorTaskType.Sit
                ? Mathf.Max(arrivalThreshold, 0.5f)
                : arrivalThreshold;
            if (HasArrived(false, remaining, agent.stoppingDistance + allowedArrivalDistance))
            {
                if (!completeOnArrival) return;
                // Arriving at a point of interest also requires occupying it; losing the point
                // fails the task.
                if (reservedPoi && !reservedPoi.TryOccupy(this))
                {
                    Finish(ActorTaskResult.Failed);
                    return;
                }

                // Sit does not finish on arrival. The actor moves onto the pose off the mesh, and
                // the timed part of the task starts now.
                if (currentTask.value == ActorTaskType.Sit)
                {
                    reservedPoi.TryGetPose(this, out Pose pose);
                    agent.isStopped = true;
                    EnterSeat(pose);
                    seated = true;
                    seatedState.value = true;
                    taskEndsAt = taskDuration > 0f ? Time.time + taskDuration : 0f;
                    return;
                }

                Finish(ActorTaskResult.Succeeded);
                return;
            }

            // Progress means beating the best distance by more than 0.05: from 3.0, the next
            // counted reading must be below 2.95. Without that for stuckTimeout seconds, the task
            // ends as Unreachable.
            if (remaining + 0.05f < lastRemainingDistance)
            {
                lastRemainingDistance = remaining;
                lastProgressAt = Time.time;
            }
            else if (Time.time - lastProgressAt >= stuckTimeout)
            {
                Finish(ActorTaskResult.Unreachable);
            }
        }

        /// <summary>
        /// Hands the transform to UpdateSeat by turning off the agent's position and rotation
        /// updates; the agent itself stays enabled.
        /// </summary>
        private void EnterSeat(Pose pose)
        {
            seatReturnPosition = transform.position;
            seatFromPosition = transform.position;
            seatFromRotation = transform.rotation;
            seatPose = pose;
            seatStartedAt = Time.time;
            if (agent && agent.enabled)
            {
                agent.updatePosition = false;
                agent.updateRotation = false;
            }
            offMeshSeat = true;
        }

        void UpdateSeat()
        {
            if (!seatStandingUp)
            {
                // Rotation finishes within the first quarter of the transition, about 0.37 s of
                // 1.49 s, while the hips follow SeatHipsProgress.
                float progress = Mathf.Clamp01((Time.time - seatStartedAt) / SeatTransitionSeconds);
                transform.SetPositionAndRotation(
                    Vector3.Lerp(seatFromPosition, seatPose.position, SeatHipsProgress(progress)),
                    Quaternion.Slerp(seatFromRotation, seatPose.rotation, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(progress / .25f))));
                return;
            }

            // Standing mirrors the sit curve: at returnProgress 0 the body is on the seat, and at
            // 1 it is back at the return point.
            float returnProgress = Mathf.Clamp01((Time.time - seatStandStartedAt) / SeatTransitionSeconds);
            transform.position = Vector3.Lerp(
                seatPose.position,
                seatReturnPosition,
                1f - SeatHipsProgress(1f - returnProgress));
            // Keeps the agent from walking off during the stand-up, even if a path is active.
            if (agent && agent.enabled && agent.isOnNavMesh)
                agent.isStopped = true;
            if (returnProgress >= 1f)
                CompleteStand();
        }

        /// <summary>
        /// Pure: how far the body has moved onto the seat at a given
        /// normalized progress of the sit animation.
        /// </summary>
        public static float SeatHipsProgress(float clipProgress)
        {
            // The body stays put for the first 10% of the clip and is fully seated at 85%. For
            // example, 0.475 maps to 0.5 before smoothing and is still 0.5 after.
            return Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((clipProgress - .1f) / .75f));
        }

        /// <summary>
        /// A non-immediate call starts the stand-up animation once and lets UpdateSeat finish it;
        /// an immediate call jumps straight to the end.
        /// </summary>
        private void LeaveSeat(bool immediate = false)
        {
            if (!offMeshSeat) return;
            if (!immediate)
            {
                if (seatStandingUp) return;
                seatStandingUp = true;
                seatStandStartedAt = Time.time;
                return;
            }

            CompleteStand();
        }

        private void CompleteStand()
        {
            offMeshSeat = false;
            seatStandingUp = false;
            transform.position = seatReturnPosition;
            if (!agent || !agent.enabled) return;
            // Read before transform updates are switched back on, so an interrupted destination
            // can be requested again after the warp.
            Vector3? interruptedDestination = agent.hasPath || agent.pathPending ? agent.destination : null;
            agent.updatePosition = true;
            agent.updateRotation = true;
            if (!agent.isOnNavMesh) return;
            agent.Warp(seatReturnPosition);
            // Resumes only if a task is still running; a stand-up started by Finish finds None and
            // leaves the agent idle.
            if (interruptedDestination.HasValue && currentTask.value != ActorTaskType.None &&
                agent.SetDestination(interruptedDestination.Value))
                agent.isStopped = false;
        }

        /// <summary>
        /// Turns at the agent's angular speed in degrees per second, so at 120 and 60 fps the actor
        /// turns 2 degrees a frame. A target almost straight above or below gives no horizontal
        /// facing and is skipped.
        /// </summary>
        private void UpdateLookAt()
        {
            if (!target)
            {
                Finish(ActorTaskResult.Failed);
                return;
            }

            lookPosition.value = target.position;
            Vector3 flatDirection = Vector3.ProjectOnPlane(target.position - transform.position, Vector3.up);
            if (flatDirection.sqrMagnitude > 0.001f)
            {
                Quaternion targetRotation = Quaternion.LookRotation(flatDirection);
                transform.rotation = Quaternion.RotateTowards(
                    transform.rotation,
                    targetRotation,
                    agent.angularSpeed * Time.deltaTime);
            }
        }

        private void Finish(ActorTaskResult result)
        {
            // The ending task is captured before the state is cleared, so TaskFinished can report
            // it while handlers see an idle actor.
            ActorTaskType task = currentTask.value;
            if (agent && agent.enabled && agent.isOnNavMesh)
            {
                agent.isStopped = true;
                agent.ResetPath();
            }

            // Starts a gradual stand-up if seated; UpdateSeat keeps running it after the task is
            // gone.
            LeaveSeat(false);
            ReleasePoi();
            currentTask.value = ActorTaskType.None;
            seated = false;
            seatedState.value = false;
            holdingFollowPosition = false;
            target = null;
            lookPosition.value = Vector3.zero;
            TaskFinished?.Invoke(this, task, result);

            // The despawn comes after the event, so listeners still see the Leave succeed.
            if (task == ActorTaskType.Leave && result == ActorTaskResult.Succeeded && despawnOnLeave)
                Despawn();
        }

        private void ReleasePoi()
        {
            if (!reservedPoi) return;
            reservedPoi.Release(this);
            reservedPoi = null;
        }

        public static bool HasArrived(bool pathPending, float remainingDistance, float threshold)
        {
            // A negative threshold counts as 0.
            return !pathPending && remainingDistance <= Mathf.Max(0f, threshold);
        }

        public static bool ShouldRepath(float now, float nextAllowedTime)
        {
            return now >= nextAllowedTime;
        }

        public static bool ShouldHoldFollowPosition(
            float distance,
            float stoppingDistance,
            float resumeDistance,
            bool alreadyHolding)
        {
            // The resume distance is raised to at least the stop distance, so the two thresholds
            // can never invert.
            float stop = Mathf.Max(0f, stoppingDistance);
            float resume = Mathf.Max(stop, resumeDistance);
            return distance <= (alreadyHolding ? resume : stop);
        }

        public static Vector3 CalculateFleeDirection(Vector3 actor, Vector3 threat, Vector3 fallback)
        {
            // With the actor at the origin and the threat at (3, 1, 4), the direction is (-3, 0,
            // -4), normalized to (-0.6, 0, -0.8). If the two coincide horizontally, the flattened
            // fallback is used, and if that is also nearly zero the result is world forward.
            Vector3 direction = Vector3.ProjectOnPlane(actor - threat, Vector3.up);
            if (direction.sqrMagnitude < 0.001f)
                direction = Vector3.ProjectOnPlane(fallback, Vector3.up);
            return direction.sqrMagnitude < 0.001f ? Vector3.forward : direction.normalized;
        }
    }
}
