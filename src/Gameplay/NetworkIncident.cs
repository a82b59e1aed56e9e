using System;
using System.Collections.Generic;
using PurrNet;
using UnityEngine;

namespace Gameplay
{
    /// <summary>
    /// Base of a run incident: a networked object the IncidentDirector spawns from a
    /// definition's prefab. The server runs it for the definition's duration or until it is
    /// cancelled, then reports the end to the director and despawns it. The active flag is
    /// replicated, so subclasses present the start and end on every peer.
    /// </summary>
    public abstract class NetworkIncident : NetworkBehaviour
    {
        private static readonly List<NetworkIncident> live = new();

        [SerializeField] private SyncVar<bool> active = new(false);
        [SerializeField] private SyncVar<bool> endedByCancel = new(false);

        private IncidentDirector director;
        private IncidentDefinition definition;
        private float endsAt;
        private bool ended;

        /// <summary>Every spawned incident on this peer, active or not.</summary>
        public static IEnumerable<NetworkIncident> Live => live;
        /// <summary>Fires when an incident spawns, despawns, starts or ends.</summary>
        public static event Action LiveChanged;

        public IncidentDefinition Definition => definition;
        public bool IsActive => active.value;

        private void Awake() => active.onChanged += OnActiveChanged;

        protected override void OnSpawned()
        {
            if (!live.Contains(this)) live.Add(this);
            LiveChanged?.Invoke();
        }

        protected override void OnDespawned() => Unlist();

        protected override void OnDestroy()
        {
            active.onChanged -= OnActiveChanged;
            Unlist();
            base.OnDestroy();
        }

        /// <summary>Server-only, called by the director right after spawning.</summary>
        public void ServerStart(IncidentDirector owner, IncidentDefinition from)
        {
            if (!isServer || active.value || ended) return;
            director = owner;
            definition = from;
            endsAt = Time.unscaledTime + (from ? from.Duration : 0f);
            endedByCancel.value = false;
            active.value = true;
        }

        /// <summary>Server-only: ends the incident early. Its emitted consequences stay.</summary>
        public void ServerCancel()
        {
            if (isServer) ServerEnd(true);
        }

        protected virtual void OnIncidentStarted() { }

        protected virtual void OnIncidentEnded(bool cancelled) { }

        private void Update()
        {
            // The director's clock is unscaled time, so a paused game keeps the incident running
            // as it keeps the cooldowns running.
            if (isServer && active.value && Time.unscaledTime >= endsAt) ServerEnd(false);
        }

        private void ServerEnd(bool wasCancelled)
        {
            if (ended) return;
            ended = true;
            endedByCancel.value = wasCancelled;
            active.value = false;
            // The director frees the slot before the object goes away.
            if (director) director.ServerIncidentEnded(this);
            Despawn();
        }

        private void OnActiveChanged(bool value)
        {
            if (value) OnIncidentStarted();
            else OnIncidentEnded(endedByCancel.value);
            LiveChanged?.Invoke();
        }

        private void Unlist()
        {
            if (live.Remove(this)) LiveChanged?.Invoke();
        }
    }
}
