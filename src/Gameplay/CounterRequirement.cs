using PurrNet;
using UnityEngine;

namespace Gameplay
{
    /// <summary>
    /// Numeric condition against a live ObjectiveCounter, compared with a target using
    /// the configured comparison. Progress is the counter's share of the target.
    /// </summary>
    public sealed class CounterRequirement : ObjectiveRequirement
    {
        [SerializeField]
        private ObjectiveCounter counter;
        [SerializeField]
        private float target = 1f;
        [SerializeField]
        private NumericComparison comparison;

        public override RequirementResult Evaluate(RunController run)
        {
            // Without a counter the requirement stays pending; it never reports Failed, even when
            // the comparison is false.
            if (!counter || !Compare(counter.Value, target, comparison))
            {
                return RequirementResult.Pending;
            }
            return RequirementResult.Met;
        }

        /// <summary>
        /// A target of zero or below reports no progress, which also avoids dividing by zero; e.g.
        /// value 3 of target 4 gives 0.75.
        /// </summary>
        public override float Progress => counter && target > 0f ? Mathf.Clamp01(counter.Value / target) : 0f;

        public override void ServerResetRequirement(RunController run)
        {
            if (isServer && counter) counter.ServerSet(0f);
        }
    }
}
