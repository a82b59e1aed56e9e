/*
 * A brain state that takes control while the guest's knowledge is Investigating and holds a
 * suspicious position. On entry it picks a spot near the noise, walks to the nearest point the
 * navmesh can reach, and settles once walking ends: on a finished GoTo, after a 10-second approach
 * limit, or at once if there is no path. Settling makes the guest look at the source for a dwell
 * time, and ServerDistract can lengthen that dwell up to a cap. When the dwell runs out, OnTick
 * calms the knowledge, which ends WantsControl. OnExit releases the reserved spot and the look
 * target.
 */
using PurrNet;
using UnityEngine;
using UnityEngine.AI;

namespace DwarfInn
{
    public sealed class GuestInvestigateState : Actors.InvestigateState
    {
        [Tooltip("How long to stand and look before concluding there was nothing to it.")]
        [SerializeField, HideInInspector, Min(0)] private float dwellSeconds = 5f;
        [Tooltip("How long to keep watching a noise they cannot get to before giving up on it.")]
        [SerializeField, HideInInspector, Min(0)] private float giveUpSeconds = 10f;
        [Tooltip("How far round the source guests spread out, so a crowd drawn by one sound does not pile up.")]
        [SerializeField, Min(0.5f)] private float gatherRadius = 3f;
        [Tooltip("How much longer a guest takes over this when somebody jumps about or barges into them.")]
        [SerializeField, HideInInspector, Min(0)] private float distractionSeconds = 2f;

        [SerializeField] private GuestKnowledge knowledge;
        [SerializeField] private GuestActor guest;

        /// <summary>
        /// Created on first use in TryReach and reused for every path calculation after that.
        /// </summary>
        private NavMeshPath path;
        /// <summary>
        /// A scene object placed at the source, so ServerLookAt has a Transform to face. It is
        /// created on demand and destroyed in OnExit or OnDestroy.
        /// </summary>
        private Transform lookTarget;

        private Vector3 source;
        private float dwellEndsAt;
        /// <summary>
        /// Deadline for the walk, set 10 seconds after entry whatever the distance.
        /// </summary>
        private float approachEndsAt;
        /// <summary>
        /// -1 means no distraction yet in this investigation. It is reset on entry and exit.
        /// </summary>
        private float firstDistractionAt;
        /// <summary>
        /// Dwell end captured at the first distraction; the distraction cap counts from here.
        /// </summary>
        private float dwellEndAtFirstDistraction;
        /// <summary>
        /// True once standing and looking. It keeps Settle from running twice and gates the dwell
        /// countdown.
        /// </summary>
        private bool settled;
        /// <summary>
        /// Set when the path was only partial, so arriving at its end does not count as reaching
        /// the source.
        /// </summary>
        private bool approachOnly;

        void Awake()
        {
            if (!knowledge) knowledge = GetComponent<GuestKnowledge>();
            if (!guest) guest = GetComponent<GuestActor>();
        }

        public override bool WantsControl(Actors.ActorBrain brain)
        {
            // Needs both the Investigating state and a position; ServerCalmDown clears both, which
            // hands control back.
            return knowledge && knowledge.State == KnowledgeState.Investigating &&
                   knowledge.LastSuspiciousPosition.HasValue;
        }

        public override void OnEnter(Actors.ActorBrain brain)
        {
            settled = false;
            approachOnly = false;
            dwellEndsAt = 0f;
            approachEndsAt = Time.time + 10f;
            firstDistractionAt = -1f;

            // Returns without settling if the position has gone or there is no actor. With an
            // actor, OnTick's timeout or task check can still settle later.
            if (knowledge.LastSuspiciousPosition is not Vector3 noise || !brain.Actor) return;

            source = noise;

            if (guest) guest.ServerLeftBed();

            // The goal is a free spot within gatherRadius of the noise if GuestSpots finds one,
            // otherwise the noise itself.
            Vector3 goal = GuestSpots.TryPickNear(noise, guest, gatherRadius, out Vector3 spot, 1.4f)
                ? spot
                : noise;

            // Reach at least the nearest point the navmesh has.
            if (TryReach(brain.Actor.transform.position, goal, out Vector3 reachable, out bool complete) &&
                brain.Actor.ServerGoTo(reachable))
            {
                // A partial path still walks as far as possible, but the GoTo's later success will
                // give the give-up dwell, not the normal one.
                approachOnly = !complete;
                return;
            }

            // Nothing to walk to: stand here and look the way they heard it.
            Settle(brain, reachedIt: false);
        }

        public override void OnTaskFinished(Actors.ActorBrain brain, Actors.ActorTaskType task,
            Actors.ActorTaskResult result)
        {
            // Only GoTo results matter, and only the first one before settling.
            if (task != Actors.ActorTaskType.GoTo || settled) return;

            // Counts as reached only when the GoTo succeeded on a complete path. With defaults,
            // success on a partial path gives 10 s of looking instead of 5 s.
            Settle(brain, reachedIt: result == Actors.ActorTaskResult.Succeeded && !approachOnly);
        }

        public override void OnTick(Actors.ActorBrain brain, float deltaTime)
        {
            if (!settled && brain.Actor)
            {
                // Also catches the GoTo being replaced or ending without a result reaching
                // OnTaskFinished.
                bool finished = Time.time >= approachEndsAt ||
                                brain.Actor.CurrentTask != Actors.ActorTaskType.GoTo;

                if (finished) Settle(brain, reachedIt: false);
            }

            if (!settled) return;
            // 0 means no dwell is pending. A zero-length dwell still sets the end to the current
            // time, so it calms down on the next tick.
            if (dwellEndsAt <= 0f || Time.time < dwellEndsAt) return;

            // Standing somewhere and having found nothing is the answer. Without
            // this a guest who never gets near the source stays wound up forever.
            dwellEndsAt = 0f;
            // The end was zeroed just above, so this runs once per settle. It does nothing once a
            // crime is confirmed.
            knowledge.ServerCalmDown();
        }

        public override void OnExit(Actors.ActorBrain brain)
        {
            // approachOnly and approachEndsAt are left as they are; OnEnter resets them.
            settled = false;
            dwellEndsAt = 0f;
            firstDistractionAt = -1f;
            // Frees the spot reserved by TryPickNear, so other guests can gather there.
            GuestSpots.Release(guest);

            // LookTarget builds a new one on the next use.
            if (lookTarget) UnityProxy.Destroy(lookTarget.gameObject);
        }

        private void Settle(Actors.ActorBrain brain, bool reachedIt)
        {
            settled = true;

            // Config values win over the serialized fields whenever the guest has a
            // BehaviorConfig.
            GuestBehaviorConfig config = guest ? guest.BehaviorConfig : null;
            float dwell = DwellSeconds(
                reachedIt,
                config ? config.InvestigationDwellSeconds : dwellSeconds,
                config ? config.InvestigationGiveUpSeconds : giveUpSeconds);
            // Example: reached, with a 5 s dwell at time 30, gives an end of 35. Not reached, with
            // 10 s, gives 40.
            dwellEndsAt = Time.time + dwell;

            // A zero dwell skips the look but still counts as settled.
            if (brain.Actor && dwell > 0f)
                brain.Actor.ServerLookAt(LookTarget(source), dwell);
        }

        /// <summary>
        /// Somebody jumping about or barging into the guest makes them take
        /// longer over looking.
        /// </summary>
        public bool ServerDistract(Actors.ActorBrain brain)
        {
            // Same source as the DistractionSeconds property.
            float extra = guest && guest.BehaviorConfig
                ? guest.BehaviorConfig.DistractionSeconds
                : distractionSeconds;
            // False when distraction adds nothing or there is no actor to act on.
            if (extra <= 0f || brain == null || !brain.Actor) return false;

            // A guest still walking settles as not having reached the source, so the give-up dwell
            // applies before the extension.
            if (!settled) Settle(brain, reachedIt: false);

            // A dwell already spent and zeroed in OnTick is not reopened.
            if (dwellEndsAt <= 0f) return false;

            // The cap counts from the dwell end as it stood at the first distraction in this
            // investigation, not from each new one.
            if (firstDistractionAt < 0f)
            {
                firstDistractionAt = Time.time;
                // Uses the later of the end and now, so an end already in the past does not pull
                // the cap earlier.
                dwellEndAtFirstDistraction = Mathf.Max(dwellEndsAt, Time.time);
            }

            // Capped, so repeated distraction cannot postpone the answer forever.
            dwellEndsAt = Mathf.Min(
                DelayedDwellEnd(dwellEndsAt, Time.time, extra),
                dwellEndAtFirstDistraction + MaximumDistractionExtension);

            // Example: now 20, end 25, extra 2 gives 27, and the cap is 25 + 10 = 35. Each further
            // distraction adds 2 to the later of end and now until 35, so remaining here is 7.
            float remaining = dwellEndsAt - Time.time;
            // Looking again for the whole remaining time keeps the gaze as long as the new dwell.
            if (brain != null && brain.Actor && remaining > 0f)
                brain.Actor.ServerLookAt(LookTarget(source), remaining);

            // True even when the cap left the end unchanged.
            return true;
        }

        public static float DelayedDwellEnd(float dwellEndsAt, float now, float extraSeconds)
        {
            // Extends from the later of the old end and now; a negative extra counts as 0.
            // Example: end 12, now 15, extra 2 gives 17.
            return Mathf.Max(dwellEndsAt, now) + Mathf.Max(0f, extraSeconds);
        }

        public static float BoundedDistractionEnd(float dwellEnd, float now, float extra, float first)
        {
            // The same capped rule ServerDistract applies, with first as the dwell end at the
            // first distraction.
            return Mathf.Min(DelayedDwellEnd(dwellEnd, now, extra), first + MaximumDistractionExtension);
        }

        public float DistractionSeconds =>
            guest && guest.BehaviorConfig ? guest.BehaviorConfig.DistractionSeconds : distractionSeconds;

        /// <summary>
        /// Upper limit, in seconds, on how far distractions can push the dwell past its
        /// first-distraction end.
        /// </summary>
        private const float MaximumDistractionExtension = 10f;

        private bool TryReach(Vector3 from, Vector3 goal, out Vector3 reachable, out bool complete)
        {
            // Defaults returned on failure: the raw goal, not complete.
            reachable = goal;
            complete = false;

            path ??= new NavMeshPath();

            // Snaps the goal onto the navmesh if one lies within 2 units; otherwise the raw goal
            // is used.
            if (NavMesh.SamplePosition(goal, out NavMeshHit hit, 2f, NavMesh.AllAreas))
                goal = hit.position;

            // No path, or a path without corners, means nothing to walk to, and the caller settles
            // in place.
            if (!NavMesh.CalculatePath(from, goal, NavMesh.AllAreas, path) || path.corners.Length == 0)
                return false;

            complete = path.status == NavMeshPathStatus.PathComplete;
            // The last corner is the path's end. On a partial path it is the closest point the
            // navmesh reaches.
            reachable = path.corners[^1];
            return true;
        }

        public static float DwellSeconds(bool reachedTarget, float dwell, float giveUp)
        {
            // Negative durations from config are clamped to 0.
            return Mathf.Max(0f, reachedTarget ? dwell : giveUp);
        }

        private Transform LookTarget(Vector3 position)
        {
            if (!lookTarget)
                lookTarget = new GameObject(name + " look").transform;

            lookTarget.position = position;
            return lookTarget;
        }

        private void OnDestroy()
        {
            // Keeps the look target from outliving the guest if it is destroyed while this state
            // is active.
            if (lookTarget) UnityProxy.Destroy(lookTarget.gameObject);
        }
    }
}
