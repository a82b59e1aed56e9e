/*
 * Base for actor behaviours that compete for control. Each state bids through WantsControl, and
 * Priority settles conflicts. The virtual hooks receive the brain on entry, on each tick with its
 * time step, on exit, on perception observations and on finished tasks.
 */
using UnityEngine;
using UnityEngine.AI;
using Perception;

namespace Actors
{
    [RequireComponent(typeof(BasicActor))]
    public abstract class ActorState : MonoBehaviour
    {
        [Tooltip("Higher wins when several states want control at once. The shipped states use 0 for ordinary business, 10 to investigate, 20 to flee and 100 for incapacitated.")]
        [SerializeField] private int priority;
        public int Priority => priority;
        public abstract bool WantsControl(ActorBrain brain);
        public virtual void OnEnter(ActorBrain brain) { }
        public virtual void OnTick(ActorBrain brain, float deltaTime) { }
        public virtual void OnExit(ActorBrain brain) { }
        public virtual void OnObserved(ActorBrain brain, PerceptionObservation observation) { }
        public virtual void OnTaskFinished(ActorBrain brain, ActorTaskType task, ActorTaskResult result) { }
    }
}
