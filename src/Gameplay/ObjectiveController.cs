using System;
using System.Collections.Generic;
using PurrNet;
using UnityEngine;

namespace Gameplay
{
    /// <summary>
    /// Server-side evaluator of the run's objectives. The run names the active phase group on
    /// phase entry; only that group's objectives are evaluated, and its combined result (all
    /// met, or one failed) drives the run's ObjectivesMet / ObjectivesFailed transitions.
    /// Clients read the replicated group and each objective's replicated result for the HUD.
    /// </summary>
    public sealed class ObjectiveController : NetworkBehaviour
    {
        [SerializeField] private List<Objective> objectives = new();
        [SerializeField] private SyncVar<string> activeGroup = new(string.Empty);

        private RunController lastRun;

        public IEnumerable<Objective> Objectives => objectives;
        public string ActiveGroup => activeGroup.value ?? string.Empty;

        /// <summary>Fires on every peer when the active group or an objective's result or progress changes.</summary>
        public event Action Changed;

        private void Awake()
        {
            activeGroup.onChanged += OnGroupChanged;
            foreach (var objective in objectives)
                if (objective) objective.Changed += RaiseChanged;
        }

        protected override void OnDestroy()
        {
            activeGroup.onChanged -= OnGroupChanged;
            foreach (var objective in objectives)
                if (objective) objective.Changed -= RaiseChanged;
            base.OnDestroy();
        }

        public Objective FindObjective(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            foreach (var objective in objectives)
                if (objective && objective.Id == id) return objective;
            return null;
        }

        /// <summary>
        /// Combined result of a group: Failed as soon as one objective failed, Met once all are
        /// met, otherwise Pending. A phase without a group, or a group with no objectives, stays
        /// Pending, so only its timer or a manual advance can end it.
        /// </summary>
        public RequirementResult GetGroupResult(string group)
        {
            if (string.IsNullOrEmpty(group)) return RequirementResult.Pending;
            var members = new List<Objective>();
            foreach (var objective in objectives)
                if (objective && objective.Group == group) members.Add(objective);
            return CompositeRequirement.Evaluate(CompositeRequirementMode.All, members, objective => objective.Result);
        }

        public void ServerEvaluate(RunController run)
        {
            if (!isServer) return;
            lastRun = run;
            string group = ActiveGroup;
            if (group.Length == 0) return;
            foreach (var objective in objectives)
                if (objective && objective.Group == group) objective.ServerEvaluate(run);
        }

        public void ServerResetObjectives(RunController run)
        {
            if (!isServer) return;
            lastRun = run;
            activeGroup.value = string.Empty;
            foreach (var objective in objectives)
                if (objective) objective.ServerReset(run);
        }

        /// <summary>Server-only: every objective's requirement moves to its next quota period
        /// (RunTransition.advanceQuotaPeriod), whatever group it belongs to.</summary>
        public void ServerAdvanceQuotaPeriods()
        {
            if (!isServer) return;
            foreach (var objective in objectives)
                if (objective) objective.ServerAdvancePeriod(lastRun);
        }

        public void ServerSetActiveGroup(string group)
        {
            if (!isServer) return;
            activeGroup.value = group ?? string.Empty;
        }

        private void OnGroupChanged(string _) => RaiseChanged();
        private void RaiseChanged() => Changed?.Invoke();
    }
}
