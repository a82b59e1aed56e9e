/*
 * Plays the shared prototype scene solo, and once as a hosting spectator, by turning the view with
 * mouse moves and pressing buttons and keys. PlaySolo boots to the menu, runs any given menu
 * commands and waits until the local player faces the Start run station. Each turn is relative, so
 * every test tracks its heading from that station: Turn converts degrees to mouse pixels and waits
 * for the expected prompt. The tests then follow the run's phases, item handling, the door, the
 * ragdoll, spectating, emotes, pings and the metrics overlay through the state of the scene
 * objects and the visible labels.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Debugging;
using Gameplay;
using Interaction;
using Physical;
using Player;
using Session;
using TMPro;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace ProjectS.Tests
{
    // The shared prototype scene as the start composes it, played from the menu with the console's keyboard and mouse.
    // The stations stand in a ring around the spawn point, 30 degrees apart; 250 pixels of mouse turn 30 degrees.
    public sealed class PrototypeTests : EngineTest
    {
        static GameSession PlaySolo(params string[] menu)
        {
            BootStart(() => Object.FindFirstObjectByType<Menu.MenuView>() && Text("Status") == "Offline", "the menu did not appear");
            var session = Object.FindFirstObjectByType<GameSession>();
            foreach (var command in menu) Press(command);
            Press("click Solo");
            // The wait ends only when the session is in game, a local player exists and the
            // crosshair prompt ends with Start run, so every test begins facing that station.
            Assert.True(Wait(() => session.State == SessionState.InGame && NetworkPlayer.Local && Text("Prompt")?.EndsWith("Start run") == true, 30),
                "solo did not reach the showcase");
            return session;
        }

        /// <summary>
        /// Hidden labels read as null, which lets tests wait for a warning or overlay to vanish or
        /// appear.
        /// </summary>
        static string Text(string name) => Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None)
            .FirstOrDefault(t => t.name == name && t.isActiveAndEnabled)?.text;

        static bool Wait(Func<bool> condition, float seconds = 10) => EngineHost.RunUntil(condition, seconds);

        // Turns by that many degrees and waits for the prompt at the crosshair.
        static void Turn(int degrees, string prompt)
        {
            // 250 pixels per 30 degrees is 25/3 pixels per degree, so 90 degrees gives 750 pixels
            // and -60 gives -500.
            Press($"mouse {degrees * 25 / 3} 0");
            Assert.True(Wait(() => Text("Prompt")?.EndsWith(prompt) == true), $"aimed at '{Text("Prompt")}', not '{prompt}'");
        }

        /// <summary>
        /// Single fails the test if there is no component with that name or more than one.
        /// </summary>
        static T Named<T>(string name) where T : Component =>
            Object.FindObjectsByType<T>(FindObjectsSortMode.None).Single(c => c.name == name);

        [Fact]
        public void TheRunStartsAtItsStationMovesOnWorkAndRentShowsAnIncidentAndSucceedsThenResets()
        {
            PlaySolo();
            var run = Object.FindFirstObjectByType<RunController>();
            Assert.Equal("IDLE", Text("Phase"));

            Press("mouse left");
            Assert.True(Wait(() => run.State == RunState.Running && Text("Phase") == "DAY 1  •  WORK"), "the run did not start");
            Assert.Matches(@"^0[12]:\d\d$", Text("Timer"));
            Assert.Equal("RENT  0 / 100   1 day(s) remaining", Text("Quota"));

            // Start run is at 0 degrees and Work at 90.
            Turn(90, "Work");
            Press("mouse left 3.5");
            Assert.True(Wait(() => Named<ObjectiveCounter>("Bench counter").Value == 1f && Text("Requirements").Contains("✓ Counter")),
                "holding Work did not move its counter");

            Assert.True(Wait(() => Text("Warning") == "! INCIDENT !", 12), "no incident showed");
            Assert.True(Wait(() => Text("Warning") == null, 8), "the incident did not end");

            // Three clicks give 75 of the 100 rent, which must not end the phase.
            for (int i = 0; i < 3; i++) Press("click +25 rent");
            // A condition that never holds makes this a half-second pause for the run to react.
            Wait(() => false, 0.5f);
            Assert.Equal(0, run.PhaseIndex);
            // The fourth click brings the rent to 100 and moves the run to its close-up phase.
            Press("click +25 rent");
            Assert.True(Wait(() => Text("Phase") == "DAY 1  •  CLOSE UP"), "meeting the rent did not move the run on");

            Assert.True(Wait(() => run.State == RunState.Succeeded && Text("Run status").EndsWith("RESULT SUCCEEDED"), 15),
                "the close-up phase did not end in success");

            // A reset run starts with the bench's counter back at zero.
            Turn(-60, "Reset run");
            Press("mouse left");
            Assert.True(Wait(() => run.State == RunState.Idle && Text("Requirements")?.Contains("□ Counter") == true),
                "the reset left the bench's objective met");
            Assert.Equal(0f, Named<ObjectiveCounter>("Bench counter").Value);
            Turn(-30, "Start run");
            Press("mouse left");
            Assert.True(Wait(() => run.State == RunState.Running && Text("Objectives")?.StartsWith("□ Work the bench  0%") == true),
                Text("Objectives"));
        }

        [Fact]
        public void TheHostsRestartReloadsAFreshRun()
        {
            var session = PlaySolo();
            var first = Object.FindFirstObjectByType<RunController>();
            Press("mouse left");
            Assert.True(Wait(() => first.State == RunState.Running));

            Press("key Escape");
            Assert.True(Wait(() => PauseMenuView.IsOpen), "the pause menu did not open");
            Press("click Restart");
            Press("click Confirm");
            // The first controller reads as false once it is destroyed, so the wait needs a
            // different, spawned controller in the reloaded scene.
            Assert.True(Wait(() => !first && Object.FindFirstObjectByType<RunController>() is { isSpawned: true }
                && session.State == SessionState.InGame && Text("Phase") == "IDLE", 30), "the restart did not reload a fresh run");
            Assert.Equal(RunState.Idle, Object.FindFirstObjectByType<RunController>().State);
        }

        [Fact]
        public void ItemsArePickedUpStowedSocketedAndAKeyOpensTheDoorThenIsThrown()
        {
            PlaySolo();
            var hands = NetworkPlayer.Local.GetComponent<InteractionController>();
            var crate = Named<PhysicalItem>("Crate");
            var key = Named<PhysicalItem>("Key");
            var door = Object.FindFirstObjectByType<Door>();

            // The crate lies at -30 degrees; a 210 turn then faces the socket at 180, a 60 turn
            // the locked door at 240, a 30 turn the key at 270 and a -30 turn the door again.
            Turn(-30, "Pick up");
            Press("mouse left");
            Assert.True(Wait(() => hands.HeldItem == crate), "the crate was not picked up");
            // The prompt names the bound release key, G.
            Assert.True(Wait(() => Text("Prompt")?.Contains("[G]</color></b> to drop · Hold to throw") == true), Text("Prompt"));
            Press("key h");
            // The held item goes into slot 0, which the key 1 press then takes back into the hand.
            Assert.True(Wait(() => !hands.HeldItem && hands.SlotItem(0) == crate), "the crate was not stowed");
            Press("key 1");
            Assert.True(Wait(() => hands.HeldItem == crate), "the crate did not come back to hand");

            Turn(210, "Place item");
            Press("mouse left");
            Assert.True(Wait(() => Object.FindFirstObjectByType<ItemSocket>().Occupant == crate && crate.State == PhysicalItemState.Socketed),
                "the crate was not put in the socket");

            Turn(60, "Locked — you need the key.");
            Turn(30, "Pick up");
            Press("mouse left");
            Assert.True(Wait(() => hands.HeldItem == key), "the key was not picked up");
            Turn(-30, "Unlock");
            Press("mouse left 1.5");
            Assert.True(Wait(() => !door.IsLocked && Text("Prompt")?.Contains("- Open") == true), "the key did not unlock the door");
            // The next click needs the button released first, so that it counts as a new press.
            Assert.True(Wait(() => !UnityEngine.InputSystem.Mouse.current.leftButton.isPressed));   // the hold's time is over
            Press("mouse left");
            Assert.True(Wait(() => door.IsOpen), "the door did not open");

            Vector3 from = key.transform.position;
            // Holding G for one second throws the key rather than dropping it.
            Press("key g 1");
            Assert.True(Wait(() => key.State == PhysicalItemState.Free && !hands.HeldItem), "the key was not thrown");
            var body = key.GetComponent<Rigidbody>();
            // The key counts as landed once its body has stopped and it lies below 0.2 units.
            Assert.True(Wait(() => body.linearVelocity == Vector3.zero && key.transform.position.y < 0.2f), "the key did not land");
            Assert.True(Vector3.Distance(from, key.transform.position) > 1f);
        }

        [Fact]
        public void TheTestRagdollKnocksThePlayerDownAndItGetsUpToInteractAndWalk()
        {
            PlaySolo();
            var local = NetworkPlayer.Local;
            var ragdoll = local.GetComponent<NetworkRagdoll>();
            // The ragdoll station is at -150 degrees; the later 120 turn faces the crate at -30.
            Turn(-150, "Test ragdoll");
            Press("mouse left");
            Assert.True(Wait(() => ragdoll.IsRagdolled), "the player was not ragdolled");
            // Up again, it is offered the station it faces.
            Assert.True(Wait(() => !ragdoll.IsRagdolled && Text("Prompt")?.EndsWith("Test ragdoll") == true, 6), "the player did not get up");

            Turn(120, "Pick up");
            Press("mouse left");
            Assert.True(Wait(() => local.GetComponent<InteractionController>().HeldItem == Named<PhysicalItem>("Crate")),
                "the player could not pick up the crate");
            Vector3 from = local.transform.position;
            // Holding S for half a second should move the player more than 0.3 units.
            Press("key s 0.5");
            Assert.True(Wait(() => Vector3.Distance(from, local.transform.position) > 0.3f), "the player did not walk");
        }

        // The host watches from this process as a spectator; the player it watches joins from a second program.
        [Fact]
        public void AHostingSpectatorWatchesAJoinedPlayerAndSwitchesView()
        {
            // Points LAN broadcasts at the loopback broadcast address; Dispose clears the variable
            // again.
            Environment.SetEnvironmentVariable("PROJECTS_LAN_BROADCAST", "127.255.255.255");
            BootStart(() => Object.FindFirstObjectByType<Menu.MenuView>() && Text("Status") == "Offline", "the menu did not appear");
            var session = Object.FindFirstObjectByType<GameSession>();
            Press("type Username Thorin");
            Press("click Spectator");
            Press("click Host");
            Assert.True(Wait(() => session.State == SessionState.Lobby), "the host did not open a lobby (is UDP 5000 free?)");
            // The second program runs from the player folder in the test data and is disposed at
            // the end of the test.
            using var player = new StartProgram(Path.Combine(data, "player"));
            Assert.True(Wait(() => player.Saw("[Status] Offline"), 20), player.Output);
            // The joining program connects directly to this host's port 5000.
            player.Send("type Username Gimli", "click Direct", "type Address 127.0.0.1:5000", "click Join");
            // The hosting spectator does not count among the active players, so one means the
            // joined player, Gimli.
            Assert.True(Wait(() => session.ActivePlayers.Count == 1, 15), player.Output);

            Press("click Start");
            Assert.True(Wait(() => session.State == SessionState.InGame && NetworkSpectator.Local && Text("Spectator") != null, 30),
                "the spectator did not land in the showcase");
            Assert.StartsWith("SPECTATOR  •  WASD + Mouse", Text("Spectator"));
            // Each F press moves the view on: free camera, then third person on the watched
            // player, then first person, then back to the free camera.
            Press("key f");
            Assert.True(Wait(() => Text("Spectator").StartsWith("WATCHING GIMLI  •  THIRD PERSON")), Text("Spectator"));
            Press("mouse left");
            Press("key f");
            Assert.True(Wait(() => Text("Spectator").StartsWith("WATCHING GIMLI  •  FIRST PERSON")), Text("Spectator"));
            Press("key f");
            Assert.True(Wait(() => Text("Spectator").StartsWith("SPECTATOR")), Text("Spectator"));
        }

        /// <summary>
        /// Clears the broadcast override before the base cleanup, so later tests use the default
        /// setting.
        /// </summary>
        public override void Dispose()
        {
            Environment.SetEnvironmentVariable("PROJECTS_LAN_BROADCAST", null);
            base.Dispose();
        }

        [Fact]
        public void AnEmoteAPingAndTheMetricsOverlay()
        {
            PlaySolo();
            var local = NetworkPlayer.Local;

            // Holding E for a second while the mouse moves 80 pixels selects Wave from the wheel.
            Press("key e 1");
            Press("mouse 0 80");
            Assert.True(Wait(() => local.CurrentEmote == PlayerEmote.Wave), $"the wheel gave {local.CurrentEmote}");

            Press("mouse middle");
            Assert.True(Wait(() => Object.FindFirstObjectByType<WorldMarkerView>()), "no ping marker");
            // The ping lands on the face of the station straight ahead.
            var marker = Object.FindFirstObjectByType<WorldMarkerView>().transform.position;
            // The marker's z and y are compared to two decimal places.
            Assert.Equal(1.65f, marker.z, 2);
            Assert.Equal(1.6f, marker.y, 2);

            // The overlay is hidden until F3, so its label reads as null.
            Assert.Null(Text("Metrics"));
            Press("key F3");
            // The overlay counts one player of the four it reports as the limit.
            Assert.True(Wait(() => Text("Metrics")?.StartsWith("FPS ") == true && Text("Metrics").Contains("players 1/4")), Text("Metrics"));
        }
    }
}
