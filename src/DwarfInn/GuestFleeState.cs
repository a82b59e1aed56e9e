using UnityEngine;
using UnityEngine.AI;

namespace DwarfInn
{
    using Actors;
    using Physical;

    // A guest's run for the border once a crime has been confirmed. The sober lifecycle cannot be the owner any
    // longer: this state takes over as soon as the guest knows too much.
    public sealed class GuestFleeState : FleeState
    {
        [SerializeField] private GuestKnowledge knowledge;
        [SerializeField] private GuestActor guest;
        [Tooltip("Seconds before trying again when the way out could not be reached.")]
        [SerializeField, Min(0.1f)] private float retrySeconds = 1.5f;

        [Tooltip("Where the way out is. The same exit the ordinary lifecycle uses to send guests home.")]
        [SerializeField] private PointOfInterestType exitType;

        private float retryAt;

        // When this guest was first held up by someone in the way, or -1 while there is nobody in the way.
        private float blockedSince = -1f;
        private float nextSlapAt;

        private void Awake()
        {
            if (!knowledge) knowledge = GetComponent<GuestKnowledge>();
            if (!guest) guest = GetComponent<GuestActor>();
        }

        public override bool WantsControl(ActorBrain brain) => knowledge && knowledge.HasConfirmedCrime;

        public override void OnEnter(ActorBrain brain)
        {
            retryAt = 0f;
            // A fleeing guest stops following anyone and gives up their stay: the offer's claim on the room must not
            // outlive the guest it belonged to, or a new arrival at the desk reads it as still occupied.
            if (guest)
            {
                guest.ServerStopFollowing();
                guest.ServerAbandon();
                GuestOffer offer = guest.GetComponent<GuestOffer>();
                if (offer) offer.ServerClose();
            }
            Run(brain);
        }

        public override void OnTaskFinished(ActorBrain brain, ActorTaskType task, ActorTaskResult result)
        {
            if (task != ActorTaskType.GoTo) return;
            if (result != ActorTaskResult.Succeeded) retryAt = Time.time + retrySeconds;
        }

        public override void OnTick(ActorBrain brain, float deltaTime)
        {
            // A player standing in the runner's way for long enough is knocked aside.
            if (brain.Actor && knowledge && knowledge.HasConfirmedCrime && Time.time >= nextSlapAt)
            {
                NavMeshAgent mover = GetComponent<NavMeshAgent>();
                Vector3 heading = mover && mover.enabled ? mover.desiredVelocity : Vector3.zero;
                Player.NetworkPlayer victim = null;
                // Below 0.2 m/s of desired speed there is no meaningful heading, so no one counts
                // as blocking.
                if (heading.sqrMagnitude > 0.04f)
                {
                    foreach (Player.NetworkPlayer player in Player.NetworkPlayer.LivePlayers)
                    {
                        if (!player || player.IsDead || player.IsSleeping) continue;
                        Vector3 to = player.transform.position - transform.position;
                        to.y = 0f;
                        // The blocker must be within 0.85 m on the flat and no more than 60
                        // degrees off the heading (a dot of 0.5 or more).
                        if (to.sqrMagnitude > 0.85f * 0.85f || Vector3.Dot(heading.normalized, to.normalized) < 0.5f)
                            continue;
                        victim = player;
                        break;
                    }
                }
                if (victim)
                {
                    if (blockedSince < 0f) blockedSince = Time.time;
                    // The player must stay in the way for 0.35 s before being knocked, so a brush
                    // in passing does nothing.
                    if (Time.time - blockedSince >= 0.35f)
                    {
                        // The push is along the heading at a strength of 4. A player without a
                        // ragdoll is skipped, but the cooldown still starts.
                        victim.GetComponent<NetworkRagdoll>()?.ServerKnockDown(heading.normalized * 4f, false);
                        nextSlapAt = Time.time + 2f;
                        blockedSince = -1f;
                    }
                }
                else blockedSince = -1f;
            }
            // An idle actor is sent for the way out again once the retry delay has passed.
            if (brain.Actor && brain.Actor.CurrentTask == ActorTaskType.None && retryAt <= 0f)
                retryAt = Time.time + retrySeconds;
            if (retryAt <= 0f || Time.time < retryAt) return;
            retryAt = 0f;
            Run(brain);
        }

        public override void OnExit(ActorBrain brain) => retryAt = 0f;

        private void Run(ActorBrain brain)
        {
            WitnessEscape escape = FindFirstObjectByType<WitnessEscape>();
            NavMeshAgent agent = GetComponent<NavMeshAgent>();
            if (escape && brain.Actor && agent && agent.enabled &&
                NavMesh.SamplePosition(escape.EscapeDestination, out NavMeshHit hit, 1.25f,
                    new NavMeshQueryFilter { agentTypeID = agent.agentTypeID, areaMask = agent.areaMask }) &&
                brain.Actor.ServerGoTo(hit.position))
            {
                return;
            }
            retryAt = Time.time + retrySeconds;
        }
    }
}
