using PurrNet;
using UnityEngine;

namespace Gameplay
{
    /// <summary>
    /// One condition an objective waits on, placed in the scene beside what it watches
    /// (a counter, a socket, the phase timer). Only the server evaluates it; an Objective
    /// replicates the result. Resets and quota period advances come from the
    /// ObjectiveController and are forwarded by composites to their children.
    /// </summary>
    public abstract class ObjectiveRequirement : NetworkBehaviour
    {
        /// <summary>How far the condition is from being met, 0..1, for the HUD.</summary>
        public virtual float Progress => 0f;

        public abstract RequirementResult Evaluate(RunController run);

        /// <summary>Server-only: returns the requirement to its start-of-run state.</summary>
        public virtual void ServerResetRequirement(RunController run) { }

        /// <summary>Server-only: moves a periodic requirement (a quota) on to its next period.</summary>
        public virtual void ServerAdvancePeriod(RunController run) { }

        /// <summary>
        /// AtLeast and AtMost are inclusive, Greater and Less strict. Equal allows float noise
        /// (Mathf.Approximately), because counters are floats fed by sums.
        /// </summary>
        protected static bool Compare(float value, float target, NumericComparison comparison) => comparison switch
        {
            NumericComparison.AtLeast => value >= target,
            NumericComparison.AtMost => value <= target,
            NumericComparison.Equal => Mathf.Approximately(value, target),
            NumericComparison.Greater => value > target,
            NumericComparison.Less => value < target,
            _ => false,
        };
    }
}
