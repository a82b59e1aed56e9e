using System.Linq;
using System.Reflection;
using Creator;
using Cysharp.Threading.Tasks;
using Lorrenix;
using Physical;
using Player;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

namespace ProjectS.Tests
{
    // The ship game's voyage from the start: Solo into Lorrenix as the driver's host player (PirateTest0), then the
    // game's own driver lines (jobs.md §3.5) as `--lorrenix-host --lorrenix-control` runs them: host commands through
    // the server's handler, player commands (look, use) through the validation client on the local player.
    public sealed class LorrenixVoyageTests : EngineTest
    {
        static LorrenixSessionState Solo()
        {
            BootStart(() => Object.FindFirstObjectByType<Menu.MenuView>() && SceneManager.GetActiveScene().name == "Menu"
                && Object.FindFirstObjectByType<SceneFlow>() is { IsLoading: false }, "the menu did not appear");
            Press("type Username PirateTest0");
            Press("click Lorrenix");
            Press("click Solo");
            Assert.True(EngineHost.RunUntil(() => LorrenixSessionState.Current is { } s && !s.IsTransitioning
                && SceneManager.GetSceneByName("LorrenixNassau").isLoaded && NetworkPlayer.Local, 30), "Nassau did not load");
            return LorrenixSessionState.Current;
        }

        static void Run(UniTask task, string line)
        {
            Assert.True(EngineHost.RunUntil(() => task.Status != UniTaskStatus.Pending, 40), line + " did not finish");
            task.GetAwaiter().GetResult();
        }

        // A host command: its exceptions (a failed `expect`) fail the test.
        static void Host(string line) =>
            Run((UniTask)typeof(LorrenixSessionState).Assembly.GetType("Lorrenix.LorrenixRuntimeValidation")
                .GetMethod("Command").Invoke(null, new object[] { ("0 " + line).Split(' ') }), line);

        // A player command on the local player, as the control file gives it.
        static void Player(string line) =>
            Run((UniTask)typeof(LorrenixSessionState).Assembly.GetType("Lorrenix.LorrenixValidationClient")
                .GetMethod("Command", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { "0 " + line, null, null }), line);

        static void Sail(LorrenixSessionState state)
        {
            Host("load");
            state.Depart();
            Assert.True(EngineHost.RunUntil(() => state.phase.value == LorrenixPhase.Sailing, 40), "the voyage did not begin");
        }

        static string Text(string name) => Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None).FirstOrDefault(t => t.name == name)?.text;

        // Hold Main on what is at that ship-local point until the condition holds.
        static void Use(string localPoint, System.Func<bool> done, string failure)
        {
            Player("look-local " + localPoint);
            Player("use Main");
            Assert.True(EngineHost.RunUntil(done, 10), failure);
        }

        [Fact]
        public void ACannonLoadedAndFiredHolesAnEnemyHullAndItSinks()
        {
            var state = Solo();
            Host("funds 100");
            Host("stage cannon");
            Sail(state);
            Host("install cannon 2");
            var cannon = state.ship.GetComponent<LorrenixEquipmentRig>().sockets[2].socket.Occupant.GetComponent<LorrenixCannon>();
            Host("enemy-near");
            var enemy = Object.FindFirstObjectByType<LorrenixEnemyShip>();
            var hull = enemy.GetComponent<LorrenixHull>();
            Host("crew 0 -1 1.1 0");
            Host("give 0 powder");
            Use("-2 1.3 0", () => cannon.loadStage.value == 1, "the powder charge was not inserted");
            Host("give 0 ball");
            Use("-2 1.3 0", () => cannon.loadStage.value == 2, "the cannonball was not inserted");
            Player("look-local -2 1.3 0");
            Player("use Main");
            Assert.True(EngineHost.RunUntil(() => cannon.IsOccupied, 2), "the ramrod was not gripped");
            // Hold Main and push the ramrod in with the mouse, then pull it back out.
            Press("mouse left 3");
            foreach (var dy in new[] { 30, 30, 30, 30, 30, 30, -30, -30, -30, -30, -30, -30 })
            {
                Press($"mouse 0 {dy}");
                EngineHost.RunUntil(() => false, .07f);
            }
            Assert.True(EngineHost.RunUntil(() => cannon.loadStage.value == 3, 5), "the ramrod did not seat the charge");
            var before = hull.sections.ToArray().Sum();
            Use("-2 1.3 0", () => cannon.loadStage.value == 0, "the firing cord did not fire");
            Assert.True(EngineHost.RunUntil(() => hull.sections.ToArray().Sum() < before, 5), "the ball did not hit the enemy hull");
            Assert.Equal(before - 60, hull.sections.ToArray().Sum(), 2);
            Host("enemy-sink");
            Assert.True(enemy.sunk.value);
        }
    }
}
