/*
 * Runs a one-way, server-side state machine kept in a synced byte: Idle, then Surrounding when
 * ServerBegin is called, then Arrested once Update sees the unscaled arrest time pass. Beginning
 * spawns a networked guard at each assigned point and posts a HUD message. Arresting locks
 * gameplay for each live playable player, posts a second message and fails the run in the
 * guest-escape category. Other code is told of changes through StateChanged, which is raised from
 * the synced value's change callback.
 */
using System;
using System.Collections.Generic;
using PurrNet;
using Player;
using Gameplay;
using UnityEngine;

namespace DwarfInn
{
    /// A witness's escape surrounds the inn; a beat later the guards close in and the run ends.
    [UnityEngine.Scripting.Preserve]
    public sealed class RoyalGuardSiege : NetworkBehaviour
    {
        [SerializeField] RunController run;
        [SerializeField] GameObject guardPrefab;
        [SerializeField] Transform[] guardPoints;
        [SerializeField, Min(0f)] float arrestDelay = 2.5f;

        [SerializeField] SyncVar<byte> state = new((byte)SiegeState.Idle);
        /// <summary>
        /// Server-only deadline in unscaled time, so it still passes while the game's time scale is
        /// slowed or zero.
        /// </summary>
        float arrestAt;

        public SiegeState State => (SiegeState)state.value;
        public bool IsActive => State != SiegeState.Idle;
        public event Action StateChanged;

        void Awake()
        {
            if (!run) run = FindFirstObjectByType<RunController>();
        }

        /// <summary>
        /// Subscribing on spawn lets each instance that has the synced value raise StateChanged
        /// when it changes.
        /// </summary>
        protected override void OnSpawned() => state.onChanged += OnStateChanged;

        protected override void OnDespawned()
        {
            state.onChanged -= OnStateChanged;
            base.OnDespawned();
        }

        void OnStateChanged(byte _) => StateChanged?.Invoke();

        void Update()
        {
            if (!isServer || !ShouldArrest(State, Time.unscaledTime, arrestAt)) return;

            ServerArrest();
        }

        public void ServerBegin(GuestActor witness)
        {
            // Calls made while Surrounding or Arrested do nothing, so the guards are spawned only
            // once.
            if (!isServer || State != SiegeState.Idle) return;

            state.value = (byte)SiegeState.Surrounding;
            SpawnPerimeter();
            arrestAt = Time.unscaledTime + arrestDelay;
            // Falls back to a generic name when the witness or its definition is missing.
            HudMessageLog.Post((witness && witness.Definition ? witness.Definition.DisplayName : "A witness") +
                               " escaped. Royal guards surround the inn.");
        }

        void SpawnPerimeter()
        {
            if (!guardPrefab || !NetworkManager.main || guardPoints == null) return;
            for (int i = 0; i < guardPoints.Length; i++)
            {
                Transform point = guardPoints[i];
                if (!point) continue;
                GameObject guard = Instantiate(guardPrefab, point.position, point.rotation);
                NetworkManager.main.Spawn(guard);
            }
        }

        void ServerArrest()
        {
            // After the switch to Arrested, ShouldArrest returns false, so the run is failed only
            // once.
            if (!isServer || State != SiegeState.Surrounding) return;

            state.value = (byte)SiegeState.Arrested;
            IReadOnlyList<NetworkPlayer> players = NetworkPlayer.LivePlayers;
            for (int i = 0; i < players.Count; i++)
                if (players[i] && players[i].IsPlayableRole)
                    players[i].ServerSetGameplayLocked(true);

            HudMessageLog.Post("The royal guards arrest everyone in the inn.");
            if (run) run.ServerFail("A witness escaped and alerted the royal guards.",
                RunFailureCategory.GuestEscape);
        }

        /// <summary>
        /// With Surrounding, a deadline of 12.5 and now at 12.5, this returns true; Idle and
        /// Arrested never lead to an arrest.
        /// </summary>
        public static bool ShouldArrest(SiegeState current, float now, float deadline) =>
            current == SiegeState.Surrounding && now >= deadline;
    }
}
