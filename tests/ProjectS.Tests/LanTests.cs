using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Session;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

namespace ProjectS.Tests
{
    // LAN sessions between programs on this machine: the host runs in this test process on the real start
    // composition, each joining program is a child process of the start program driven through its console.
    public sealed class LanTests : EngineTest
    {
        readonly List<StartProgram> programs = new();

        public LanTests()
        {
            Environment.SetEnvironmentVariable("PROJECTS_DATA_PATH", Path.Combine(data, "host"));
            // Discovery stays on this machine; the child programs inherit the setting.
            Environment.SetEnvironmentVariable("PROJECTS_LAN_BROADCAST", "127.255.255.255");
        }

        public override void Dispose()
        {
            foreach (var program in programs) program.Dispose();
            Environment.SetEnvironmentVariable("PROJECTS_LAN_BROADCAST", null);
            base.Dispose();
        }

        [Fact]
        public void DiscoveryOnLoopbackFindsAHostsAdvertisement()
        {
            // The receive loops must not post to a frame loop that is not running here.
            var context = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(null);
            using var host = new LanDiscovery();
            using var scanner = new LanDiscovery();
            try
            {
                host.StartAdvertising(new LanSessionInfo("", 5000, "Thorin", 1, 4, 2, 4, true, "DwarfInn"));
                scanner.StartScanning();
                var clock = Stopwatch.StartNew();
                while (scanner.Sessions.Count == 0 && clock.Elapsed.TotalSeconds < 5)
                {
                    scanner.Tick((float)clock.Elapsed.TotalSeconds);
                    Thread.Sleep(20);
                }
                var found = Assert.Single(scanner.Sessions);
                Assert.Equal("127.0.0.1:5000", found.Endpoint);
                Assert.Equal("Thorin", found.HostUsername);
                Assert.Equal((1, 4, 2, 4), (found.PlayerCount, found.MaxPlayers, found.SpectatorCount, found.MaxSpectators));
                Assert.True(found.IsJoinable);
                Assert.Equal("DwarfInn", found.GameScene);
            }
            finally { SynchronizationContext.SetSynchronizationContext(context); }
        }

        [Fact]
        public void AClientBrowsesJoinsOverUdpAndAppearsInTheHostsRoster()
        {
            var session = HostLobby();
            var client = Launch("client");
            client.Send("type Username Gimli", "click Dwarf Inn", "click Browse", "select Filter All games");
            Assert.True(Run(() => client.Saw("Thorin · Shared Prototype / Players 1/4 · Spectators 0/4 · Open · 127.0.0.1:5000"), 10),
                "the browser did not list the host's session:\n" + client.Output);
            client.Send("click Thorin", "click Join");
            Assert.True(Run(() => session.Roster.Any(p => p.Username == "Gimli") && client.Saw("[Status] Connected to LAN host"), 15),
                "the client did not join:\n" + client.Output);

            var gimli = session.Roster.Single(p => p.Username == "Gimli");
            Assert.False(gimli.IsHost);
            Assert.Equal(SessionRole.Player, gimli.Role);
            Assert.NotEqual(session.LocalPlayer?.ColorId, gimli.ColorId);
            Assert.True(session.Roster.Single(p => p.Username == "Thorin").IsHost);
            var names = Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None).Where(t => t.name == "Name" && t.isActiveAndEnabled).Select(t => t.text).ToArray();
            Assert.Contains("Thorin  [Host]", names);
            Assert.Contains("Gimli", names);

            // The client sees the host's name and game, sent as the host player's sync values.
            Assert.True(Run(() => client.Saw("[Name] Thorin") && client.Saw("[Lobby] Shared Prototype · Players 2/4"), 10),
                "the client did not see the host's name and game:\n" + client.Output);

            // A colour change of the client reaches the host; one that the host took while the request was
            // on its way is refused there.
            PlayerColorId ColorOf(string name) => session.Roster.Single(p => p.Username == name).ColorId;
            client.Send("click Moss");
            Assert.True(Run(() => ColorOf("Gimli") == PlayerColorId.Moss, 10), "the host did not see the colour change:\n" + client.Output);
            client.Send("click Coral");
            Thread.Sleep(1500);
            Assert.True(session.SetPreferredColor(PlayerColorId.Coral, out _));
            Assert.True(Run(() => client.Saw("Color already in use."), 10), "the client was not refused:\n" + client.Output);
            Assert.Equal((PlayerColorId.Coral, PlayerColorId.Moss), (ColorOf("Thorin"), ColorOf("Gimli")));

            // The client leaves: its player goes from the host's roster, and its menu shows its own game again.
            client.Send("click Leave", "click Confirm");
            Assert.True(Run(() => session.Roster.Count == 1 && client.Saw("[Status] Offline"), 15), "the client did not leave:\n" + client.Output);
            client.Send("click Back");
            Run(() => false, 1);
            Assert.True(client.Lines.Last(l => l.StartsWith("[Game]")).StartsWith("[Game] Dwarf Inn"), client.Output);
        }

        [Fact]
        public void InTheGameTheClientsWalkAndTheHostsVoiceReachTheOtherProgram()
        {
            Microphone(Enumerable.Range(0, 8000).Select(i => 0.5f * Mathf.Sin(i * 0.2f)).ToArray());
            var session = HostLobby();
            var client = Launch("client");
            client.Send("type Username Gimli", "click Direct", "type Address 127.0.0.1:5000", "click Join");
            Assert.True(Run(() => session.Roster.Any(p => p.Username == "Gimli"), 15), "the client did not join:\n" + client.Output);
            Assert.True(ConsoleScreen.Execute("click Start"));
            Assert.True(Run(() => session.State == SessionState.InGame && client.Saw("[Roster] ○ Thorin / ○ Gimli"), 30),
                "the game did not start on both:\n" + client.Output);

            // The client walks: its player's transform follows on the host (the owner controls it).
            var gimli = Object.FindObjectsByType<Player.NetworkPlayer>(FindObjectsSortMode.None).Single(p => p.Username == "Gimli");
            var start = gimli.transform.position;
            client.Send("key W 1.5");
            Assert.True(Run(() => Vector3.Distance(gimli.transform.position, start) > 1f, 10), "the client's walk did not reach the host");

            // The host speaks into its microphone (push to talk held): its frames go out as observers calls, and the
            // client's provider for the host takes them, which the client's roster shows.
            Assert.True(ConsoleScreen.Execute("key V 3"));
            Assert.True(Run(() => client.Saw("[Roster] ● Thorin / ○ Gimli"), 5), "the client did not hear the host:\n" + client.Output);
        }

        [Fact]
        public void AFifthSpectatorIsDeniedWithTheAuthenticatorsReason()
        {
            var session = HostLobby();
            Assert.True(ConsoleScreen.Execute("click Coral"));
            var watchers = Enumerable.Range(1, 5).Select(i => Launch("watcher" + i, wait: false)).ToArray();
            for (int i = 0; i < watchers.Length; i++)
            {
                var watcher = watchers[i];
                Assert.True(Run(() => watcher.Saw("[Status] Offline"), 20), "the program did not reach its menu:\n" + watcher.Output);
                watcher.Send($"type Username Watcher{i + 1}", "click Spectator", "click Direct", "type Address 127.0.0.1:5000");
            }
            foreach (var watcher in watchers.Take(4)) watcher.Send("click Join");
            Assert.True(Run(() => session.Spectators.Count == 4, 15), "four spectators did not join");
            // Spectators hold no colour, so the host may still take Teal.
            Assert.True(Object.FindObjectsByType<UnityEngine.UI.Button>(FindObjectsSortMode.None).Single(b => b.name == "Teal").interactable);

            watchers[4].Send("click Join");
            Assert.True(Run(() => watchers[4].Saw("[Status] The lobby has no spectator slots."), 10),
                "the fifth spectator did not get the denial:\n" + watchers[4].Output);
            Run(() => false, 0.5f);
            Assert.Equal(4, session.Spectators.Count);
            Assert.Single(session.ActivePlayers);
            Assert.DoesNotContain(session.Roster, p => p.Username == "Watcher5");
        }

        // ---- the host (this process) ----

        GameSession HostLobby()
        {
            BootStart(() => SceneManager.GetActiveScene().name == "Menu" && Object.FindFirstObjectByType<Menu.MenuView>(), "no menu");
            var session = Object.FindFirstObjectByType<GameSession>();
            Assert.True(ConsoleScreen.Execute("type Username Thorin"));
            Assert.True(ConsoleScreen.Execute("click Host"));
            Assert.True(Run(() => session.State == SessionState.Lobby, 10), "the host did not open a lobby (are UDP 5000 and 47777 free?)");
            return session;
        }

        static bool Run(Func<bool> condition, float seconds) => EngineHost.RunUntil(condition, seconds);

        // ---- the other programs ----

        StartProgram Launch(string name, bool wait = true)
        {
            var program = new StartProgram(Path.Combine(data, name));
            programs.Add(program);
            if (wait) Assert.True(Run(() => program.Saw("[Status] Offline"), 20), "the program did not reach its menu:\n" + program.Output);
            return program;
        }
    }
}
