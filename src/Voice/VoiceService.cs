/*
 * Holds the local player's voice preferences. Initialize, run as a process step, loads them from
 * PlayerPrefs, and each setter saves its change unless PreviewingSettings is set. The local
 * PurrNetVoiceProvider registers through RegisterLocal, which pushes deafen state, gain,
 * sensitivity and the saved device to it. Update then reapplies input mute and deafen on its
 * MetaVc every frame. Awake keeps a single instance alive across scene loads. Per-player mute and
 * volume go straight to the given provider and are not stored.
 */
using Creator;
using Mosaic.Audios.Runtime;
using Mosaic.Feather.Runtime.DependencyInjection.Abstractions.Attributes;
using Mosaic.Feather.Runtime.DependencyLocation;
using Mosaic.Feather.Runtime.DependencyInjection.Attributes.Provision;
using Mosaic.Feather.Runtime.Abstractions.Dependency;
using Mosaic.Feather.Runtime.DependencyInjection.Extensions;
using Mosaic.Processing.Runtime;
using Mosaic.Processing.Runtime.Abstractions;
using MetaVoiceChat.Input.Mic;
using PurrNet;
using Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Voice
{/// <summary>
/// Local voice session: mute/deafen, push-to-talk, input device, gain and sensitivity
/// preferences, and per-player playback mute and volume.
/// </summary>
public sealed class VoiceService : MonoBehaviour, IDependency, IProcessProvider
{
    const string MuteKey = "ProjectS.Voice.Muted", DeafenKey = "ProjectS.Voice.Deafened";
    const string TransmissionKey = "ProjectS.Voice.Transmission";
    const string InputDeviceKey = "ProjectS.Voice.InputDevice";
    const string InputGainKey = "ProjectS.Voice.InputGain";
    const string SensitivityKey = "ProjectS.Voice.SensitivityDb";
    [SerializeField] InputActionAsset actions;
    [SerializeField] VoiceTransmissionMode transmissionMode;
    InputAction pushToTalk;
    PurrNetVoiceProvider local;
    bool explicitMute, deafened;
    float inputGain = 1f, sensitivityDb = -45f;
    string selectedInputDevice;
    bool initialized, primary;
    /// <summary>
    /// While true, setters change runtime values but skip PlayerPrefs; SavePreferences writes
    /// regardless.
    /// </summary>
    public bool PreviewingSettings { get; set; }
    [Provide]
    VoiceService Provide() => this;
    public IReadOnlyList<string> InputDevices => Microphone.devices;
    public VoiceTransmissionMode TransmissionMode
    {
        get => transmissionMode;
        set
        {
            transmissionMode = value;
            if (!PreviewingSettings) PlayerPrefs.SetInt(TransmissionKey, (int)value);
            if (!PreviewingSettings) PlayerPrefs.Save();
        }
    }
    public bool IsMuted => explicitMute;
    /// <summary>
    /// Once a local MetaVc is registered its deafen value wins; otherwise the stored field is used.
    /// </summary>
    public bool IsDeafened => local && local.MetaVc && local.MetaVc.isDeafened != null
        ? local.MetaVc.isDeafened.Value : deafened;
    /// <summary>
    /// A saved device that is no longer listed falls back to the first device, or null when none
    /// exist.
    /// </summary>
    public string SelectedInputDevice => InputDevices.Contains(selectedInputDevice)
        ? selectedInputDevice : InputDevices.FirstOrDefault();
    public float InputGain => inputGain;
    public float SensitivityDb => sensitivityDb;
    public float InputLevelDb => local ? local.InputLevelDb : VoiceActivityInputFilter.SilentLevelDb;
    public bool IsLocalSpeaking => local && local.IsSpeaking;
    void Awake()
    {
        try
        {
            // When another live instance resolves, the throw lands in the catch and this object is
            // destroyed. Any other exception here also destroys it. In both cases primary stays
            // false, so OnDestroy does not unbind the existing service.
            if (FeatherDL.Resolve<VoiceService>().AnySafe() is { } existing && existing && existing != this)
                throw new InvalidOperationException();
            primary = true;
            global::PurrNet.UnityProxy.DontDestroyOnLoad(gameObject);
        }
        catch { DestroyImmediate(gameObject); }
    }
    public IProcess GetProcess() => new Process().AddProcessable(new ActionProcessable(Initialize));
    void Initialize()
    {
        using var _ = StartupTiming.Measure("voice-initialize");
        // Repeat calls do nothing, so preferences are not reloaded over later changes.
        if (initialized) return;
        // Throws before any preference is read, so initialized stays false and Update stays idle.
        if (!actions) throw new InvalidOperationException("Voice input actions are not configured.");
        explicitMute = PlayerPrefs.GetInt(MuteKey, 0) != 0;
        deafened = PlayerPrefs.GetInt(DeafenKey, 0) != 0;
        // The stored int is clamped to 0 to 1, so an out-of-range value lands on the nearest end.
        transmissionMode = (VoiceTransmissionMode)Mathf.Clamp(
            PlayerPrefs.GetInt(TransmissionKey, (int)transmissionMode), 0, 1);
        selectedInputDevice = PlayerPrefs.GetString(InputDeviceKey, string.Empty);
        inputGain = Mathf.Clamp(PlayerPrefs.GetFloat(InputGainKey, 1f), 0f, 2f);
        sensitivityDb = Mathf.Clamp(PlayerPrefs.GetFloat(SensitivityKey, -45f),
            VoiceActivityInputFilter.MinimumLevelDb, VoiceActivityInputFilter.MaximumLevelDb);
        // The true arguments make a missing map or action throw instead of returning null.
        pushToTalk = actions.FindActionMap("Player", true).FindAction("PushToTalk", true);
        pushToTalk.Enable();
        initialized = true;
    }
    void OnDestroy()
    {
        if (!primary) return;
        pushToTalk?.Disable();
        FeatherDL.Unbind<VoiceService>().FromBucket(global::Mosaic.Feather.Runtime.Settings.FeatherSettings.DefaultBucketIdentifier).Unbind();
    }
    void Update()
    {
        if (!initialized) return;
        ApplyMuteState();
        // The service's deafen field overwrites MetaVc every frame, so a change made directly on
        // MetaVc lasts at most one frame.
        if (local && local.MetaVc && local.MetaVc.isDeafened != null)
            local.MetaVc.isDeafened.Value = deafened;
    }
    internal void RegisterLocal(PurrNetVoiceProvider provider)
    {
        local = provider;
        if (local && local.MetaVc && local.MetaVc.isDeafened != null)
            local.MetaVc.isDeafened.Value = deafened;
        // Hands the stored gain and sensitivity to the new provider's activity filter.
        local.ConfigureActivity(inputGain, sensitivityDb);
        ApplyMuteState();
        // Reapplies the saved device; SelectInputDevice ignores it if it is not currently listed.
        if (!string.IsNullOrEmpty(selectedInputDevice)) SelectInputDevice(selectedInputDevice);
    }
    internal void UnregisterLocal(PurrNetVoiceProvider provider)
    {
        // Only the registered provider can clear itself, so a stale despawn cannot unregister a
        // newer one.
        if (local == provider) local = null;
    }
    public void SetMuted(bool value)
    {
        explicitMute = value;
        if (!PreviewingSettings) PlayerPrefs.SetInt(MuteKey, value ? 1 : 0);
        if (!PreviewingSettings) PlayerPrefs.Save();
        ApplyMuteState();
    }
    public void SetDeafened(bool value)
    {
        deafened = value;
        if (!PreviewingSettings) PlayerPrefs.SetInt(DeafenKey, value ? 1 : 0);
        if (!PreviewingSettings) PlayerPrefs.Save();
        if (local && local.MetaVc && local.MetaVc.isDeafened != null)
            local.MetaVc.isDeafened.Value = value;
    }
    public void SetPlayerMuted(PurrNetVoiceProvider player, bool value)
    {
        if (player) player.PlaybackMuted = value;
    }
    public void SetPlayerVolume(PurrNetVoiceProvider player, float value)
    {
        if (player)
            player.PlaybackVolume = Mathf.Clamp(value, 0f, 2f);
    }
    public void SetInputGain(float value)
    {
        inputGain = Mathf.Clamp(value, 0f, 2f);
        if (!PreviewingSettings) PlayerPrefs.SetFloat(InputGainKey, inputGain);
        if (!PreviewingSettings) PlayerPrefs.Save();
        if (local) local.ConfigureActivity(inputGain, sensitivityDb);
    }
    public void SetSensitivityDb(float value)
    {
        sensitivityDb = Mathf.Clamp(value,
            VoiceActivityInputFilter.MinimumLevelDb, VoiceActivityInputFilter.MaximumLevelDb);
        if (!PreviewingSettings) PlayerPrefs.SetFloat(SensitivityKey, sensitivityDb);
        if (!PreviewingSettings) PlayerPrefs.Save();
        if (local) local.ConfigureActivity(inputGain, sensitivityDb);
    }
    public void SelectInputDevice(string device)
    {
        // Only a currently listed device is accepted; anything else leaves the selection
        // unchanged.
        if (string.IsNullOrEmpty(device) || !InputDevices.Contains(device)) return;
        selectedInputDevice = device;
        if (!PreviewingSettings) PlayerPrefs.SetString(InputDeviceKey, device);
        if (!PreviewingSettings) PlayerPrefs.Save();
        // The mic is only switched when the local provider has a VcMicAudioInput component.
        if (local && local.TryGetComponent(out VcMicAudioInput input))
        {
            input.SetSelectedDevice(device);
            local.ConfigureActivity(inputGain, sensitivityDb);
        }
    }
    public void SavePreferences()
    {
        PlayerPrefs.SetInt(MuteKey, explicitMute ? 1 : 0);
        PlayerPrefs.SetInt(DeafenKey, deafened ? 1 : 0);
        PlayerPrefs.SetInt(TransmissionKey, (int)transmissionMode);
        // A null device is stored as an empty string, which RegisterLocal treats as no device.
        PlayerPrefs.SetString(InputDeviceKey, selectedInputDevice ?? "");
        PlayerPrefs.SetFloat(InputGainKey, inputGain);
        PlayerPrefs.SetFloat(SensitivityKey, sensitivityDb);
        PlayerPrefs.Save();
    }
    void ApplyMuteState()
    {
        if (!local || !local.MetaVc || local.MetaVc.isInputMuted == null) return;
        // && binds tighter than ||, so this is explicit mute or push-to-talk not held. In
        // push-to-talk mode with the key held and no explicit mute the result is false, so voice
        // is sent; with no action it stays muted.
        local.MetaVc.isInputMuted.Value = explicitMute || transmissionMode == VoiceTransmissionMode.PushToTalk
            && (pushToTalk == null || !pushToTalk.IsPressed());
    }
}
}
