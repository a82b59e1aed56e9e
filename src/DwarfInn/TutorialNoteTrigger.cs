/*
 * Lets server code show or hide a tutorial note on every client through observer RPCs that call
 * the static TutorialNoteView entry points. ServerShow does nothing off the server or without a
 * note. With showOnce set, the shown flag blocks repeats until ServerRearm clears it. The seconds
 * and acknowledge settings travel with the note to the view.
 */
using PurrNet;
using PurrNet.Packing;
using PurrNet.Transports;
using UnityEngine;
using UnityEngine.Scripting;

namespace DwarfInn
{
    [Preserve]
    public sealed class TutorialNoteTrigger : NetworkBehaviour
    {
        [SerializeField] private Notes.NoteDefinition note;
        [Tooltip("Zero leaves the note up until something hides it.")]
        [SerializeField, Min(0f)] private float seconds = 8f;
        [SerializeField] private bool requireAcknowledge;
        [Tooltip("Shows once and never again for the rest of the run.")]
        [SerializeField] private bool showOnce = true;

        private bool shown;

        /// <summary>Server: everyone, past and future.</summary>
        public void ServerShow()
        {
            if (!isServer || !note) return;
            if (showOnce && shown) return;
            shown = true;
            ShowObserversRpc();
        }

        /// <summary>
        /// Hiding leaves shown untouched, so a once-only note stays spent after it is hidden.
        /// </summary>
        public void ServerHide() { if (isServer) HideObserversRpc(); }

        /// <summary>Server: the next <see cref="ServerShow"/> shows again.</summary>
        public void ServerRearm() { if (isServer) shown = false; }

        [ObserversRpc(RequireServer = true)]
        private void ShowObserversRpc()
        {
            TutorialNoteView.Show(note, seconds, requireAcknowledge);
        }

        [ObserversRpc(RequireServer = true)]
        private void HideObserversRpc()
        {
            TutorialNoteView.Hide();
        }
    }
}
