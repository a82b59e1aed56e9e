using System;
using System.Linq;
using DwarfInn;
using Gameplay;
using Player;
using Session;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Xunit.Abstractions;
using Object = UnityEngine.Object;

namespace ProjectS.Tests
{
    // Each test plays Solo into the composed Dwarf Inn from the start's menu and runs the inn's jobs there.
    public sealed class InnSceneTests : EngineTest
    {
        readonly ITestOutputHelper output;
        public InnSceneTests(ITestOutputHelper output) => this.output = output;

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

        [Fact]
        public void Probe()
        {
            var cycle = EnterInn();
            EngineHost.RunUntil(() => false, 20);
            foreach (var guest in GuestActor.Live)
                output.WriteLine($"{guest.name} {guest.Stage} at {guest.transform.position} offer={guest.Offer?.State} task={guest.GetComponent<Actors.BasicActor>().CurrentTask}");
            output.WriteLine(cycle.ClockText + " " + Text("Messages") + " price=" + Text("Price"));
        }
    }
}
