/*
 * Runs a server-side treasure cashout for a voyage. Begin arms a pending payout,
 * CaptureReturningLoot records the ids of loot inside the ship, and Arrive destroys every other
 * loot item and marks arrival. From then on, each Update at Nassau credits eligible items dropped
 * in the receiving box into the wallet and payment. This continues until none remain or a
 * two-second hold interaction calls Finish to abandon the rest. Complete then reports the total to
 * the run and refreshes offers, while a separate bootstrap keeps a UI event system present across
 * scene unloads.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using Interaction;
using PurrNet;
using UnityEngine;

namespace Lorrenix
{
    public sealed class LorrenixTreasury : NetworkBehaviour
    {
        public SyncVar<bool> pending = new();
        public SyncVar<int> lootPayment = new();
        public SyncVar<int> remaining = new();
        /// <summary>
        /// Ids of loot that can still be sold; payouts and vanished items shrink it.
        /// </summary>
        readonly HashSet<string> eligible = new();
        readonly LorrenixLootLedger ledger = new();
        /// <summary>
        /// Scratch list reused to gather items before destroying them, so LorrenixItem.Live is
        /// never changed mid-enumeration.
        /// </summary>
        readonly List<LorrenixItem> resolved = new();
        string voyageId = "";
        bool arrived;
        int basePayment;
        /// <summary>
        /// Axis-aligned box with exclusive bounds: (8, 1, 10) is inside, while x = 5 exactly is
        /// outside.
        /// </summary>
        public static bool InReceivingArea(Vector3 p) =>
            p.x > 5f && p.x < 11f && p.z > 8f && p.z < 14f && p.y > .4f && p.y < 4f;
        public void Begin(string id, int netPayment, int remainingPenalty)
        {
            // A second Begin while a payout is pending is ignored, so an unfinished cashout cannot
            // be reset.
            if (!isServer || pending.value) return;
            voyageId = id; basePayment = netPayment; ledger.Reset(remainingPenalty);
            pending.value = true; lootPayment.value = 0; remaining.value = 0;
            arrived = false; eligible.Clear();
        }
        public void CaptureReturningLoot(LorrenixSessionState state)
        {
            if (!isServer || !pending.value) return;
            eligible.Clear();
            resolved.Clear();
            // Counts only loot in the session's scene that is not unpaid and whose position the
            // ship contains; calling again replaces the previous capture.
            foreach (var item in LorrenixItem.Live)
                if (item && item.GetComponent<LorrenixLoot>() && item.gameObject.scene == state.gameObject.scene &&
                    !item.Unpaid && state.ship.Contains(item.transform.position))
                    eligible.Add(item.itemId.value);
            remaining.value = eligible.Count;
        }
        public void Arrive()
        {
            if (!isServer || !pending.value) return;
            // Every item that did not survive the closed-ship return is abandoned now.
            resolved.Clear();
            foreach (var item in LorrenixItem.Live)
                if (item && item.GetComponent<LorrenixLoot>() && !eligible.Contains(item.itemId.value)) resolved.Add(item);
            foreach (var item in resolved) if (item) item.DestroyItem();
            arrived = true;
            // With nothing eligible the cashout completes at once, and Complete(false) destroys
            // nothing.
            if (eligible.Count == 0) Complete(false);
        }
        void Update()
        {
            var state = LorrenixSessionState.Current;
            // Payout runs only on the server, after arrival, and at Nassau when no transition
            // is in progress.
            if (!isServer || !isSpawned || !pending.value || !arrived || !state || state.IsTransitioning ||
                state.phase.value != LorrenixPhase.AtNassau) return;
            resolved.Clear();
            foreach (var item in LorrenixItem.Live)
            {
                // Skips ineligible or unpaid items, items without a physical component, items
                // someone is holding, and items outside the receiving box.
                if (!item || !eligible.Contains(item.itemId.value) || item.Unpaid ||
                    !item.Physical || item.Physical.HolderCount > 0 || !InReceivingArea(item.transform.position)) continue;
                var loot = item.GetComponent<LorrenixLoot>();
                // Zero-integrity loot is never paid, and negative values are clamped to 0. If the
                // ledger refuses the id, the item stays eligible and is checked again next frame.
                if (!loot || loot.integrity.value <= 0f ||
                    !ledger.TryCredit(item.itemId.value, Mathf.Max(0, loot.value.value), out var paid)) continue;
                state.wallet.value += paid;
                lootPayment.value = ledger.Net;
                // Payment is the base plus the ledger's net, e.g. base 100 and net 40 gives 140.
                state.payment.value = basePayment + lootPayment.value;
                eligible.Remove(item.itemId.value);
                resolved.Add(item);
            }
            // Items are destroyed after the loop over LorrenixItem.Live, so that collection is
            // not altered while it is being enumerated.
            foreach (var item in resolved) if (item) item.DestroyItem();
            // Eligible ids whose item no longer exists in LorrenixItem.Live are dropped, so the
            // count and completion track only loot that can still be sold.
            eligible.RemoveWhere(id => !LorrenixItem.Live.Any(i => i && i.itemId.value == id));
            remaining.value = eligible.Count;
            if (eligible.Count == 0) Complete(false);
        }
        public void Finish()
        {
            // Does nothing before Arrive, because unresolved loot has not yet been cleared.
            if (isServer && arrived && pending.value) Complete(true);
        }
        void Complete(bool discard)
        {
            var state = LorrenixSessionState.Current;
            if (!state || !isServer || !pending.value || !arrived) return;
            // Discarding destroys every item still eligible; on the automatic paths the set is
            // already empty.
            if (discard)
            {
                resolved.Clear();
                foreach (var item in LorrenixItem.Live) if (item && eligible.Contains(item.itemId.value)) resolved.Add(item);
                foreach (var item in resolved) if (item) item.DestroyItem();
            }
            pending.value = false; remaining.value = 0; eligible.Clear();
            // Physics-test sessions skip recording the voyage on the run.
            if (!state.physicsTest && state.Run)
                state.Run.CompleteVoyage(voyageId, basePayment + lootPayment.value);
            if (state.phase.value == LorrenixPhase.AtNassau)
            {
                state.RefreshOffers();
                state.notice.value = $"Voyage paid {basePayment + lootPayment.value} coins, including {lootPayment.value} treasure. Choose the next contract.";
            }
        }
    }

    public sealed class LorrenixTreasuryInteraction : NetworkInteraction
    {
        public override InteractionChannel Channel => InteractionChannel.Secondary;
        public override InteractionMode Mode => InteractionMode.Hold;
        public override float Duration => 2f;
        public override string Prompt => "Finish voyage cashout · abandon unsold treasure";
        protected override bool CanInteractWith(InteractionController player, out string reason)
        {
            var state = LorrenixSessionState.Current;
            // True only at Nassau, outside a transition, with a pending cashout on the session's
            // treasury.
            var pending = state && state.phase.value == LorrenixPhase.AtNassau && !state.IsTransitioning &&
                state.GetComponent<LorrenixTreasury>() is { } treasury && treasury.pending.value;
            reason = pending ? "" : "No treasure cashout pending.";
            return pending;
        }
        protected override void OnInteractionCompleted(InteractionController player)
        {
            // Conditions are checked again on the server, since they may change during the
            // two-second hold.
            if (isServer && CanInteractWith(player, out _))
                LorrenixSessionState.Current.GetComponent<LorrenixTreasury>().Finish();
        }
    }

    /// <summary>
    /// The negative order lets these callbacks run ahead of scripts at the default order.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public sealed class LorrenixUiBootstrap : MonoBehaviour
    {
        void OnEnable()
        {
            UnityEngine.SceneManagement.SceneManager.sceneUnloaded += OnSceneUnloaded;
            EnsureInput();
        }
        void OnDisable() => UnityEngine.SceneManagement.SceneManager.sceneUnloaded -= OnSceneUnloaded;
        void OnSceneUnloaded(UnityEngine.SceneManagement.Scene scene) => EnsureInput();
        void EnsureInput()
        {
            // Any existing EventSystem is kept, so a second one is never created.
            if (FindFirstObjectByType<UnityEngine.EventSystems.EventSystem>()) return;
            var input = new GameObject("Lorrenix UI input",
                typeof(UnityEngine.EventSystems.EventSystem), typeof(UnityEngine.InputSystem.UI.InputSystemUIInputModule));
            // Parented to the bootstrap, so the input object shares its lifetime.
            input.transform.SetParent(transform, false);
            input.GetComponent<UnityEngine.InputSystem.UI.InputSystemUIInputModule>().AssignDefaultActions();
        }
    }
}
