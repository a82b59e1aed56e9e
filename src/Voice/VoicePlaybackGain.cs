using UnityEngine;

namespace Voice
{/// <summary>
/// Post-attenuation amplifier used only when a player requests more than the normal
/// voice-module ceiling. The range is limited.
/// </summary>
[DisallowMultipleComponent, RequireComponent(typeof(AudioSource))]
public sealed class VoicePlaybackGain : MonoBehaviour
{
    /// <summary>
    /// Volatile because the audio thread reads it in OnAudioFilterRead while the main thread writes
    /// it.
    /// </summary>
    volatile float gain = 1f;
    public float Gain
    {
        get => gain;
        set => gain = float.IsFinite(value) ? Mathf.Clamp(value, 1f, 8f) : 1f;
    }
    void OnAudioFilterRead(float[] data, int channels)
    {
        float value = gain;
        // Unity gain skips the loop; values only range 1 to 8, so this filter never lowers volume.
        if (value == 1f) return;
        for (int index = 0; index < data.Length; index++) data[index] *= value;
    }
}
}
