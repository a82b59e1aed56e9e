using UnityEngine;

namespace Actors
{
    /// <summary>
    /// Runs from the most recent threat, while the blackboard is still aware enough of it.
    /// That is "my senses recorded something recently", not necessarily anything I can currently
    /// see. There is no separate "still threatened right now" check: this state hands back once
    /// awareness drops below the threshold or nothing is recorded any more.
    /// </summary>
    public class FleeState : ActorState
    {
        /// <summary>
        /// Awareness has to reach this value before fleeing starts, and falling below it ends the
        /// flee. Central tuning overrides it when it supplies values.
        /// </summary>
        [SerializeField, Range(0f, 1f)] float awarenessThreshold = 0.75f;
        [SerializeField, Min(1f)] float fleeDistance = 8f;

        Transform threat;
        // Centrally tuned values take precedence over the serialized ones. The component reference
        // is resolved lazily and cached, so WantsControl can call this cheaply.
        IActorBehaviorTuning centralTuning;

        /// <summary>
        /// Both out values always come from the same source: either central tuning, or the two
        /// serialized fields. They are never mixed.
        /// </summary>
        void EffectiveTuning(out float threshold, out float distance)
        {
            if (centralTuning == null) centralTuning = GetComponent<IActorBehaviorTuning>();
            if (centralTuning != null && centralTuning.TryGetFleeTuning(out threshold, out distance)) return;
            threshold = awarenessThreshold;
            distance = fleeDistance;
        }

        public override bool WantsControl(ActorBrain brain)
        {
            // This local shadows the serialized field, so the check below uses the effective
            // threshold.
            EffectiveTuning(out float awarenessThreshold, out _);
            // Fleeing needs a recorded event with a living source object. A destroyed source
            // compares false through Unity's object equality, so it ends the flee.
            return brain.Blackboard && brain.Blackboard.Awareness >= awarenessThreshold
                && brain.Blackboard.MostRecent.HasValue
                && brain.Blackboard.MostRecent.Value.Source;
        }
        public override void OnEnter(ActorBrain brain)
        {
            var source = brain.Blackboard?.MostRecent?.Source;
            // Without a source there is nothing to flee from, so no task is issued. The state then
            // idles until the brain re-evaluates.
            if (!source) return;
            threat = source.transform;
            EffectiveTuning(out _, out float fleeDistance);
            brain.Actor?.ServerFlee(threat, fleeDistance);
        }
        /// <summary>
        /// Every completed or failed flee leg starts a new one away from the same threat. Distance
        /// is re-read each time, so a tuning change applies to the next leg.
        /// </summary>
        public override void OnTaskFinished(ActorBrain brain, ActorTaskType task, ActorTaskResult result)
        {
            // Keep running until the threat is no longer worth fleeing from
            // or a higher-priority state takes over (e.g. being incapacitated).
            if (task == ActorTaskType.Flee && threat && WantsControl(brain))
            {
                EffectiveTuning(out _, out float fleeDistance);
                brain.Actor?.ServerFlee(threat, fleeDistance);
            }
        }
        /// <summary>
        /// Clearing the threat stops a late flee completion after exit from issuing another leg.
        /// </summary>
        public override void OnExit(ActorBrain brain) => threat = null;
    }
}
