/*
 * Fallback actor state that always claims control and, if an idle post is assigned, sends the
 * actor there on entry and whenever a task finishes with the actor left idle.
 */
using UnityEngine;

namespace Actors
{
    public class NormalServiceState : ActorState
    {
        [Tooltip("Where to go when idle, if anywhere. Leave empty and this state does nothing at all, " +
                     "which is usually right: Wanderer already handles roaming, and real routines are " +
                     "game-specific. This exists to be the priority-0 floor, not to prescribe behaviour.")]
        [SerializeField] PointOfInterest idlePost;

        public override bool WantsControl(ActorBrain brain) => true;
        public override void OnEnter(ActorBrain brain) => GoToPost(brain);
        public override void OnTaskFinished(ActorBrain brain, ActorTaskType task, ActorTaskResult result)
        {
            // Acting only when no task is current keeps this from overriding a task that something
            // else has already started.
            if (brain.Actor && brain.Actor.CurrentTask == ActorTaskType.None) GoToPost(brain);
        }
        void GoToPost(ActorBrain brain)
        {
            if (idlePost && brain.Actor) brain.Actor.ServerGoTo(idlePost);
        }
    }
}
