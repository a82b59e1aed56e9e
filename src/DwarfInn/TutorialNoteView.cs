/*
 * Displays one tutorial note on a panel and takes it down on timeout, on acknowledgement or on
 * request. Show and Hide are static and only record a pending request, which a view's Update
 * consumes on its next frame, so callers need no reference to a view. Apply sets the panel, labels
 * and button together and decides how the note ends: a note that needs acknowledging waits for the
 * button and ignores seconds, a positive seconds value schedules a hide, and zero leaves it up.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DwarfInn
{
    /// <summary>
    /// The single line of instruction a tutorial step shows.
    /// </summary>
    public sealed class TutorialNoteView : MonoBehaviour
    {
        [SerializeField] private GameObject panel;
        [SerializeField] private TMP_Text titleLabel;
        [SerializeField] private TMP_Text bodyLabel;
        [Tooltip("Optional. Shown only for a note that asks to be acknowledged.")]
        [SerializeField] private Button acknowledgeButton;

        /// <summary>
        /// These requests are shared by every view, and the first view whose Update runs clears
        /// them.
        /// </summary>
        private static Notes.NoteDefinition pendingNote;
        private static float pendingSeconds;
        private static bool pendingAcknowledge;
        private static bool pendingHide;

        private float hideAt;
        private bool waitingForAcknowledge;

        public static void Show(Notes.NoteDefinition note, float seconds = 0f, bool requireAcknowledge = false)
        {
            if (!note) return;
            pendingNote = note;
            pendingSeconds = seconds;
            pendingAcknowledge = requireAcknowledge;
            pendingHide = false;
        }

        public static void Hide()
        {
            // Dropping the pending note, as Show clears pendingHide, makes the later of the two
            // calls win when both come in one frame.
            pendingNote = null;
            pendingHide = true;
        }

        private void Awake()
        {
            if (acknowledgeButton) acknowledgeButton.onClick.AddListener(Acknowledge);
            // Starts hidden with empty labels.
            Apply(null, 0f, false);
        }

        private void OnDestroy()
        {
            if (acknowledgeButton) acknowledgeButton.onClick.RemoveListener(Acknowledge);
        }

        private void Update()
        {
            if (pendingHide)
            {
                pendingHide = false;
                Apply(null, 0f, false);
            }

            if (pendingNote)
            {
                var note = pendingNote;
                pendingNote = null;
                Apply(note, pendingSeconds, pendingAcknowledge);
            }

            // A hideAt of zero means no timer is running. Unscaled time keeps the timeout running
            // even when timeScale is zero.
            if (waitingForAcknowledge || hideAt <= 0f || Time.unscaledTime < hideAt)
                return;

            hideAt = 0f;
            Apply(null, 0f, false);
        }

        private void Acknowledge()
        {
            waitingForAcknowledge = false;
            Apply(null, 0f, false);
        }

        private void Apply(Notes.NoteDefinition note, float seconds, bool requireAcknowledge)
        {
            waitingForAcknowledge = note && requireAcknowledge;
            // Example: seconds 8 at unscaled time 100 gives hideAt 108. Requiring acknowledgement
            // forces 0, so only the button closes the note.
            hideAt = note && seconds > 0f && !requireAcknowledge
                ? Time.unscaledTime + seconds
                : 0f;

            if (panel) panel.SetActive(note);
            if (titleLabel) titleLabel.text = note ? note.Title : string.Empty;
            if (bodyLabel) bodyLabel.text = note ? note.Body : string.Empty;
            if (acknowledgeButton) acknowledgeButton.gameObject.SetActive(note && requireAcknowledge);
        }
    }
}
