/*
 * Drives a loading overlay. Show makes it visible and input-blocking, resets progress to zero and
 * clears any old error, Hide fades and deactivates it, and the setters update the bar and labels
 * in between.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Creator
{
    public sealed class LoadingScreen : MonoBehaviour
    {
        [SerializeField] private CanvasGroup canvasGroup;
        [SerializeField] private Slider progress;
        [SerializeField] private TMP_Text stepLabel;
        [SerializeField] private TMP_Text errorLabel;

        public void Show(string step)
        {
            gameObject.SetActive(true);
            canvasGroup.alpha = 1f;
            canvasGroup.blocksRaycasts = true;
            SetProgress(0f);
            SetStep(step);
            SetError(string.Empty);
        }

        public void Hide()
        {
            canvasGroup.alpha = 0f;
            canvasGroup.blocksRaycasts = false;
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Clamps into 0 to 1, so 1.4 shows a full bar and -0.2 an empty one.
        /// </summary>
        public void SetProgress(float value) => progress.value = Mathf.Clamp01(value);
        public void SetStep(string value) => stepLabel.text = value ?? string.Empty;
        public void SetError(string value)
        {
            errorLabel.text = value ?? string.Empty;
            // The error label is hidden whenever the text is null or empty.
            errorLabel.gameObject.SetActive(!string.IsNullOrEmpty(value));
        }
    }
}
