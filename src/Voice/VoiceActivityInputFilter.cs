/*
 * Applies the input gain in place to each captured sample block and measures the RMS level of the
 * result in dB, so the level matches what is transmitted. ResolveSpeaking extends an activity
 * deadline by releaseHold each time the level meets the threshold, which keeps IsActuallySpeaking
 * true briefly after the voice drops. Muted input clears the deadline immediately.
 */
using MetaVoiceChat;
using MetaVoiceChat.Input;
using UnityEngine;

namespace Voice
{/// <summary>
/// Measures post-gain voice level exactly as the transmitted signal and holds the
/// activity briefly after volume drops below threshold so normal speech is not clipped.
/// </summary>
public sealed class VoiceActivityInputFilter : VcInputFilter
{
    /// <summary>
    /// SilentLevelDb sits below MinimumLevelDb, so silence never meets any allowed threshold.
    /// </summary>
    public const float MinimumLevelDb = -60f, MaximumLevelDb = 0f, SilentLevelDb = -80f;
    [SerializeField, Range(0f, 2f)] float inputGain = 1f;
    [SerializeField, Range(MinimumLevelDb, MaximumLevelDb)] float sensitivityDb = -45f;
    [SerializeField, Min(0f)] float releaseHold = 0.15f;
    [SerializeField] MetaVc metaVc;
    float speakingUntil;
    public float InputGain
    {
        get => inputGain;
        set => inputGain = Mathf.Clamp(value, 0f, 2f);
    }
    public float SensitivityDb
    {
        get => sensitivityDb;
        set => sensitivityDb = Mathf.Clamp(value, MinimumLevelDb, MaximumLevelDb);
    }
    public float InputLevelDb { get; private set; } = SilentLevelDb;
    public bool IsActuallySpeaking { get; private set; }
    protected override void Filter(int index, ref float[] samples)
    {
        InputLevelDb = ApplyGainAndMeasure(samples, inputGain);
        // With no MetaVc assigned or with input muted, activity is forced off.
        bool transmissionAllowed = metaVc && !metaVc.isInputMuted.Value;
        IsActuallySpeaking = ResolveSpeaking(
            InputLevelDb, sensitivityDb, transmissionAllowed,
            Time.unscaledTime, releaseHold, ref speakingUntil);
    }
    public void Configure(float gain, float thresholdDb)
    {
        InputGain = gain;
        SensitivityDb = thresholdDb;
    }
    public void ResetActivity()
    {
        InputLevelDb = SilentLevelDb;
        IsActuallySpeaking = false;
        speakingUntil = 0f;
    }
    /// <summary>
    /// Samples are clipped to ±1 after gain and overwritten. For example, a constant 0.5 at gain 1
    /// gives an RMS of 0.5, which is about -6.02 dB. The 0.0001 floor maps true silence to -80 dB.
    /// </summary>
    public static float ApplyGainAndMeasure(float[] samples, float gain)
    {
        if (samples == null || samples.Length == 0) return SilentLevelDb;
        gain = Mathf.Clamp(gain, 0f, 2f);
        double total = 0.0;
        for (int index = 0; index < samples.Length; index++)
        {
            float value = Mathf.Clamp(samples[index] * gain, -1f, 1f);
            samples[index] = value;
            total += value * value;
        }
        float rms = Mathf.Sqrt((float)(total / samples.Length));
        return Mathf.Clamp(20f * Mathf.Log10(Mathf.Max(rms, 0.0001f)),
            SilentLevelDb, MaximumLevelDb);
    }
    public static bool ResolveSpeaking(float levelDb, float thresholdDb,
        bool transmissionAllowed, float now, float hangover, ref float activeUntil)
    {
        if (!transmissionAllowed)
        {
            activeUntil = 0f;
            return false;
        }
        // Below the threshold the deadline is left as it is, so activity holds until it passes. A
        // deadline of 0 means inactive even when now is 0.
        if (levelDb >= Mathf.Clamp(thresholdDb, MinimumLevelDb, MaximumLevelDb))
            activeUntil = now + Mathf.Max(0f, hangover);
        return activeUntil > 0f && now <= activeUntil;
    }
}
}
