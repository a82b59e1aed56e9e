using System.Collections.Generic;
using PurrNet;
using UnityEngine;

namespace Gameplay
{
    /// <summary>
    /// Boolean combinator: all children true (All), any true (Any), or its single child
    /// negated (Not). Children are serialized references to other objective assets.
    /// </summary>
    public sealed class CompositeRequirement : ObjectiveRequirement
    {
        /// <summary>Truth of a composite over already-evaluated children. All fails as soon
        /// as any child fails; Not swaps Met and Failed of its first child.</summary>
        public static RequirementResult Evaluate<T>(CompositeRequirementMode mode, IReadOnlyList<T> children,
            System.Func<T, RequirementResult> evaluate)
        {
            // No children means the composite can never decide, so it stays pending.
            if (children == null || children.Count == 0)
            {
                return RequirementResult.Pending;
            }
            // Not uses only the first child; the others are ignored.
            if (mode == CompositeRequirementMode.Not)
            {
                return evaluate(children[0]) switch
                {
                    RequirementResult.Failed => RequirementResult.Met,
                    RequirementResult.Met => RequirementResult.Failed,
                    _ => RequirementResult.Pending
                };
            }
            var anyMet = false;
            var anyPending = false;
            foreach (var child in children)
            {
                var result = evaluate(child);
                if (result == RequirementResult.Met)
                {
                    anyMet = true;
                }
                else if (result == RequirementResult.Pending)
                {
                    anyPending = true;
                }
                else if (mode == CompositeRequirementMode.All)
                {
                    return RequirementResult.Failed;
                }
            }
            if (mode == CompositeRequirementMode.All)
            {
                return anyPending ? RequirementResult.Pending : RequirementResult.Met;
            }
            // Any is met by one met child even when others are still pending.
            if (anyMet)
            {
                return RequirementResult.Met;
            }
            return anyPending ? RequirementResult.Pending : RequirementResult.Failed;
        }

        /// <summary>Any reports the best child's progress since one child can satisfy it;
        /// All reports the average over all children; Not inverts its first child.</summary>
        public override float Progress
        {
            get
            {
                // Unlike Evaluate, this reads children without a null check on the list itself.
                if (children.Count == 0)
                {
                    return 0f;
                }
                if (mode == CompositeRequirementMode.Not)
                {
                    // A null first child under Not reports no progress.
                    return children[0] ? 1f - children[0].Progress : 0f;
                }
                var combined = 0f;
                foreach (var child in children)
                {
                    // Null children add nothing but still count in the All divisor, lowering the
                    // average.
                    if (!child)
                    {
                        continue;
                    }
                    if (mode == CompositeRequirementMode.Any)
                    {
                        combined = Mathf.Max(combined, child.Progress);
                    }
                    else
                    {
                        combined += child.Progress;
                    }
                }
                // The sum is only used for All; Any already holds the largest child value.
                return mode == CompositeRequirementMode.All ? Mathf.Clamp01(combined / children.Count) : combined;
            }
        }

        public override RequirementResult Evaluate(RunController run)
        {
            // Unassigned children count as pending, so All cannot be met while one is missing.
            return Evaluate(mode, children, child => child ? child.Evaluate(run) : RequirementResult.Pending);
        }

        public override void ServerResetRequirement(RunController run)
        {
            foreach (var child in children)
            {
                // Child resets forward to every assigned child so nested composites reset
                // recursively.
                child?.ServerResetRequirement(run);
            }
        }

        public override void ServerAdvancePeriod(RunController run)
        {
            foreach (var child in children)
            {
                child?.ServerAdvancePeriod(run);
            }
        }

        [SerializeField]
        private CompositeRequirementMode mode;
        [SerializeField]
        private List<ObjectiveRequirement> children = new();
    }
}
