/*
 * Tracks a per-player tutorial of ten readable notes and picks which note the local client should
 * mark, and separately gives each arriving player one welcome item. The server sets bits in a
 * replicated completion mask on pickup and sets a replicated lobby flag once the player stands in
 * the inn lobby. Each local client reads both in Update, filters free notes in the same scene
 * through Eligible, and chooses among them with SelectIndex. InnOnboarding runs only on the server
 * and remembers granted usernames so each gets the item once.
 */
using System;
using System.Collections.Generic;
using Notes;
using Physical;
using Player;
using PurrNet;
using Settings;
using UnityEngine;

namespace DwarfInn
{
    /// <summary>Note completion and the lobby unlock are replicated; note selection is local client work.</summary>
    public sealed class InnNoteTutorial : NetworkBehaviour
    {
        public const int NoteCount = 10;
        /// <summary>
        /// The ten low bits set, 1023; when the mask equals this, every note is done.
        /// </summary>
        public const int CompleteMask = (1 << NoteCount) - 1;
        /// <summary>
        /// Bits 0 to 2: notes 3 to 5 become eligible only once all three of these are collected.
        /// </summary>
        public const int IntroductoryMask = 0b000111;

        [SerializeField] private NoteDefinition[] notes = Array.Empty<NoteDefinition>();
        /// <summary>
        /// Bit i is set once the note at index i of notes has been picked up.
        /// </summary>
        [SerializeField] private SyncVar<int> completed = new(0);
        [SerializeField] private SyncVar<bool> lobbyUnlocked = new(false);

        private NetworkPlayer player;
        private ShopTrip trip;
        private ReadableNote[] sceneNotes;
        private readonly List<ReadableNote> candidates = new();
        private readonly List<float> distances = new();
        private readonly System.Random random = new();
        private ReadableNote selected;
        private bool wasAtShop;

        public ReadableNote ActiveNote => selected;
        public int CompletedMask => completed.value;
        private void Awake() => player = GetComponent<NetworkPlayer>();

        public void ServerRecordPickup(NoteDefinition definition)
        {
            if (!isServer || !player || !player.IsPlayableRole || !definition) return;
            // A definition not in notes gives -1, which AfterPickup ignores.
            int index = Array.IndexOf(notes, definition);
            completed.value = AfterPickup(completed.value, index);
        }

        /// <summary>
        /// Out-of-range indices return the mask unchanged, and setting a bit that is already set
        /// changes nothing, so duplicate pickups are harmless.
        /// </summary>
        public static int AfterPickup(int mask, int index)
            => index >= 0 && index < NoteCount ? mask | (1 << index) : mask;

        public static bool Eligible(int index, int mask, bool lobby, bool shop)
        {
            if (index < 0 || index >= NoteCount || (mask & (1 << index)) != 0) return false;
            // At the shop only the last note counts. Elsewhere notes 0 to 2 are open, 3 to 5 need
            // the introductory bits, 6 to 8 need the lobby unlock, and 9 is never eligible; mask
            // 0b011 keeps index 4 out until bit 2 is set.
            if (shop) return index == 9;
            return index < 3 || (index < 6 ? (mask & IntroductoryMask) == IntroductoryMask : index < 9 && lobby);
        }

        public static int SelectIndex(IReadOnlyList<float> distances, System.Random random)
        {
            // near counts in-range entries seen so far; nearest is the fallback when none lie
            // within 5.
            int nearest = -1, chosen = -1, near = 0;
            for (int i = 0; i < distances.Count; ++i)
            {
                // NaN, infinite and negative distances are skipped; if all are, -1 is returned.
                if (!float.IsFinite(distances[i]) || distances[i] < 0) continue;
                if (nearest < 0 || distances[i] < distances[nearest]) nearest = i;
                // Reservoir sampling: the k-th entry within 5 replaces the choice with chance 1/k,
                // so every close note is equally likely. For [7, 3, 4], index 1 is taken, then
                // index 2 with chance 1/2.
                if (distances[i] <= 5f && random.Next(++near) == 0) chosen = i;
            }
            return chosen >= 0 ? chosen : nearest;
        }

        private bool Available(ReadableNote note, bool shop)
        {
            // Destroyed or inactive notes, and notes in another scene, are never offered.
            if (!note || !note.isActiveAndEnabled || note.gameObject.scene != gameObject.scene) return false;
            var item = note.GetComponent<PhysicalItem>();
            return item && item.State == PhysicalItemState.Free
                && Eligible(Array.IndexOf(notes, note.Definition), completed.value, lobbyUnlocked.value, shop);
        }

        private void Update()
        {
            if (!player || gameObject.scene.name != "DwarfInn") { selected = null; return; }
            if (!trip) trip = FindFirstObjectByType<ShopTrip>();
            bool shop = trip && trip.IsAtShop;

            // Only the server writes the flag and nothing here clears it, so leaving the lobby
            // keeps notes 6 to 8 unlocked.
            if (isServer && player.IsPlayableRole && player.InnArrivalReady && !shop && !lobbyUnlocked.value
                && InnArea.Contains(InnAreaKind.Lobby, player.transform.position)) lobbyUnlocked.value = true;

            if (!player.IsLocalPlayer) return;
            PlayerSettingsService service = PlayerSettingsService.Instance;
            if (completed.value == CompleteMask) service.CompleteNoteTutorialOnce();
            if (!player.IsPlayableRole || player.IsDead || NetworkSpectator.Local || !player.InnArrivalReady || !service.Current.markTutorialNotes)
            { selected = null; return; }
            // Crossing between shop and inn drops the mark, since eligibility flips between note 9
            // and the rest.
            if (wasAtShop != shop) selected = null; wasAtShop = shop;
            // A still-valid selection is kept so the mark does not jump as the player moves.
            if (Available(selected, shop)) return;
            selected = null;
            sceneNotes ??= FindObjectsByType<ReadableNote>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            candidates.Clear(); distances.Clear();
            foreach (ReadableNote note in sceneNotes)
                if (Available(note, shop)) { candidates.Add(note); distances.Add(Vector3.Distance(player.transform.position, note.transform.position)); }
            int index = SelectIndex(distances, random);
            // candidates and distances are filled in step, so the index maps straight back to a
            // note.
            if (index >= 0) selected = candidates[index];
        }
    }

    /// <summary>Hands each playable player one welcome item on first arrival.</summary>
    public sealed class InnOnboarding : NetworkBehaviour
    {
        [SerializeField] private PhysicalItem welcomePrefab;
        /// <summary>
        /// Keyed by username and held only in memory.
        /// </summary>
        private readonly HashSet<string> granted = new(StringComparer.Ordinal);
        public static bool CanGrant(bool playable, bool ready, bool alreadyGranted, bool handsFree)
            => playable && ready && !alreadyGranted && handsFree;

        private void Update()
        {
            if (!isServer || !welcomePrefab || !networkManager) return;
            foreach (NetworkPlayer player in NetworkPlayer.LivePlayers)
            {
                if (!player) continue;
                Interaction.InteractionController controller = player.GetComponent<Interaction.InteractionController>();
                if (!controller || !CanGrant(player.IsPlayableRole, player.IdentityReady && player.InnArrivalReady,
                    granted.Contains(player.Username), !controller.HeldItem)) continue;
                var item = UnityProxy.Instantiate(welcomePrefab, player.transform.position, Quaternion.identity);
                networkManager.Spawn(item.gameObject);
                // On a failed pickup the item is removed and the name stays ungranted, so the
                // grant is tried again next frame.
                if (!item.ServerPickup(controller)) { UnityProxy.Destroy(item.gameObject); continue; }
                controller.ServerSetInitialReturnSlot(item, 0);
                granted.Add(player.Username);
            }
        }
    }
}
