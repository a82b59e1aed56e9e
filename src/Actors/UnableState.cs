using Physical;

namespace Actors
{
    /// <summary>
    /// Being knocked down, or dead outright, means not getting to do anything of your own.
    /// The current task is cancelled on entry; control is handed back once the body is neither
    /// dead nor ragdolled.
    /// </summary>
    public class UnableState : ActorState
    {
        public override bool WantsControl(ActorBrain brain)
        {
            // Death takes precedence whatever the ragdoll state is, even if the ragdoll is not
            // present.
            if (brain.Health && brain.Health.IsDead) return true;
            return brain.Actor
                && brain.Actor.GetComponent<NetworkRagdoll>() is { IsRagdolled: true };
        }
        /// <summary>
        /// Cancelling on entry stops any walk or flee already in progress while the body is down.
        /// </summary>
        public override void OnEnter(ActorBrain brain) => brain.Actor?.ServerCancelTask();
    }
}
