/*
 * A modal yes/no panel. Show stores an accept and a reject callback and activates the panel; a
 * button click or Escape/gamepad East goes through Resolve, which hides the panel, clears both
 * callbacks and runs the chosen one. Resolve writes the current frame into a static, so
 * later-running UI can ignore the same key press.
 */
using DwarfInn;
using Creator;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Settings
{
    /// <summary>
    /// -300 runs this Update before OptionsView's (-200), so an Escape handled here is recorded
    /// before that panel reads InputConsumedFrame in the same frame.
    /// </summary>
    [DefaultExecutionOrder(-300)]
    public sealed class ConfirmationView : MonoBehaviour
    {
        /// <summary>
        /// Frame counts start at 0, so -1 matches no frame until the first Resolve.
        /// </summary>
        public static int InputConsumedFrame { get; private set; } = -1;

        public TMP_Text message;
        public Button confirm, cancel;
        CursorController.Lease cursorPointer;
        System.Action accepted, rejected;

        void OnEnable() => cursorPointer = CursorController.RequestPointer(this);
        void OnDisable()
        {
            // The null-conditional call plus the null assignment means a second release, from
            // OnDestroy after OnDisable, does nothing.
            cursorPointer?.Dispose();
            cursorPointer = null;
        }
        void OnDestroy()
        {
            cursorPointer?.Dispose();
            cursorPointer = null;
        }

        void Awake()
        {
            confirm.onClick.AddListener(() => Resolve(true));
            cancel.onClick.AddListener(() => Resolve(false));
        }
        public void Show(string text, System.Action yes, System.Action no = null)
        {
            transform.SetAsLastSibling();
            message.text = text;
            accepted = yes;
            rejected = no;
            gameObject.SetActive(true);
            confirm.Select();
        }
        public void SetText(string text) => message.text = text;
        public void Resolve(bool yes)
        {
            InputConsumedFrame = Time.frameCount;
            gameObject.SetActive(false);
            // Both callbacks are cleared before the chosen one runs, so a callback that calls Show
            // again keeps its new pair.
            var callback = yes ? accepted : rejected;
            accepted = rejected = null;
            callback?.Invoke();
        }
        public void Dismiss()
        {
            // Drops both callbacks without running either and, unlike Resolve, leaves
            // InputConsumedFrame unchanged.
            accepted = rejected = null;
            gameObject.SetActive(false);
        }
        void Update()
        {
            if (Keyboard.current?.escapeKey.wasPressedThisFrame == true
                || Gamepad.current?.buttonEast.wasPressedThisFrame == true)
                Resolve(false);
        }
    }
}
