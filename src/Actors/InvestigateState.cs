using UnityEngine;

namespace Actors
{
    /// <summary>
    /// Walk toward whatever the blackboard currently says is worth looking at, then look at it.
    /// Nothing here produces that destination: <c>ActorBlackboard</c> is just the mailbox.
    /// </summary>
    public class InvestigateState : ActorState
    {
        /// <summary>
        /// The value is 0.2 by default, below the flee threshold. A moderately aware actor
        /// investigates, and a highly aware one may flee instead, depending on state priority.
        /// </summary>
        [Tooltip("Awareness below which something is not worth walking over to look at.")]
        [SerializeField, Range(0f, 1f)] float awarenessThreshold = 0.2f;
        [SerializeField, Min(0f)] float lookSeconds = 1.5f;

        bool arrived;

        public override bool WantsControl(ActorBrain brain) => brain.Blackboard
            && brain.Blackboard.LastInterestingPosition.HasValue
            && brain.Blackboard.Awareness >= awarenessThreshold;

        public override void OnEnter(ActorBrain brain)
        {
            // Reset on entry so a second visit to this state looks again instead of treating the
            // first arrival as done.
            arrived = false;
            if (brain.Blackboard?.LastInterestingPosition is Vector3 position) brain.Actor?.ServerGoTo(position);
        }
        public override void OnTaskFinished(ActorBrain brain, ActorTaskType task, ActorTaskResult result)
        {
            if (task != ActorTaskType.GoTo) return;
            // A failed or cancelled walk clears the interest. Otherwise WantsControl would keep
            // selecting this state for a point it cannot reach.
            if (result != ActorTaskResult.Succeeded)
            {
                // Could not reach it - give up on this one rather than retrying every tick.
                brain.Blackboard?.ClearInterest();
                return;
            }
            // The flag makes the look happen once per entry, even if another GoTo completion
            // arrives.
            if (arrived) return;
            arrived = true;
            if (brain.Blackboard?.LastInterestingPosition is Vector3 position)
            {
                // A disposable focus object, destroyed shortly after the look has ended.
                var focus = new GameObject("look").transform;
                focus.position = position;
                brain.Actor?.ServerLookAt(focus, lookSeconds);
                // The focus object outlives the look by one second, so for a 1.5 s look it is
                // destroyed after 2.5 s.
                global::PurrNet.UnityProxy.Destroy(focus.gameObject, lookSeconds + 1f);
            }
            // Clearing interest makes WantsControl false, so the brain can hand control to another
            // state.
            brain.Blackboard?.ClearInterest();
        }
        public override void OnExit(ActorBrain brain) => arrived = false;
    }
}
