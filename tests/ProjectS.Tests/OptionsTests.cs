/*
 * Drives the start composition through menu presses, then checks options and voice behaviour end
 * to end. Each settings test boots to the menu with BootMenu and reads state from
 * PlayerSettingsService.Instance. Controls are addressed by label text in Press strings, and
 * sliders by GameObject name. The voice test feeds a synthetic microphone signal before booting.
 * The gain test skips the menu and uses its own empty scene.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Creator;
using Session;
using Settings;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Voice;
using Xunit;
using Object = UnityEngine.Object;

namespace ProjectS.Tests
{
    // Options and voice, driven through the start composition as a person at the console would.
    public sealed class OptionsTests : EngineTest
    {
        static PlayerSettingsService BootMenu()
        {
            // Waits for the Menu scene and for SceneFlow to finish loading, so a press can't reach
            // a half-loaded menu.
            BootStart(() => SceneManager.GetActiveScene().name == "Menu"
                && Object.FindFirstObjectByType<SceneFlow>() is { IsLoading: false }, "the menu did not appear");
            return PlayerSettingsService.Instance;
        }

        /// <summary>
        /// Single throws if no slider, or more than one, carries the name, so the lookup also
        /// checks that the name is unique.
        /// </summary>
        static Slider Slider(string name) => Object.FindObjectsByType<Slider>(FindObjectsSortMode.None).Single(s => s.name == name);

        [Fact]
        public void AppliedSettingsSurviveARestartAndCancelRestoresThem()
        {
            var service = BootMenu();
            Press("click Options");
            Press("select Master volume 0.4");
            Press("click Display");
            Press("select VSync On");
            Press("click Apply");
            // VSync is switched back before the second Apply, so the expected values are whatever
            // that last Apply committed.
            Press("select VSync Off");
            Press("click Graphics");
            Press("select Quality preset Low");
            Press("click Apply");
            // Copy snapshots the values, so later edits to Current cannot shift the expected ones.
            var applied = service.Current.Copy();
            Assert.Equal(applied.vsync, QualitySettings.vSyncCount);

            EngineHost.Shutdown();
            // The service is read again after the restart, so the checks see what the new run
            // loaded.
            service = BootMenu();
            Assert.Equal(applied.master, service.Current.master);
            Assert.Equal(applied.preset, service.Current.preset);
            Assert.Equal(applied.renderScale, service.Current.renderScale);
            // The render scale must reach the active URP asset, not only the stored settings. The
            // cast throws if the pipeline is not URP.
            Assert.Equal(applied.renderScale, ((UniversalRenderPipelineAsset)GraphicsSettings.currentRenderPipeline).renderScale);

            Press("click Options");
            Assert.Equal(applied.master, Slider("Master volume").value);
            Press("select Master volume 0.9");
            // Moving the slider changes Current before any Apply, which Cancel must then undo.
            Assert.NotEqual(applied.master, service.Current.master);
            Press("click Cancel");
            Assert.Equal(applied.master, service.Current.master);
        }

        [Fact]
        public void ADisplayChangeRevertsAfterItsTimeoutUnlessKept()
        {
            var service = BootMenu();
            var before = Screen.fullScreenMode;
            Press("click Options");
            Press("click Display");
            // Picks a mode other than the current one, so Apply always makes a real change:
            // Windowed becomes Exclusive fullscreen, and any other mode becomes Windowed.
            Press("select Window mode " + (before == FullScreenMode.Windowed ? "Exclusive fullscreen" : "Windowed"));
            Press("click Apply");
            Assert.True(service.DisplayPending);
            Assert.NotEqual(before, Screen.fullScreenMode);
            Assert.StartsWith("Keep these display settings?", Object.FindFirstObjectByType<ConfirmationView>().message.text);

            // Nothing is kept, so the pending change must revert on its own within the wait.
            Assert.True(EngineHost.RunUntil(() => !service.DisplayPending, 20), "the display change did not revert");
            Assert.Equal(before, Screen.fullScreenMode);
            // windowMode holds the FullScreenMode as its integer value.
            Assert.Equal((int)before, service.Current.windowMode);
        }

        [Fact]
        public void TheVoiceActivityFilterOpensAboveItsThresholdAndClosesBelowIt()
        {
            // The microphone says a steady signal above, then below the sensitivity threshold.
            const float loudDb = -35, quietDb = -55;
            // Converts decibels to linear amplitude: -35 dB is about 0.0178 and -55 dB about
            // 0.00178.
            float Level(float db) => Mathf.Pow(10f, db / 20f);
            Microphone(Enumerable.Repeat(Level(loudDb), 8000).Concat(Enumerable.Repeat(Level(quietDb), 16000)).ToArray());
            BootMenu();
            var session = Object.FindFirstObjectByType<GameSession>();
            Press("click Solo");
            Assert.True(EngineHost.RunUntil(() => session.State == SessionState.InGame, 30), "solo did not reach the game");
            var voice = Object.FindFirstObjectByType<VoiceService>();
            // The test only holds if the threshold lies between the two signal levels.
            Assert.InRange(voice.SensitivityDb, quietDb, loudDb);
            voice.TransmissionMode = VoiceTransmissionMode.OpenMic;
            Assert.True(EngineHost.RunUntil(() => voice.IsLocalSpeaking, 2), "the filter did not open");
            Assert.True(voice.InputLevelDb >= voice.SensitivityDb);

            Assert.True(EngineHost.RunUntil(() => !voice.IsLocalSpeaking, 3), "the filter did not close");
            Assert.True(voice.InputLevelDb < voice.SensitivityDb);
        }

        [Fact]
        public void PlaybackGainScalesAFrame()
        {
            // An empty scene, so no menu or session runs beside the component.
            EngineHost.RegisterScene("Playback", _ => { });
            EngineHost.Boot(Array.Empty<string>(), "Playback");
            var source = new GameObject("Voice").AddComponent<AudioSource>();
            var gain = source.gameObject.AddComponent<VoicePlaybackGain>();
            gain.Gain = 2.5f;
            float[] frame = { 0.1f, -0.2f, 0.05f, 0f };
            // Computed before the call because the filter scales the frame in place, e.g. 0.1
            // becomes 0.25 and -0.2 becomes -0.5.
            var expected = frame.Select(sample => sample * gain.Gain).ToArray();

            // The audio thread hands each mixed frame to the source's filters.
            typeof(VoicePlaybackGain).GetMethod("OnAudioFilterRead", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(gain, new object[] { frame, 1 });
            Assert.Equal(expected, frame);
        }
    }
}
