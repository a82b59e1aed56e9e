using Gameplay;
using TMPro;
using UnityEngine;

namespace DwarfInn
{
    /// <summary>The inn's run-end screen. Holds the wording of a failure that has no authored copy.</summary>
    public sealed class DwarfInnGameOverView : MonoBehaviour
    {
        const string NoReason = "Something went wrong at the inn, and Grandma has closed it for the night.";

        [SerializeField] RunController run;
        [SerializeField] GameObject panel;
        [SerializeField] TMP_Text titleLabel;
        [SerializeField] TMP_Text bodyLabel;

        void Update()
        {
            bool failed = run && run.State == RunState.Failed;
            if (panel.activeSelf == failed) return;
            panel.SetActive(failed);
            if (!failed) return;
            var message = GameOverCopy.Get(run.FailureCategory, run.FailureVariant, run.FailureReason);
            titleLabel.text = message.Title;
            bodyLabel.text = message.Body;
        }

        /// <summary>
        /// The failure's diagnostic as the body of the screen: its first line, trimmed and ending as a
        /// sentence. A failure that gives no reason gets one generic sentence.
        /// </summary>
        public static string FailureReasonText(string diagnostic)
        {
            if (string.IsNullOrWhiteSpace(diagnostic)) return NoReason;
            string text = diagnostic.Trim();
            int lineEnd = text.IndexOfAny(new[] { '\r', '\n' });
            if (lineEnd >= 0) text = text.Substring(0, lineEnd).TrimEnd();
            text = char.ToUpperInvariant(text[0]) + text.Substring(1);
            char last = text[text.Length - 1];
            return last is '.' or '!' or '?' ? text : text + ".";
        }
    }
}
