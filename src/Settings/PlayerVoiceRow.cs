/*
 * Connects one row of settings UI to a voice provider: Bind fills the slider and toggle from the
 * provider's current playback values without firing their events, then sends later user changes
 * back to the provider while the label follows the volume.
 */
using Voice;

namespace Settings
{
    using UnityEngine;
    using UnityEngine.UI;
    using TMPro;

    public sealed class PlayerVoiceRow : MonoBehaviour
    {
        public TMP_Text label;
        public Slider volume;
        public Toggle muted;

        public PurrNetVoiceProvider Provider { get; private set; }

        /// <summary>
        /// Volume is shown as a whole percent, so a playback volume of 1.25 reads as 125%.
        /// </summary>
        void RefreshLabel()
        {
            if (Provider)
                label.text = $"{Provider.DisplayName} · {Provider.PlaybackVolume * 100f:0}%";
        }

        public void Bind(PurrNetVoiceProvider provider)
        {
            Provider = provider;

            volume.maxValue = 2f;
            RefreshLabel();
            volume.SetValueWithoutNotify(provider.PlaybackVolume);
            muted.SetIsOnWithoutNotify(provider.PlaybackMuted);

            volume.onValueChanged.AddListener(v =>
            {
                if (Provider)
                {
                    Provider.PlaybackVolume = v;
                    RefreshLabel();
                }
            });

            muted.onValueChanged.AddListener(v =>
            {
                if (Provider)
                    Provider.PlaybackMuted = v;
            });
        }
    }
}
