/*
 * Plays whole voyages in-process. Solo types a username and goes through the menu, Sail loads and
 * departs, and Outfit buys, sails with and installs a piece of equipment. The tests then mix host
 * driver commands (world setup and checks), player driver commands (look and use on the local
 * player) and direct input presses. Host and Player both invoke static Command methods found by
 * name in the game assembly and wait on the returned UniTask through Run, so an exception from a
 * command fails the test. The 0 in commands such as give and crew addresses the local player, who
 * then uses what was given. The last test instead runs the start program as a separate process,
 * drives it through a control file and reads its log.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Creator;
using Cysharp.Threading.Tasks;
using Interaction;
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
        static LorrenixSessionState Solo(string username = "PirateTest0")
        {
            BootStart(() => Object.FindFirstObjectByType<Menu.MenuView>() && SceneManager.GetActiveScene().name == "Menu"
                && Object.FindFirstObjectByType<SceneFlow>() is { IsLoading: false }, "the menu did not appear");
            // The name is typed into the menu's Username field before the game is chosen.
            Press("type Username " + username);
            Press("click Lorrenix");
            Press("click Solo");
            Assert.True(EngineHost.RunUntil(() => LorrenixSessionState.Current is { } s && !s.IsTransitioning
                && SceneManager.GetSceneByName("LorrenixNassau").isLoaded && NetworkPlayer.Local, 30), "Nassau did not load");
            return LorrenixSessionState.Current;
        }

        static void Run(UniTask task, string line)
        {
            // Pumps the engine for up to 40 s until the task leaves Pending; GetResult rethrows a
            // faulted task's exception.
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
            // Departs as soon as the crew and cargo are aboard (the hold on "Depart Nassau" completing).
            Assert.True(EngineHost.RunUntil(() =>
            {
                // Depart is retried on every engine step while the phase is still Loading, until
                // the phase becomes Sailing or 40 s pass. On failure the message lists the notice
                // and each box's ship-local position.
                if (state.phase.value == LorrenixPhase.Loading) state.Depart();
                return state.phase.value == LorrenixPhase.Sailing;
            }, 40), "the voyage did not begin: " + state.notice.value + string.Join(" ", state.Cargo.Select(b => state.ship.transform.InverseTransformPoint(b.transform.position))));
        }

        // Buys and stages a piece of equipment, sails with it and installs it in that socket.
        static T Outfit<T>(LorrenixSessionState state, string item, int socket) where T : Component
        {
            // With 100 coins the item can be staged at Nassau and paid for at departure.
            Host("funds 100");
            Host("stage " + item);
            Sail(state);
            Host($"install {item} {socket}");
            // Returns T from the socket's occupant, or null if the occupant has no such component.
            return state.ship.GetComponent<LorrenixEquipmentRig>().sockets[socket].socket.Occupant.GetComponent<T>();
        }

        static string Text(string name) => Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None).FirstOrDefault(t => t.name == name)?.text;

        // Hold Main on what is at that ship-local point until the condition holds.
        static void Use(string localPoint, System.Func<bool> done, string failure)
        {
            // look-local aims at a point in ship space, use Main acts on whatever is aimed at, and
            // the condition then gets 10 s.
            Player("look-local " + localPoint);
            Player("use Main");
            Assert.True(EngineHost.RunUntil(done, 10), failure);
        }

        [Fact]
        public void ACannonLoadedAndFiredHolesAnEnemyHullAndItSinks()
        {
            var state = Solo();
            var cannon = Outfit<LorrenixCannon>(state, "cannon", 2);
            Host("enemy-near");
            var enemy = Object.FindFirstObjectByType<LorrenixEnemyShip>();
            var hull = enemy.GetComponent<LorrenixHull>();
            // Places the local player at ship-local (-1, 1.1, 0), beside the cannon point (-2,
            // 1.3, 0) that every Use here aims at.
            Host("crew 0 -1 1.1 0");
            Host("give 0 powder");
            // Each step advances loadStage: powder gives 1, the ball 2, ramming 3, and firing
            // returns it to 0.
            Use("-2 1.3 0", () => cannon.loadStage.value == 1, "the powder charge was not inserted");
            Host("give 0 ball");
            Use("-2 1.3 0", () => cannon.loadStage.value == 2, "the cannonball was not inserted");
            Player("look-local -2 1.3 0");
            Player("use Main");
            Assert.True(EngineHost.RunUntil(() => cannon.IsOccupied, 2), "the ramrod was not gripped");
            // Hold Main and push the ramrod in with the mouse, then pull it back out.
            Press("mouse left 3");
            // Six moves of +30 and then six of -30, about 0.07 s apart, push the ramrod in and
            // pull it back out.
            foreach (var dy in new[] { 30, 30, 30, 30, 30, 30, -30, -30, -30, -30, -30, -30 })
            {
                Press($"mouse 0 {dy}");
                EngineHost.RunUntil(() => false, .07f);
            }
            Assert.True(EngineHost.RunUntil(() => cannon.loadStage.value == 3, 5), "the ramrod did not seat the charge");
            // Sum of the enemy hull's section values before the shot.
            var before = hull.sections.ToArray().Sum();
            // The barrel is fixed: the gunner pulls the cord as the roll brings it level with the enemy's side.
            Assert.True(EngineHost.RunUntil(() => Mathf.Abs((cannon.AimRotation * Vector3.forward).y) < .005f && enemy.transform.up.y > .9995f, 20),
                "the barrel never came level");
            Use("-2 1.3 0", () => cannon.loadStage.value == 0, "the firing cord did not fire");
            Assert.True(EngineHost.RunUntil(() => hull.sections.ToArray().Sum() < before, 5), "the ball did not hit the enemy hull");
            // One hit removes exactly 60 from the section total, to 2 decimals.
            Assert.Equal(before - 60, hull.sections.ToArray().Sum(), 2);
            Host("enemy-sink");
            // Checked at once after the command, because Host waits for enemy-sink to finish.
            Assert.True(enemy.sunk.value);
        }

        [Fact]
        public void ACutlassBlowAndAPistolShotWoundAPirate()
        {
            var state = Solo();
            Sail(state);
            Host("enemy-near");
            var enemy = Object.FindFirstObjectByType<LorrenixEnemyShip>();
            // The player stands before a pirate (on the server's record a moment later) and looks at it, at its chest
            // unless told.
            NetworkHealth Face(int crew, float away, float height = .9f)
            {
                // Face places the local player in the enemy ship's space, `away` metres along z
                // from the pirate. It waits half a second, then aims at the pirate `height` above
                // its origin.
                var pirate = enemy.crew[crew].GetComponent<NetworkHealth>();
                var at = enemy.transform.InverseTransformPoint(pirate.transform.position);
                Host($"enemy-crew 0 {at.x} 1.1 {at.z + away}");
                EngineHost.RunUntil(() => false, .5f);
                Player($"look-enemy {at.x} {at.y + height} {at.z}");
                return pirate;
            }
            // The cartridges are stowed first, so the pistol given later reloads from them.
            Host("give 0 cartridge 0");
            Host("give 0 cutlass");
            var cut = Face(0, 1.6f);
            float health = cut.Health;
            Player("use Main");
            Assert.True(EngineHost.RunUntil(() => cut.Health < health, 3), "the cutlass did not wound the pirate");

            // The pistol, away from the dropped cutlass and before a pirate that holds still: charged, shot seated and
            // rammed from the stowed cartridges (three holds), then fired at its waist, a shot that would meet the deck
            // beyond it within its first step.
            Player("drop");
            Host("give 0 pistol");
            enemy.crew[1].enabled = false;
            var shot = Face(1, 2.5f, .5f);
            var pistol = NetworkPlayer.Local.GetComponent<InteractionController>().HeldItem.GetComponent<LorrenixPistol>();
            // Three uses of Main, each waited on until reloadStage equals the loop count: 1, 2,
            // then 3.
            for (int stage = 1; stage <= 3; stage++)
            {
                Player("use Main");
                Assert.True(EngineHost.RunUntil(() => pistol.reloadStage.value == stage, 5), "reload stage " + stage);
            }
            health = shot.Health;
            // The fourth use fires the loaded pistol.
            Player("use Main");
            Assert.True(EngineHost.RunUntil(() => shot.Health < health, 3), "the pistol ball did not wound the pirate");
        }

        [Fact]
        public void APirateAtMeleeRangeWarnsAndSwingsOnce()
        {
            // The driver's wind-up check fights PirateTest1, a few seconds after the encounter comes near.
            var state = Solo("PirateTest1");
            Sail(state);
            Host("enemy-near");
            EngineHost.RunUntil(() => false, 4);
            // enemy-windup carries its own check; if it throws, Host fails the test.
            Host("enemy-windup");
        }

        [Fact]
        public void TheEnemysChestRidesItsShipAndAStolenChestRidesOurs()
        {
            var state = Solo();
            Sail(state);
            var enemy = Object.FindFirstObjectByType<LorrenixEnemyShip>();
            // The chest is the single merchandise item with a loot component; Single fails if
            // there are none or several.
            var chest = enemy.merchandise.Single(i => i.GetComponent<LorrenixLoot>());
            EngineHost.RunUntil(() => false, 6);
            // After 6 s of engine time, the chest must still lie within the enemy ship's bounds.
            Assert.True(enemy.GetComponent<LorrenixShip>().Contains(chest.transform.position), "the enemy's chest was left behind");

            // Stolen onto the crew's deck at full sail in a storm, however the deck heaves and pitches then, it rides it.
            Host("weather storm");
            Host("sail");
            Host("enemy-near");
            // Full speed uses the same rule as in the ship tests: the rig's SailSpeed times the
            // sail setting.
            float full = state.ship.GetComponent<LorrenixEquipmentRig>().SailSpeed * state.ship.sail.value;
            Assert.True(EngineHost.RunUntil(() => state.ship.snapshot.value.speed >= full, 20), "the ship did not reach full speed");
            // Twelve steals in a row, each followed by 4 m more of sailing; the chest must still
            // be aboard after every one.
            for (int steal = 0; steal < 12; steal++)
            {
                Host("enemy-steal");
                float z = state.ship.transform.position.z;
                Assert.True(EngineHost.RunUntil(() => state.ship.transform.position.z > z + 4, 5), "the ship did not sail on");
                Assert.True(state.ship.Contains(chest.transform.position), $"stolen chest {steal} was left behind at {state.ship.transform.InverseTransformPoint(chest.transform.position)}");
            }
        }

        [Fact]
        public void TheHarpoonsRecoveryLineIsTiedAndReleased()
        {
            var state = Solo();
            var gun = Outfit<LorrenixHarpoon>(state, "harpoon", 4);
            Assert.True(gun.loaded.value);
            // Each line box, aimed at (in ship space), offers its own action over the gun's grip.
            void Line(LorrenixHarpoonLineActionKind kind, System.Func<bool> done)
            {
                // Finds the one line action of that kind among the harpoon's children and converts
                // its world position into ship space for Use.
                var box = gun.GetComponentsInChildren<LorrenixHarpoonLineAction>().Single(a => a.action == kind).transform.position;
                var p = state.ship.transform.InverseTransformPoint(box);
                Use($"{p.x} {p.y} {p.z}", done, kind + " did not act on the line");
            }
            // Places the player at ship-local (0.6, 1.1, 3.4) to reach the harpoon installed in
            // socket 4.
            Host("crew 0 .6 1.1 3.4");
            EngineHost.RunUntil(() => false, .5f); // the server's record of the player's aim catches up with the move
            int ropes = state.ropes.value;
            Line(LorrenixHarpoonLineActionKind.Tie, () => gun.lineFitted.value);
            // Tying uses one rope. Releasing gives none back, so the count stays at ropes - 1.
            Assert.Equal(ropes - 1, state.ropes.value);
            Line(LorrenixHarpoonLineActionKind.Release, () => !gun.lineFitted.value);
            Assert.Equal(ropes - 1, state.ropes.value);
        }

        [Fact]
        public void TheCrewBailsRepairsSwimsIsRevivedAndAWipeSettlesWithNoPay()
        {
            var state = Solo();
            Sail(state);
            var hull = state.ship.GetComponent<LorrenixHull>();
            // The damage makes exactly one leak, and the flooding then rises on its own.
            Host("hull-damage -1 -2 30");
            Assert.Equal(1, hull.Leaks);
            Assert.True(EngineHost.RunUntil(() => hull.flooding.value > 0, 5), "the leak did not flood");
            // The flooding is fixed at 40, so bailing must bring it below 30 within 10 s.
            Host("flood 40");
            Host("crew 0 0 1.1 -1.6");
            Use("0 1.1 -2.6", () => hull.flooding.value < 40 - 10, "bailing did not lower the flooding");
            Host("give 0 wood 0");
            Host("give 0 hammer");
            Host("crew 0 -1 1.1 -1");
            // If section 0 started at 100, the 30 damage left 70, and one repair of 25 gives the
            // expected 95; the leak is then gone.
            Use("-1.6 1.1 -2", () => hull.sections[0] == 95, "the repair did not mend section 1 by 25");
            Assert.Equal(0, hull.Leaks);
            Assert.DoesNotContain(LorrenixItem.Live, i => i.definition.itemKey == "wood" && i.units.value == 3);

            var swimmer = NetworkPlayer.Local.GetComponent<LorrenixSwimmer>();
            // water 0 puts the player in the water, and placecrew brings the crew back aboard
            // afterwards.
            Host("water 0");
            Assert.True(EngineHost.RunUntil(() => swimmer.swimming.value, 5), "overboard, the player did not swim");
            Host("placecrew");

            // 150 damage leaves the player incapacitated; revive clears that at once.
            Host("damage 0 150");
            Assert.True(swimmer.Incapacitated);
            Host("revive 0");
            Assert.False(swimmer.Incapacitated);

            Host("kill");
            // A wipe settles with no payment, a "Crew lost:" notice, and a return to Nassau within
            // 15 s with the player alive.
            Assert.True(EngineHost.RunUntil(() => state.phase.value == LorrenixPhase.Settled, 5), "the wipe did not settle");
            Assert.Equal(0, state.payment.value);
            Assert.StartsWith("Crew lost:", state.notice.value);
            Assert.EndsWith("Paid 0 coins.", state.notice.value);
            Assert.True(EngineHost.RunUntil(() => state.phase.value == LorrenixPhase.AtNassau, 15), "the crew did not return to Nassau");
            Assert.False(NetworkPlayer.Local.IsDead);
        }

        [Fact]
        public void ADeliveryIsSettledPaidAndCashedOutAndTheTributeDecidesTheRun()
        {
            var state = Solo();
            Sail(state);
            // The total value and count of the cargo are read before delivery, to check the
            // settlement below.
            int cargo = state.Cargo.Sum(b => b.value.value), boxes = state.Cargo.Count;
            Host("berth");
            Host("deliver");
            Assert.True(EngineHost.RunUntil(() => state.delivered.value == boxes && state.phase.value == LorrenixPhase.Delivering, 5), "the boxes were not delivered");
            Host("finish");
            // Payment equals the summed value of the delivered boxes, and it lands in the wallet.
            Assert.Equal($"Shipment settled: {boxes} delivered, 0 destroyed, 0 missing. Deaths 0. Paid {cargo} coins.", state.notice.value);
            Assert.Equal(cargo, state.wallet.value);
            Host("lootload 1");
            // The treasure is the only live loot item inside the ship after lootload.
            var treasure = LorrenixItem.Live.Single(i => i.GetComponent<LorrenixLoot>() && state.ship.Contains(i.transform.position)).GetComponent<LorrenixLoot>();
            int value = treasure.value.value;
            Host("return");
            Assert.True(EngineHost.RunUntil(() => state.phase.value == LorrenixPhase.AtNassau, 15), "the ship did not return");
            var treasury = state.GetComponent<LorrenixTreasury>();
            // The treasure stays pending at Nassau until lootcash clears it.
            Assert.True(treasury.pending.value);
            Host("lootcash 1");
            Assert.True(EngineHost.RunUntil(() => !treasury.pending.value, 10), "the treasure was not cashed out");
            // Wallet and earnings both equal cargo plus treasure value, and the return advanced
            // the run to day 2.
            Assert.Equal(cargo + value, state.wallet.value);
            Assert.Equal(cargo + value, state.Run.earnings.value);
            Assert.Equal(2, state.Run.day.value);

            int target = state.Run.Target;
            Host("tribute-credit day2 0");
            // Day 3 is credited exactly what the target still lacks. For example, a target of 120
            // with 40 from cargo and 30 from treasure takes a credit of 50, which meets the
            // tribute and starts period 1.
            Host($"tribute-credit day3 {target - cargo - value}");
            Assert.Equal($"Tribute met: {target}/{target}. A new three-day period begins.", state.Run.result.value);
            Assert.Equal(1, state.Run.period.value);
            // Three credits of 5 make 15 for the new period, below the target, so the run is
            // marked failed.
            Host("tribute-credit day4 5");
            Host("tribute-credit day5 5");
            Host("tribute-credit day6 5");
            Host("expect failed 1");
            Assert.True(EngineHost.RunUntil(() => Text("Result") is { } text && text.Contains($"Blackbeard's Tribute missed: 15/{state.Run.Target} coins earned in three days."), 2),
                "the failure overlay did not show");
            Press("click Restart run");
            // Restart must produce a new session object, not the old state reused, back at Nassau.
            Assert.True(EngineHost.RunUntil(() => LorrenixSessionState.Current is { } s && s != state && !s.IsTransitioning
                && s.phase.value == LorrenixPhase.AtNassau, 30), "the host's restart gave no fresh run");
            var fresh = LorrenixSessionState.Current;
            Assert.Equal(1, fresh.Run.day.value);
            Assert.False(fresh.Run.failed.value);
            Assert.Equal(0, fresh.Run.earnings.value);
        }
        // The validation driver as an operator runs it: the start program with `--lorrenix-host --lorrenix-peers 1
        // --lorrenix-control <file>`, one command written into the file at a time, its log lines read back.
        [Fact]
        public void TheDriversHostCommandsSailSettleAndFailTheRun()
        {
            // One host fits on this machine (UDP 5000): wait while another program holds the port.
            for (var until = DateTime.UtcNow.AddSeconds(90); ; System.Threading.Thread.Sleep(500))
                try { new System.Net.Sockets.UdpClient(5000).Dispose(); break; }
                catch (System.Net.Sockets.SocketException) when (DateTime.UtcNow < until) { }
            var control = Path.Combine(data, "host.txt");
            using var program = new StartProgram(Path.Combine(data, "host"), "--lorrenix-host", "--lorrenix-peers", "1", "--lorrenix-control", control);
            var lines = program.Lines;
            // Polls the log until a line matches. On failure it prints the last 30 lines, dropping
            // bracketed lines other than [error] and [Status].
            string Seen(string pattern, int seconds = 60)
            {
                var until = DateTime.UtcNow.AddSeconds(seconds);
                while (DateTime.UtcNow < until)
                {
                    var line = lines.LastOrDefault(l => Regex.IsMatch(l, pattern));
                    if (line != null) return line;
                    if (lines.Any(l => l.StartsWith("[exception]"))) break;
                    System.Threading.Thread.Sleep(100);
                }
                Assert.Fail($"no line like '{pattern}':\n" + string.Join("\n", lines.Where(l => !l.StartsWith("[") || l.StartsWith("[error]") || l.StartsWith("[Status]")).TakeLast(30)));
                return null;
            }
            int n = 0;
            void Command(string command)
            {
                // Writes a numbered command; the rising number keeps each echo pattern unique.
                File.WriteAllText(control, $"{++n} {command}");
                Seen(Regex.Escape($"LORRENIX CLIENT command={n} {command}"));
            }
            Seen("^LORRENIX CLIENT joined=InGame peer=0");
            Seen(@"^\[Objective\] Nassau: choose a contract");
            Command("load");
            Command("depart");
            Command("hull-damage -1 -2 30");
            // The receipt line logged while sailing reports the one leak made by the damage.
            Assert.Contains("leaks=1", Seen("^LORRENIX RECEIPT phase=Sailing"));
            Command("berth");
            Command("deliver");
            // Nothing has been paid when delivery ends; payment comes with finish.
            Command("expect payment 0");
            Command("finish");
            // Captures the delivered count and the coins paid from the settlement line, so the
            // following expects use the real numbers.
            var settled = Regex.Match(Seen(@"Shipment settled: \d+ delivered"), @"Shipment settled: (\d+) delivered, 0 destroyed, 0 missing\. Deaths 0\. Paid (\d+) coins\.");
            Assert.True(settled.Success);
            var paid = settled.Groups[2].Value;
            Command("expect delivered " + settled.Groups[1].Value);
            Command("expect payment " + paid);
            Command("expect wallet " + paid);
            Assert.Contains($"LORRENIX ASSERT wallet={paid} passed", lines);
            Command("return");
            // The day 2 line shows the paid amount as the tribute earned so far, against 120.
            Seen(@"Day 2 · 2 days left / Tribute " + paid + " / 120");
            Command("expect day 2");
            // Two zero credits leave the total at what was paid, so the expect below requires the
            // failure flag.
            Command("tribute-credit second 0");
            Command("tribute-credit third 0");
            Command("expect failed 1");
            Seen($"Blackbeard's Tribute missed: {paid}/120 coins earned in three days");
            Command("restart");
            // The restart goes back to day 1 with no tribute earned.
            Seen(@"Day 1 · 3 days left / Tribute 0 / 120");
            Command("expect day 1");
            Command("expect failed 0");
        }
    }
}
