using System;
using System.Linq;
using DwarfInn;
using Gameplay;
using Interaction;
using Physical;
using Player;
using Session;
using TMPro;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;
using Object = UnityEngine.Object;

namespace ProjectS.Tests
{
    // Each test plays Solo into the composed Dwarf Inn from the start's menu and runs part 2's jobs there.
    public sealed class InnDarkTests : EngineTest
    {
        readonly ITestOutputHelper output;
        public InnDarkTests(ITestOutputHelper output) => this.output = output;

        static InnDayCycle EnterInn()
        {
            BootStart(() => Object.FindFirstObjectByType<Menu.MenuView>() && Text("Status") == "Offline", "the menu did not appear");
            Press("click Dwarf Inn");
            Press("click Solo");
            Assert.True(EngineHost.RunUntil(() => Object.FindFirstObjectByType<GameSession>().State == SessionState.InGame
                && NetworkPlayer.Local && NetworkPlayer.Local.InnArrivalReady, 30), "solo did not reach the inn: " + Text("Status"));
            var cycle = Object.FindFirstObjectByType<InnDayCycle>();
            Assert.True(EngineHost.RunUntil(() => cycle.Run.State == RunState.Running, 5), "the inn's run did not start");
            return cycle;
        }

        static string Text(string name) => Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None).FirstOrDefault(t => t.name == name)?.text;

        static T Find<T>(string name) where T : Component =>
            Object.FindObjectsByType<T>(FindObjectsSortMode.None).First(c => c.name == name);

        // Turns the local player and its camera to face a point, as the mouse would.
        static void Look(Vector3 target)
        {
            var player = NetworkPlayer.Local;
            var direction = target - NetworkPlayer.LocalViewCamera.transform.position;
            player.transform.rotation = Quaternion.Euler(0, Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg, 0);
            player.GetComponent<PlayerMotor>().SetLookPitch(-Mathf.Atan2(direction.y, new Vector2(direction.x, direction.z).magnitude) * Mathf.Rad2Deg);
            EngineHost.Frame();
        }

        static void Run(float seconds) => EngineHost.RunUntil(() => false, seconds);

        // Walks the keeper next to a point and picks up what lies there.
        static PhysicalItem PickUp(string name)
        {
            var item = Find<PhysicalItem>(name);
            var player = NetworkPlayer.Local;
            player.GetComponent<CharacterController>().enabled = false;
            player.transform.position = item.transform.position + new Vector3(0, 0, 1.2f) - Vector3.up * item.transform.position.y;
            player.GetComponent<CharacterController>().enabled = true;
            Look(item.transform.position);
            Run(0.2f);
            Press("mouse right");
            Run(0.5f);
            return item;
        }

        [Fact]
        public void Probe()
        {
            var cycle = EnterInn();
            var director = Object.FindFirstObjectByType<GuestDirector>();
            var guest = director.ServerSpawnGuest();
            Run(0.5f);
            var axe = PickUp("Axe");
            var ic = NetworkPlayer.Local.GetComponent<InteractionController>();
            output.WriteLine("held=" + ic.HeldItem + " prompt=" + Text("Prompt") + " ctx=" + Text("Context"));
            output.WriteLine("guest at " + guest.transform.position);
        }
    }
}
