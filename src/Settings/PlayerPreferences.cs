/*
 * Holds player settings for audio, voice, graphics, display and state flags, with defaults set by
 * the field initializers. Copy returns an independent instance by round-tripping through Unity's
 * JsonUtility. Clamp repairs fields in place: floats go through Safe, and ints are either clamped
 * to a range or reset when they are not in an allowed set.
 */
using System.Linq;
using UnityEngine;

namespace Settings
{
    [System.Serializable]
    public sealed class PlayerPreferences
    {
        // Audio

        public float master = 1f;
        public float music = 1f;
        public float sfx = 1f;
        public float ambience = 1f;
        public float ui = 1f;
        public float voice = 1f;

        // Gameplay

        public bool markTutorialNotes = true;

        // Voice

        public string microphone = "";
        public float gain = 1f;

        public int transmission;
        public float sensitivity = -45f;

        // Graphics

        public int frameLimit = -1;
        public int preset = 4;

        public int anisotropic = 1;
        public int msaa = 4;
        public int shadowResolution = 2048;

        public float renderScale = 1f;
        public float shadowDistance = 50f;
        public float lod = 1f;

        public bool shadows = true;
        public bool softShadows = true;
        public bool ao = true;
        public bool post = true;
        public bool bloom = true;
        public bool motionBlur = true;
        public bool grain = true;

        // System

        public bool muteUnfocused;

        // Display

        public int width;
        public int height;
        public int refresh;
        public int windowMode;
        public int vsync;
        public int textures;

        // State

        public bool graphicsConfigured;
        public bool displayConfigured;
        public bool micMuted;
        public bool deafened;

        /// <summary>
        /// Serializing and then deserializing builds a new object, so editing the copy leaves this
        /// instance unchanged.
        /// </summary>
        public PlayerPreferences Copy()
        {
            string text = JsonUtility.ToJson(this);

            return JsonUtility.FromJson<PlayerPreferences>(text);
        }

        public void Clamp()
        {
            master = Safe(master, 0f, 1f, 1f);
            music = Safe(music, 0f, 1f, 1f);
            sfx = Safe(sfx, 0f, 1f, 1f);
            ambience = Safe(ambience, 0f, 1f, 1f);
            ui = Safe(ui, 0f, 1f, 1f);
            // Voice and gain may reach 2, while the other volumes stop at 1.
            voice = Safe(voice, 0f, 2f, 1f);

            gain = Safe(gain, 0f, 2f, 1f);

            transmission = Mathf.Clamp(transmission, 0, 1);

            // The bounds come from VoiceActivityInputFilter, and the -45 fallback matches the
            // field's initializer.
            sensitivity = Safe(sensitivity, Voice.VoiceActivityInputFilter.MinimumLevelDb, Voice.VoiceActivityInputFilter.MaximumLevelDb, -45f);

            renderScale = Safe(renderScale, 0.5f, 1.5f, 1f);
            shadowDistance = Safe(shadowDistance, 0f, 150f, 50f);
            lod = Safe(lod, 0.3f, 3f, 1f);

            windowMode = Mathf.Clamp(windowMode, 0, 3);

            textures = Mathf.Clamp(textures, 0, 3);
            anisotropic = Mathf.Clamp(anisotropic, 0, 2);

            vsync = Mathf.Clamp(vsync, 0, 1);

            // The value must be exactly one of the listed counts; anything else, such as 3, is
            // reset to 4 rather than moved to the nearest allowed value.
            if (!new[] { 0, 2, 4, 8 }.Contains(msaa))
            {
                msaa = 4;
            }

            // Any size outside the set, such as 1000, becomes 2048.
            if (!new[] { 512, 1024, 2048, 4096 }.Contains(shadowResolution))
            {
                shadowResolution = 2048;
            }

            preset = Mathf.Clamp(preset, 0, 4);

            // -1 is left as it is; every other value is clamped, so 0 becomes 30 and 500 becomes
            // 240.
            if (frameLimit != -1)
            {
                frameLimit = Mathf.Clamp(frameLimit, 30, 240);
            }
        }

        /// <summary>
        /// A non-finite input returns the fallback before clamping, so Safe(NaN, 0, 1, 1) gives 1,
        /// and Safe(1.7, 0, 1, 1) also gives 1.
        /// </summary>
        private static float Safe(float v, float min, float max, float fallback)
        {
            if (!float.IsFinite(v))
            {
                return fallback;
            }

            return Mathf.Clamp(v, min, max);
        }
    }
}
