/*
 * Tests the ship game in one process. Each test goes through the real menu into a solo session,
 * then mixes simulated input (Press, Look) with reflected calls into the game's validation command
 * handler. Solo returns the current session state once Nassau is loaded and a local player exists,
 * and each test checks the outcome by reading replicated values off it: phase, wallet, ropes and
 * cargo. Text and Offer search the live scene on every call, so they also see HUD text and cargo
 * created after loading. Each driver command and click is followed by an EngineHost.RunUntil wait,
 * so the next line sees its effect.
 */
using System.Linq;
using Creator;
using Interaction;
using Cysharp.Threading.Tasks;
using Lorrenix;
using Player;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

namespace ProjectS.Tests
{
    // The ship game from the start: Solo into Lorrenix (or its physics test), then the player's look and clicks at the
    // console, and the game's own driver commands (jobs.md §3.5) on the host's session as `--lorrenix-control` runs them.
    public sealed class LorrenixTests : EngineTest
    {
        static LorrenixSessionState Solo(string game)
        {
            // Waits for the Menu scene to be active, with its MenuView present and SceneFlow not
            // loading, so the clicks land on a finished menu.
            BootStart(() => Object.FindFirstObjectByType<Menu.MenuView>() && SceneManager.GetActiveScene().name == "Menu"
                && Object.FindFirstObjectByType<SceneFlow>() is { IsLoading: false }, "the menu did not appear");
            Press("click " + game);
            Press("click Solo");
            // Then waits up to 30 s for a settled session with Nassau loaded and a local player.
            Assert.True(EngineHost.RunUntil(() => LorrenixSessionState.Current is { } s && !s.IsTransitioning
                && SceneManager.GetSceneByName("LorrenixNassau").isLoaded && NetworkPlayer.Local, 30), "Nassau did not load");
            return LorrenixSessionState.Current;
        }

        // One driver line (`<command> <args>`) through the host's command handler; its exceptions fail the test.
        static void Driver(string line)
        {
            // The handler type is found by name and its static Command is invoked through
            // reflection. It receives the words of "0 <command> <args>", with 0 standing in the
            // control file's command-number position.
            var handler = typeof(LorrenixSessionState).Assembly.GetType("Lorrenix.LorrenixRuntimeValidation");
            var task = (UniTask)handler.GetMethod("Command").Invoke(null, new object[] { ("0 " + line).Split(' ') });
            // Pumps the engine for up to 40 s until the UniTask leaves Pending; GetResult then
            // rethrows a faulted command's exception into the test.
            Assert.True(EngineHost.RunUntil(() => task.Status != UniTaskStatus.Pending, 40), line + " did not finish");
            task.GetAwaiter().GetResult();
        }

        // Turns the local player toward a point, as the driver's `look` command does.
        static void Look(Vector3 point)
        {
            var player = NetworkPlayer.Local;
            // The direction is measured from the view camera, not the player's root, so the aim
            // passes through the eye.
            var look = point - NetworkPlayer.LocalViewCamera.transform.position;
            // Yaw comes from atan2(x, z): a point straight along +z gives 0°, and one along +x
            // gives 90°.
            player.transform.rotation = Quaternion.Euler(0, Mathf.Atan2(look.x, look.z) * Mathf.Rad2Deg, 0);
            // Pitch comes from the height over the horizontal distance, negated: a point 1 m up
            // and 1 m away gives atan2(1, 1) = 45°, passed as -45.
            player.GetComponent<PlayerMotor>().SetLookPitch(-Mathf.Atan2(look.y, new Vector2(look.x, look.z).magnitude) * Mathf.Rad2Deg);
        }

        /// <summary>
        /// The first text component with that object name, or null if there is none, so callers
        /// compare with == or use ?. rather than dereference.
        /// </summary>
        static string Text(string name) => Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None).FirstOrDefault(t => t.name == name)?.text;

        /// <summary>
        /// Cargo still on offer at that index. Accepted boxes drop out, which is why the other
        /// offers read as empty once a contract is taken.
        /// </summary>
        static LorrenixCargo[] Offer(int index) =>
            Object.FindObjectsByType<LorrenixCargo>(FindObjectsSortMode.None).Where(c => c.offerIndex.value == index && !c.accepted.value).ToArray();

        [Fact]
        public void AContractIsTakenAtNassau()
        {
            var state = Solo("Lorrenix");
            Assert.Equal(LorrenixPhase.AtNassau, state.phase.value);
            Assert.True(EngineHost.RunUntil(() => Text("Objective") == "Nassau: choose a contract and stage supplies at the dock.", 2),
                "the HUD did not show the phase");
            Assert.All(Enumerable.Range(0, 3), i => Assert.NotEmpty(Offer(i)));
            // With the wallet set to 5, the purchase can be checked below as 5 minus the
            // configured rope price.
            Driver("funds 5");
            int ropes = state.ropes.value;
            // The player steps to the dock's edge, looks at the rope seller (as the driver's `look` does) and clicks,
            // then at the second offer.
            var player = NetworkPlayer.Local;
            // Puts the player at a fixed ship-local point on the dock side without interpolating
            // there.
            player.GetComponent<InteractionController>().ServerPlaceAt(state.ship.transform.TransformPoint(new Vector3(1.5f, 1.1f, .3f)), Quaternion.identity, false);
            // A condition that is never true makes RunUntil simply run the engine for the timeout.
            EngineHost.RunUntil(() => false, .5f);
            Look(Object.FindObjectsByType<LorrenixAction>(FindObjectsSortMode.None).Single(a => a.action == LorrenixActionKind.BuyRope).transform.position);
            // The click waits until the prompt names the action, so it goes to the rope seller and
            // not to whatever was aimed at before.
            Assert.True(EngineHost.RunUntil(() => Text("Prompt")?.EndsWith("- Buy rope · 2 coins") == true, 2), "no rope prompt");
            Press("mouse left");
            Assert.True(EngineHost.RunUntil(() => state.ropes.value == ropes + 1, 5), "no rope was bought");
            Assert.Equal(5 - state.config.ropePrice, state.wallet.value);

            // The load count is taken before accepting, because accepted cargo no longer counts in
            // Offer.
            int loads = Offer(1).Length;
            var offer = Object.FindObjectsByType<LorrenixAction>(FindObjectsSortMode.None).Single(a => a.action == LorrenixActionKind.Accept && a.offerIndex == 1);
            Look(offer.transform.position);
            Assert.True(EngineHost.RunUntil(() => Text("Prompt")?.EndsWith("- Accept " + state.Board.Description(1)) == true, 2), "no offer prompt");
            Press("mouse left");
            Assert.True(EngineHost.RunUntil(() => state.phase.value == LorrenixPhase.Loading, 2), "the click did not take the contract");
            Assert.Equal(LorrenixPhase.Loading, state.phase.value);
            Assert.Equal($"Load all {loads} loads. Tie-downs are optional. Gather aboard to depart.", state.notice.value);
            Assert.True(EngineHost.RunUntil(() => Text("Objective") == state.notice.value, 2), "the HUD did not show the notice");
            // After accepting, every cargo box belongs to offer 1 and nothing remains of offer 0.
            Assert.All(state.Cargo, c => Assert.Equal(1, c.offerIndex.value));
            Assert.Empty(Offer(0));
        }

        [Fact]
        public void AnOutOfRopeCrewGetsAnEmergencyRope()
        {
            var state = Solo("Lorrenix");
            // With no ropes at all, accepting a contract leaves the crew with exactly one.
            state.ropes.value = 0;
            Driver("accept 0");
            Assert.Equal(LorrenixPhase.Loading, state.phase.value);
            Assert.Equal(1, state.ropes.value);
        }

        [Fact]
        public void StagedGoodsArePaidAtDepartureAndInstalled()
        {
            var state = Solo("Lorrenix");
            Driver("funds 30");
            // Staging only fills the basket: the wallet stays at 30 until departure.
            Driver("stage cannon");
            Assert.True(EngineHost.RunUntil(() => state.Shop.basketCount.value == 1, 2), "the basket did not count the cannon");
            int price = state.Shop.basketCost.value;
            Assert.Equal(30, state.wallet.value);
            Driver("load");
            Driver("depart");
            // Departure charges exactly the basket cost read before loading.
            Assert.Equal(30 - price, state.wallet.value);
            Driver("install cannon 2");
            var rig = state.ship.GetComponent<LorrenixEquipmentRig>();
            // The occupant of socket 2 is the cannon, and the live item list marks it as both
            // installed and purchased.
            Assert.Equal("cannon", rig.sockets[2].socket.Occupant.GetComponent<LorrenixItem>().definition.itemKey);
            Assert.Contains(LorrenixItem.Live, i => i.definition.itemKey == "cannon" && i.installed.value && i.purchased.value);
        }

        [Fact]
        public void AFailedCheckoutRollsMoneyAndOwnershipBack()
        {
            var state = Solo("Lorrenix");
            Driver("funds 30");
            Driver("stage harpoon");
            // After the rollback the wallet is whole again and the harpoon is marked unpaid.
            Driver("checkout-rollback");
            Assert.Equal(30, state.wallet.value);
            Assert.Contains(LorrenixItem.Live, i => i.definition.itemKey == "harpoon" && i.Unpaid);
        }

        [Fact]
        public void SecuredCargoRidesTheShip()
        {
            var state = Solo("Lorrenix");
            int ropes = state.ropes.value;
            Driver("load 0");
            // Loading spends one rope per box.
            Assert.Equal(ropes - state.Cargo.Count, state.ropes.value);
            // Every box sits on its own cleat: the number of distinct non-negative cleat indices
            // equals the box count.
            Assert.Equal(state.Cargo.Count, state.Cargo.Select(c => c.cleat.value).Distinct().Count(i => i >= 0));
            Assert.All(state.Cargo, c => Assert.True(state.ship.Contains(c.transform.position)));

            // The player unties a box; a loose box is offered for securing only while SecureCargo (E) is held.
            var box = state.Cargo[0];
            var player = NetworkPlayer.Local.GetComponent<InteractionController>();
            Look(box.transform.position);
            Assert.True(EngineHost.RunUntil(() => Text("Prompt")?.EndsWith("- Untie rope") == true, 2), "no untie prompt");
            Press("mouse left");
            // An untied box has a negative cleat, and untying gives its rope back.
            Assert.True(EngineHost.RunUntil(() => box.cleat.value < 0, 2), "the box was not untied");
            Assert.Equal(ropes - state.Cargo.Count + 1, state.ropes.value);
            EngineHost.RunUntil(() => false, .3f);
            // After a short settle, with no key held, the loose box is absent from the interaction
            // options.
            Assert.DoesNotContain(player.CurrentOptions, o => o.Target == box);
            // Holding the key for 2 s brings up the secure prompt; the click then ties the box to
            // a cleat and takes the rope again.
            Press("key f 2");
            Assert.True(EngineHost.RunUntil(() => Text("Prompt")?.EndsWith("- Secure box to nearest cleat") == true, 2), "no secure prompt");
            Press("mouse left");
            Assert.True(EngineHost.RunUntil(() => box.cleat.value >= 0, 2), "the box was not secured");
            Assert.Equal(ropes - state.Cargo.Count, state.ropes.value);
            // Integrity is recorded before sailing and compared afterwards, so any damage to a box
            // during the run fails the test.
            var whole = state.Cargo.Select(c => c.integrity.value).ToArray();
            Driver("depart");
            Driver("sail");
            // On to full speed, and a few metres more there.
            float full = state.ship.GetComponent<LorrenixEquipmentRig>().SailSpeed * state.ship.sail.value;
            Assert.True(full > 3 && EngineHost.RunUntil(() => state.ship.snapshot.value.speed >= full, 20), "the ship did not reach full speed");
            float z = state.ship.transform.position.z;
            // The ship sails along +z, so a rise of 6 m in z means it kept moving at speed.
            Assert.True(EngineHost.RunUntil(() => state.ship.transform.position.z > z + 6, 5), "the ship did not sail on");
            Assert.All(state.Cargo, c => Assert.True(c.cleat.value >= 0 && state.ship.Contains(c.transform.position), c.cargoId.value + " was left behind"));
            Assert.Equal(whole, state.Cargo.Select(c => c.integrity.value));
        }

        [Fact]
        public void TheHandsTieAndLetGoOfTheSailRope()
        {
            Solo("Lorrenix");
            var player = NetworkPlayer.Local.GetComponent<InteractionController>();
            var rope = Object.FindFirstObjectByType<LorrenixSailRope>();
            // Grip looks at the rope and holds the main button for 1.5 s. The rope must then be
            // the player's station and still untied.
            void Grip()
            {
                Look(rope.transform.position);
                Press("mouse left 1.5");
                Assert.True(EngineHost.RunUntil(() => player.CurrentStation == rope, 3), "the rope was not gripped");
                Assert.False(rope.tied.value);
            }
            Grip();
            // F while gripping ties the rope and frees the station in one step.
            Press("key f 1.5");
            Assert.True(EngineHost.RunUntil(() => rope.tied.value && player.CurrentStation == null, 3), "F did not tie the rope");
            EngineHost.RunUntil(() => false, 1.5f); // the held keys come up
            Grip();
            // X lets go without tying.
            Press("key x");
            Assert.True(EngineHost.RunUntil(() => player.CurrentStation == null, 2), "X did not let go");
            Assert.False(rope.tied.value);
        }

        [Fact]
        public void DepartingSailsIntoTheVoyage()
        {
            var state = Solo("Lorrenix");
            Driver("load");
            Driver("depart");
            Assert.Equal(LorrenixPhase.Sailing, state.phase.value);
            // Departure swaps the Nassau scene for the voyage scene.
            Assert.True(SceneManager.GetSceneByName("LorrenixVoyage").isLoaded);
            Assert.False(SceneManager.GetSceneByName("LorrenixNassau").isLoaded);
            var helm = NetworkPlayer.Local.GetComponent<InteractionController>();
            Look(Object.FindFirstObjectByType<LorrenixWheel>().transform.position);
            Press("mouse left 1.5");
            // The wheel is gripped before sailing; after `sail` the ship must gain 3 m along +z
            // within 10 s.
            Assert.True(EngineHost.RunUntil(() => helm.CurrentStation is LorrenixWheel, 3), "the wheel was not gripped");
            var start = state.ship.transform.position;
            Driver("sail");
            Assert.True(EngineHost.RunUntil(() => state.ship.transform.position.z > start.z + 3, 10), "the ship did not sail north");
            Driver("anchor");
            // Anchoring brings the sail setting to exactly zero.
            Assert.Equal(0f, state.ship.sail.value);
        }

        [Fact]
        public void ThePhysicsTestTakesAJobByItself()
        {
            var state = Solo("Lorrenix Physics Test");
            // The physics test accepts a job by itself within 5 s, with no driver command.
            Assert.True(EngineHost.RunUntil(() => state.phase.value == LorrenixPhase.Loading, 5), "no job was accepted");
            Assert.NotEmpty(state.Cargo);
            Assert.All(state.Cargo, c => Assert.True(c.accepted.value));
            var water = LorrenixWater.Current;
            // The expected amplitude is 65% of the way from calm to rough times waves. For
            // example, calm 0.2, rough 1 and waves 0.5 give 0.2 + 0.65 × (0.5 - 0.2) = 0.395,
            // compared to 3 decimals at the ship's position.
            Assert.Equal(Mathf.Lerp(state.config.calmAmplitude, state.config.roughAmplitude * LorrenixWeather.Current.State.waves, .65f),
                water.Amplitude(state.ship.transform.position), 3);
            var start = state.ship.transform.position.z;
            Driver("sail");
            Assert.True(EngineHost.RunUntil(() => state.ship.transform.position.z > start + 2, 10), "the ship did not move at Nassau");
        }
    }
}
