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
            Press("mouse left");
            Run(0.5f);
            return item;
        }

        // Puts the keeper at a point, facing another, as walking there and turning would.
        static void Stand(Vector3 at, Vector3 facing)
        {
            var player = NetworkPlayer.Local;
            player.GetComponent<CharacterController>().enabled = false;
            player.transform.position = at;
            player.GetComponent<CharacterController>().enabled = true;
            Look(facing);
        }

        static GuestActor Guest(GuestDirector director, Vector3 at, float yaw)
        {
            var guest = director.ServerSpawnGuest();
            EngineHost.Frame();
            guest.GetComponent<UnityEngine.AI.NavMeshAgent>().isStopped = true;
            guest.transform.SetPositionAndRotation(at, Quaternion.Euler(0, yaw, 0));
            return guest;
        }

        static bool Logged(string text, float seconds) => EngineHost.RunUntil(() => (Text("Messages") ?? "").Contains(text), seconds);

        // Swings at a body part until the blow lands or the tries run out.
        static void Swing(GuestActor guest, string part, Func<bool> done)
        {
            for (int i = 0; i < 4 && !done(); i++)
            {
                Stand(guest.transform.position + new Vector3(0, 0, -1.2f), guest.transform.Find(part).position);
                Press("mouse left");
                Run(0.8f);
            }
        }

        [Fact]
        public void AxeTakesLimbsAndTheDeadDropTheirPurse()
        {
            EnterInn();
            var guest = Guest(Object.FindFirstObjectByType<GuestDirector>(), new Vector3(0, 0, -2), 0);
            var health = guest.GetComponent<NetworkHealth>();
            var body = guest.GetComponent<NetworkDismemberment>();
            PickUp("Axe");
            Stand(guest.transform.position + new Vector3(0, 0, -1.2f), guest.transform.Find("LeftArm").position);
            Assert.Contains("Swing", Text("Prompt"));

            Press("mouse left");
            Run(0.8f);
            Assert.InRange(health.PartHealth(DismembermentRegion.LeftArm), 1f, health.MaximumLimbHealth - 1f);
            Swing(guest, "LeftArm", () => body.IsSevered(DismembermentRegion.LeftArm));
            Assert.Equal(0f, health.PartHealth(DismembermentRegion.LeftArm));
            Assert.Single(Object.FindObjectsByType<DetachedBodyPart>(FindObjectsSortMode.None));

            var purses = Object.FindObjectsByType<CurrencyItem>(FindObjectsSortMode.None);
            Swing(guest, "Head", () => health.IsDead);
            Assert.True(health.IsDead);
            var purse = Object.FindObjectsByType<CurrencyItem>(FindObjectsSortMode.None).Except(purses).Single();
            Assert.True(Logged($"{guest.Definition.DisplayName} dropped {purse.Value} coins", 1), Text("Messages"));
        }

        [Fact]
        public void AWitnessOfABodyFleesAndTheGuardsEndTheRun()
        {
            var cycle = EnterInn();
            var director = Object.FindFirstObjectByType<GuestDirector>();
            var witness = Guest(director, new Vector3(0, 0, 2), 180);
            var victim = Guest(director, new Vector3(0, 0, -1), 0);
            PickUp("Axe");
            Swing(victim, "LeftArm", () => victim.GetComponent<NetworkDismemberment>().IsSevered(DismembermentRegion.LeftArm));
            var knowledge = witness.GetComponent<GuestKnowledge>();
            Assert.True(EngineHost.RunUntil(() => knowledge.HasConfirmedCrime, 5), "the witness saw nothing: " + knowledge.State);
            witness.GetComponent<UnityEngine.AI.NavMeshAgent>().isStopped = false;

            Assert.True(Logged($"{witness.Definition.DisplayName} escaped. Royal guards surround the inn.", 40), "no escape: " + witness.transform.position);
            Assert.True(Logged("The royal guards arrest everyone in the inn.", 5));
            Assert.Equal(RunState.Failed, cycle.Run.State);
            Assert.Equal(RunFailureCategory.GuestEscape, cycle.Run.FailureCategory);
            Run(0.2f);
            Assert.Equal(GameOverCopy.Get(RunFailureCategory.GuestEscape, cycle.Run.FailureVariant).Title, Text("Game Over Title"));
        }
    }
}
