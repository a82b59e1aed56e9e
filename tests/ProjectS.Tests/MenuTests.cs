/*
 * Drives the start composition from boot to the menu, into solo play, back to the menu and out
 * through Quit, pressing controls by their text and reading the widgets' labels. Boot waits until
 * CleanMenu holds, and every test starts from that state. PlaySolo builds on Boot and waits for
 * the session to report InGame.
 */
using System;
using System.Linq;
using Creator;
using Debugging;
using Menu;
using Player;
using PurrNet;
using Session;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

namespace ProjectS.Tests
{
    // Each test starts the real start composition on the engine stand-in and presses things as a person would.
    public sealed class MenuTests : EngineTest
    {
        static GameSession Boot()
        {
            // BootStart waits until CleanMenu holds and fails with the given message if it never
            // does.
            BootStart(CleanMenu, "the menu did not appear");
            return Object.FindFirstObjectByType<GameSession>();
        }

        /// <summary>
        /// A menu counts as clean only if the Menu scene is the only loaded scene, no SceneFlow
        /// load is under way, a MenuView exists, no networked players are left and the status label
        /// reads Offline. The pattern test is false when no SceneFlow exists, so a missing flow
        /// never passes.
        /// </summary>
        static bool CleanMenu() => SceneManager.GetActiveScene().name == "Menu" && SceneManager.sceneCount == 1
            && Object.FindFirstObjectByType<SceneFlow>() is { IsLoading: false } && Object.FindFirstObjectByType<MenuView>()
            && NetworkPlayer.LivePlayers.Count == 0 && Text("Status") == "Offline";

        /// <summary>
        /// Returns the first label with that object name, or null when there is none.
        /// </summary>
        static string Text(string name) => Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None).FirstOrDefault(t => t.name == name)?.text;

        static void PlaySolo(GameSession session)
        {
            Press("click Solo");
            Assert.True(EngineHost.RunUntil(() => session.State == SessionState.InGame, 30), "solo did not reach the game");
        }

        [Fact]
        public void BootReachesTheMenuWithTheSavedIdentity()
        {
            var session = Boot();
            Assert.Equal(SessionState.Offline, session.State);
            // The field shows the saved name as it stands at boot.
            Assert.Equal("Dwarf", Object.FindObjectsByType<TMP_InputField>(FindObjectsSortMode.None).Single(f => f.name == "Username").text);
            Assert.Equal("Joining as Player", Text("Role"));
            Assert.Equal("Shared Prototype", Text("Game"));
        }

        [Fact]
        public void ANameIsSavedAndAnEmptyOneRefused()
        {
            var session = Boot();
            Press("type Username Thorin");
            Assert.Equal("Thorin", PlayerPrefs.GetString("ProjectS.Username"));
            // Typing with no text leaves the field empty, which must be refused.
            Press("type Username");
            Assert.Equal("Username must be 1-20 characters.", Text("Username message"));
            // After the refusal the session and the stored preference both keep the last valid
            // name.
            Assert.Equal("Thorin", session.Username);
            Assert.Equal("Thorin", PlayerPrefs.GetString("ProjectS.Username"));
        }

        [Fact]
        public void SoloReachesTheGameplaySceneWithTheLocalPlayer()
        {
            var session = Boot();
            PlaySolo(session);
            Assert.Equal("SharedPrototypeShowcase", SceneManager.GetActiveScene().name);
            var local = NetworkPlayer.LivePlayers.Single(p => p.IsLocalPlayer);
            Assert.Equal("SharedPrototypeShowcase", local.gameObject.scene.name);
            Assert.True(local.IsPresentationReady);
            Assert.True(Object.FindFirstObjectByType<PauseMenuView>());
            Assert.True(Object.FindFirstObjectByType<RunHudView>());
        }

        [Fact]
        public void ReturnToMenuLeavesACleanMenu()
        {
            var session = Boot();
            PlaySolo(session);
            Press("key Escape");
            Assert.True(EngineHost.RunUntil(() => PauseMenuView.IsOpen, 5), "the pause menu did not open");
            Press("click Return to main menu");
            Press("click Confirm");
            // CleanMenu is checked again after the return trip, so leftover scenes, players or a
            // second MenuView would fail here.
            Assert.True(EngineHost.RunUntil(() => CleanMenu() && session.State == SessionState.Offline, 20), "no clean menu");
            Assert.True(NetworkManager.main.isOffline);
            Assert.Single(Object.FindObjectsByType<MenuView>(FindObjectsSortMode.None));
        }

        [Fact]
        public void QuitEndsTheLoop()
        {
            Boot();
            Press("click Quit");
            Assert.Equal("Quit Project S?", Text("Question"));
            Press("click Confirm");
            var started = DateTime.UtcNow;
            // The condition never holds, so RunUntil can only end by the loop stopping or by the
            // 10 seconds running out.
            Assert.False(EngineHost.RunUntil(() => false, 10));
            // Returning in under 5 of the allowed 10 seconds shows that Quit stopped the loop
            // rather than the wait timing out.
            Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(5), "the loop kept running");
            Assert.True(EngineHost.QuitRequested);
            Assert.Equal(0, EngineHost.ExitCode);
        }
    }
}
