/*
 * Holds the authored settings for one incident and decides whether it may start now. The getters
 * clamp weight, cooldown and duration to their minimums, and IsAvailable checks the phase id, a
 * time window measured from phase start, and optionally one objective's result.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Gameplay
{
    /// <summary>Authored parameters for one run emergency.</summary>
    [CreateAssetMenu(menuName = "Project S/Run/Incident Definition")]
    public sealed class IncidentDefinition : ScriptableObject
    {
        [SerializeField] private string id = "incident";
        [SerializeField] private string displayName = "Incident";
        [SerializeField] private NetworkIncident prefab;
        /// <summary>
        /// An empty list allows every phase.
        /// </summary>
        [SerializeField] private List<string> allowedPhaseIds = new();
        [SerializeField] private string requiredObjectiveId;
        [SerializeField] private RequirementResult requiredObjectiveResult = RequirementResult.Met;
        [Min(0.01f)] [SerializeField] private float weight = 1f;
        [Min(0f)] [SerializeField] private float cooldown = 10f;
        [Min(0.05f)] [SerializeField] private float duration = 5f;
        [SerializeField] private bool cancelOnPhaseExit = true;
        [Min(0f)] [SerializeField] private float earliestPhaseTime;
        /// <summary>
        /// Zero means no upper bound. For example, earliest 5 and latest 0 allow any elapsed time
        /// from 5 onward.
        /// </summary>
        [Min(0f)] [SerializeField] private float latestPhaseTime;

        public string Id => id;
        public string DisplayName => displayName;
        public NetworkIncident Prefab => prefab;
        /// <summary>
        /// This re-applies the minimum in code, so a serialized weight of 0 still yields 0.01.
        /// </summary>
        public float Weight => Mathf.Max(0.01f, weight);
        public float Cooldown => Mathf.Max(0f, cooldown);
        public float Duration => Mathf.Max(0.05f, duration);
        public bool CancelOnPhaseExit => cancelOnPhaseExit;

        public bool IsAvailable(string phaseId, float phaseElapsed, ObjectiveController objectives)
        {
            if (allowedPhaseIds.Count > 0 && !allowedPhaseIds.Contains(phaseId)) return false;
            if (phaseElapsed < earliestPhaseTime) return false;
            if (latestPhaseTime > 0f && phaseElapsed > latestPhaseTime) return false;
            if (string.IsNullOrEmpty(requiredObjectiveId)) return true;
            Objective objective = objectives ? objectives.FindObjective(requiredObjectiveId) : null;
            // A missing controller or objective makes the incident unavailable.
            return objective && objective.Result == requiredObjectiveResult;
        }
    }
}
