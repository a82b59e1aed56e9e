using Player;
using PurrNet;
using UnityEngine;
using UnityEngine.Scripting;

namespace DwarfInn
{
    /// <summary>
    /// A bed a player can choose to sleep in during the uneventful small hours (00:00-03:00). It reuses the
    /// existing sleep state and wake cycle rather than inventing another sleep system: the server alone
    /// queues the interaction, and InnDayCycle owns hours, healing, bodily needs and what a forced wake
    /// costs. Declining the prompt leaves nothing queued, so the player remains free to work normally.
    /// </summary>
    [PreserveAttribute]
    public sealed class PlayerBedInteraction : Interaction.NetworkInteraction
    {
        [SerializeField] private InnDayCycle cycle;
        [SerializeField] private Transform sleepAnchor;

        // SyncVar keeps the sleeping identity for late joiners; the pose itself already arrives through
        // NetworkPlayer.IsSleeping and the normal body animation.
        [SerializeField]
        private SyncVar<NetworkIdentity> sleeper = new SyncVar<NetworkIdentity>();

        public override string Prompt => "Sleep until morning";
        public override string TargetDisplayName => "Player bed";
        public override Interaction.InteractionChannel Channel => Interaction.InteractionChannel.Main;
        public override Interaction.InteractionMode Mode => Interaction.InteractionMode.Hold;
        public override int RequiredHands => 0;
        /// <summary>
        /// Checks what can be seen on any client; CanInteractWith repeats these checks with reasons
        /// for the player.
        /// </summary>
        public override bool IsActionable => !sleeper.value && cycle && cycle.CanSleepVoluntarilyNow;
        public Transform SleepAnchor => sleepAnchor;

        protected override void OnSpawned()
        {
            // Subscribed only for the spawned lifetime; unsubscribed in OnDespawned so a despawned
            // bed is not called back.
            if (cycle) cycle.SleepEndedOnServer += ClearSleeper;
        }

        protected override void OnDespawned()
        {
            if (cycle) cycle.SleepEndedOnServer -= ClearSleeper;
            base.OnDespawned();
        }

        protected override bool CanInteractWith(Interaction.InteractionController player, out string reason)
        {
            if (!base.CanInteractWith(player, out reason)) return false;
            if (sleeper.value) { reason = "This bed is occupied."; return false; }
            if (!cycle || !cycle.CanSleepVoluntarilyNow)
            {
                reason = "Bedtime is 00:00–03:00.";
                return false;
            }
            NetworkPlayer body = player ? player.GetComponent<NetworkPlayer>() : null;
            if (!body || body.IsDead || body.IsSleeping) { reason = "You cannot sleep right now."; return false; }
            return true;
        }

        protected override void OnInteractionCompleted(Interaction.InteractionController player)
        {
            if (!isServer || !player || !sleepAnchor) return;
            NetworkPlayer person = player.GetComponent<NetworkPlayer>();
            // The sleeper is recorded only when the day cycle accepts the queued sleep, so a
            // refused request leaves the bed free.
            if (!person || !cycle || !cycle.ServerQueueVoluntarySleep(person, sleepAnchor)) return;
            sleeper.value = person.GetComponent<NetworkIdentity>();
        }

        private void ClearSleeper()
        {
            // SyncVar is written only on the server; the event may fire elsewhere.
            if (isServer) sleeper.value = null;
        }

        private void Update()
        {
            // Safety net for the end-of-sleep event: a sleeper who despawned, died or woke by any
            // route frees the bed on the next frame.
            if (!isServer || !sleeper.value) return;
            NetworkPlayer person = sleeper.value.GetComponent<NetworkPlayer>();
            if (!person || !person.IsSleeping) sleeper.value = null;
        }
    }
}
