using System;
using System.Collections.Generic;
using PurrNet;
using UnityEngine;

namespace Gameplay
{
    /// <summary>Server-owned, weighted incident selection with replicated active state.
    ///
    /// This is deliberately a director, not an event bus. Incidents are networked objects
    /// whose lifecycle is managed here; their typed states live on the incident objects instead of
    /// forcing the director to understand terminals, routers, crowds, respawns, and bolts.</summary>
    public sealed class IncidentDirector : NetworkBehaviour
    {
        [SerializeField] private List<IncidentDefinition> definitions = new();
        [Min(1)] [SerializeField] private int maximumConcurrent = 2;
        [Min(.25f)] [SerializeField] private float baseAttemptInterval = 8f;
        [SerializeField] private ObjectiveController objectives;
        [SerializeField] private SyncVar<int> activeCount = new(0);

        private System.Random random;
        private RunController run;
        private string phaseId;
        private float phaseStartedAt;
        private float nextAttempt;
        private bool phaseAllowsIncidents;
        private readonly List<NetworkIncident> active = new();
        private readonly Dictionary<IncidentDefinition, float> cooldownUntil = new();
        private readonly List<IncidentDefinition> candidates = new();

        /// <summary>Replicated count that drives HUD updates without making clients inspect
        /// child object lifecycle details.</summary>
        public int ActiveCount => activeCount.value;
        /// <summary>Authored incident set, read-only for test and debug presentation code.</summary>
        public IReadOnlyList<IncidentDefinition> Definitions => definitions;
        /// <summary>Live networked incidents on server and replicated peers.</summary>
        public IReadOnlyList<NetworkIncident> ActiveIncidents => active;
        /// <summary>Fires after a replicated change to active incident count.</summary>
        public event Action Changed;

        protected override void OnSpawned() => activeCount.onChanged += OnActiveCountChanged;

        protected override void OnDespawned() => activeCount.onChanged -= OnActiveCountChanged;

        private void Update()
        {
            // A full director skips without rescheduling, so an attempt is made on the first frame
            // a slot frees.
            if (!isServer || !run || run.State != RunState.Running || !phaseAllowsIncidents ||
                Time.unscaledTime < nextAttempt || active.Count >= maximumConcurrent)
            {
                return;
            }

            // Rescheduled before trying, so a failed pick still waits a full interval.
            ScheduleNextAttempt();
            TryStartRandomIncident();
        }

        internal void ServerBegin(RunController controller)
        {
            if (!isServer) return;
            run = controller;
            // Seeding from the run seed makes incident picks repeatable for a given run.
            random = new System.Random(controller.RunSeed);
            cooldownUntil.Clear();
            ScheduleNextAttempt();
        }

        internal void ServerPhaseStarted(string id, bool allowed)
        {
            if (!isServer) return;
            phaseId = id ?? string.Empty;
            phaseAllowsIncidents = allowed;
            phaseStartedAt = Time.unscaledTime;
            // A new phase restarts the wait, so no incident fires the instant a phase begins.
            ScheduleNextAttempt();
        }

        internal void ServerPhaseEnding()
        {
            if (!isServer) return;
            // Reverse order because ServerCancel may report back and remove the entry from this
            // list.
            for (int i = active.Count - 1; i >= 0; i--)
            {
                if (active[i] && active[i].Definition && active[i].Definition.CancelOnPhaseExit)
                {
                    active[i].ServerCancel();
                }
            }
        }

        /// <summary>Spawns one definition immediately when capacity allows. Normal randomized
        /// operation additionally applies availability, cooldown, and weighted selection.</summary>
        public bool ServerTrigger(IncidentDefinition definition)
        {
            if (!isServer || !definition || !definition.Prefab ||
                active.Count >= maximumConcurrent || ContainsActive(definition))
            {
                return false;
            }

            var incident = UnityProxy.Instantiate(definition.Prefab, transform.position, transform.rotation);
            networkManager.Spawn(incident.gameObject);
            active.Add(incident);
            activeCount.value = active.Count;
            // The cooldown starts at spawn, so it runs during the incident, not after it ends.
            cooldownUntil[definition] = Time.unscaledTime + definition.Cooldown;
            // Added to active before start so an incident ending during start is removed rather
            // than left counted.
            incident.ServerStart(this, definition);
            return true;
        }

        internal void ServerIncidentEnded(NetworkIncident incident)
        {
            if (!isServer) return;
            active.Remove(incident);
            activeCount.value = active.Count;
        }

        /// <summary>Server-only: cancels the first active incident authored from this definition.
        /// Returns false when no matching incident is active.</summary>
        public bool ServerStop(IncidentDefinition definition)
        {
            if (!isServer || !definition) return false;
            for (int i = active.Count - 1; i >= 0; i--)
            {
                if (active[i] && active[i].Definition == definition)
                {
                    active[i].ServerCancel();
                    return true;
                }
            }
            return false;
        }

        /// <summary>Server-only: cancels all active incidents without clearing their emitted
        /// gameplay consequences.</summary>
        public void ServerStopAll()
        {
            if (!isServer) return;
            for (int i = active.Count - 1; i >= 0; i--)
            {
                if (active[i]) active[i].ServerCancel();
            }
        }

        /// <summary>Server-only: stops incidents and clears cooldowns and active state.</summary>
        public void ServerResetDirector()
        {
            if (!isServer) return;
            for (int i = active.Count - 1; i >= 0; i--)
            {
                if (active[i]) active[i].ServerCancel();
            }
            // Cleared explicitly after cancelling, in case some incidents did not report their
            // end.
            active.Clear();
            activeCount.value = 0;
            cooldownUntil.Clear();
            phaseAllowsIncidents = false;
            run = null;
        }

        private void TryStartRandomIncident()
        {
            candidates.Clear();
            float phaseElapsed = Time.unscaledTime - phaseStartedAt;
            foreach (var definition in definitions)
            {
                if (!definition || !definition.Prefab || ContainsActive(definition) ||
                    (cooldownUntil.TryGetValue(definition, out float until) && Time.unscaledTime < until) ||
                    !definition.IsAvailable(phaseId, phaseElapsed, objectives)) continue;
                candidates.Add(definition);
            }
            // Without a seeded random the roll is 0, which always picks the first candidate.
            int selected = ChooseWeighted(candidates, random?.NextDouble() ?? 0d);
            if (selected >= 0) ServerTrigger(candidates[selected]);
        }

        private bool ContainsActive(IncidentDefinition definition)
        {
            foreach (var incident in active) if (incident && incident.Definition == definition) return true;
            return false;
        }

        private void ScheduleNextAttempt()
        {
            float multiplier = run ? Mathf.Max(.01f, run.IncidentFrequencyMultiplier) : 1f;
            // The multiplier is floored at 0.01, so the interval never exceeds 100 times the base;
            // a multiplier of 2 with base 8 gives 4 seconds.
            nextAttempt = Time.unscaledTime + (baseAttemptInterval / multiplier);
        }

        /// <summary>Pure weighted selection, separate from Unity time and spawning so edge
        /// cases are deterministic under EditMode tests.</summary>
        public static int ChooseWeighted(IReadOnlyList<IncidentDefinition> values, double roll)
        {
            if (values == null || values.Count == 0) return -1;
            float total = 0f;
            for (int i = 0; i < values.Count; i++) total += values[i] ? values[i].Weight : 0f;
            if (total <= 0f) return -1;
            // Roll scaled onto the weight total; weights 1 and 3 with roll 0.5 leave 2, so the
            // first subtracts to 1 and the second reaches -2 and wins.
            float remaining = Mathf.Clamp01((float)roll) * total;
            for (int i = 0; i < values.Count; i++)
            {
                if (!values[i]) continue;
                remaining -= values[i].Weight;
                if (remaining <= 0f) return i;
            }
            // Reached only through float rounding at roll 1; it may return a null entry's index.
            return values.Count - 1;
        }

        private void OnActiveCountChanged(int _) => Changed?.Invoke();
    }
}
