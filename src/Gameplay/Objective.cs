using System;
using PurrNet;
using UnityEngine;

namespace Gameplay
{
    /// <summary>
    /// One named goal of a phase group: wraps a requirement that only the server evaluates and
    /// replicates its result and progress, so clients can list it on the HUD and incidents can
    /// wait on it by id.
    /// </summary>
    public sealed class Objective : NetworkBehaviour
    {
        [SerializeField] private string id = "objective";
        [SerializeField] private string displayName = "Objective";
        [Tooltip("Phase objective group this objective belongs to (RunPhaseDefinition.objectiveGroup).")]
        [SerializeField] private string group;
        [SerializeField] private ObjectiveRequirement requirement;
        [SerializeField] private SyncVar<RequirementResult> result = new(RequirementResult.Pending);
        [SerializeField] private SyncVar<float> progress = new(0f);

        public string Id => id;
        public string DisplayName => displayName;
        public string Group => group ?? string.Empty;
        public ObjectiveRequirement Requirement => requirement;
        public QuotaRequirement Quota => requirement as QuotaRequirement;
        public RequirementResult Result => result.value;
        public float Progress => progress.value;

        /// <summary>Raised on every peer when the replicated result or progress changes.</summary>
        internal event Action Changed;

        private void Awake()
        {
            result.onChanged += OnResultChanged;
            progress.onChanged += OnProgressChanged;
        }

        protected override void OnDestroy()
        {
            result.onChanged -= OnResultChanged;
            progress.onChanged -= OnProgressChanged;
            base.OnDestroy();
        }

        /// <summary>Server-only: evaluates the requirement and publishes its result. A missing
        /// requirement keeps the objective pending.</summary>
        internal RequirementResult ServerEvaluate(RunController run)
        {
            if (!isServer) return result.value;
            if (!requirement)
            {
                result.value = RequirementResult.Pending;
                progress.value = 0f;
                return RequirementResult.Pending;
            }
            result.value = requirement.Evaluate(run);
            progress.value = Mathf.Clamp01(requirement.Progress);
            return result.value;
        }

        internal void ServerReset(RunController run)
        {
            if (!isServer) return;
            if (requirement) requirement.ServerResetRequirement(run);
            result.value = RequirementResult.Pending;
            progress.value = 0f;
        }

        internal void ServerAdvancePeriod(RunController run)
        {
            if (isServer && requirement) requirement.ServerAdvancePeriod(run);
        }

        private void OnResultChanged(RequirementResult _) => Changed?.Invoke();
        private void OnProgressChanged(float _) => Changed?.Invoke();
    }
}
