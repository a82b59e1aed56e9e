/*
 * These tests drive a hosted inn session frame by frame through EngineHost. The keeper is moved by
 * teleporting it with its CharacterController off and turned with Look, then inputs are pressed
 * and the on-screen Prompt, Context and Messages texts are polled until a condition holds or a
 * timeout passes. EnterInn must come first in every test, because it clears the scheduled guests
 * so that only guests spawned by Guest are present. The network tests start a separate client
 * program through HostForProbe and read its printed lines with Probed; that program lives in the
 * probe field and is disposed with the test.
 */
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
using Object = UnityEngine.Object;

namespace ProjectS.Tests
{
    // Each test plays Solo into the composed Dwarf Inn from the start's menu and runs part 2's jobs there.
    public sealed class InnDarkTests : EngineTest
    {
        /// <summary>
        /// Set only by HostForProbe; it stays null in the other tests, which the null-conditional
        /// in Dispose allows.
        /// </summary>
        StartProgram probe;

        public override void Dispose()
        {
            // The probe program is released before the base class's own teardown runs.
            probe?.Dispose();
            base.Dispose();
        }

        static InnDayCycle EnterInn(Action inLobby = null)
        {
            var cycle = InnSceneTests.EnterInn(inLobby);
            // Only the guests a test brings in stand in the inn: the schedule's arrivals stay away.
            var director = Object.FindFirstObjectByType<GuestDirector>();
            // The director is switched off before the despawn loop, so the frame that follows runs
            // without it acting on the emptied inn.
            director.enabled = false;
            // Live is copied first, in case Despawn removes the guest from that collection while
            // it is being walked.
            foreach (var guest in director.Live.ToArray()) guest.Despawn();
            EngineHost.Frame();
            return cycle;
        }

        static string Text(string name) => InnSceneTests.Text(name);

        /// <summary>
        /// First throws when no component of that type has the name. With duplicate names,
        /// FindObjectsSortMode.None leaves unspecified which one is found.
        /// </summary>
        static T Find<T>(string name) where T : Component =>
            Object.FindObjectsByType<T>(FindObjectsSortMode.None).First(c => c.name == name);

        // Turns the local player and its camera to face a point, as the mouse would.
        static void Look(Vector3 target)
        {
            var player = NetworkPlayer.Local;
            // The direction is measured from the view camera rather than the player's feet, so the
            // aim ray passes through the target.
            var direction = target - NetworkPlayer.LocalViewCamera.transform.position;
            // Yaw comes from Atan2(x, z): a target straight ahead on +z gives 0°, and one on +x
            // gives 90°.
            player.transform.rotation = Quaternion.Euler(0, Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg, 0);
            // Pitch is the negated elevation, so a target above the eye gives a negative pitch.
            // For example, direction (0, 1, 1) gives atan2(1, 1) = 45°, so the pitch is -45°.
            player.GetComponent<PlayerMotor>().SetLookPitch(-Mathf.Atan2(direction.y, new Vector2(direction.x, direction.z).magnitude) * Mathf.Rad2Deg);
            EngineHost.Frame();
        }

        /// <summary>
        /// A condition that never holds makes RunUntil play the full number of seconds.
        /// </summary>
        static void Run(float seconds) => EngineHost.RunUntil(() => false, seconds);

        // Walks the keeper next to a point and picks up what lies there.
        static PhysicalItem PickUp(string name) => PickUp(Find<PhysicalItem>(name));

        static PhysicalItem PickUp(PhysicalItem item)
        {
            var name = item.name;
            var player = NetworkPlayer.Local;
            // An enabled CharacterController keeps its own position and can overwrite a direct
            // transform change, so it is off while the keeper is placed.
            player.GetComponent<CharacterController>().enabled = false;
            // The keeper stands 1.2 units on +z of the item, at floor height. An item at (3, 0.9,
            // 5) gives (3, 0, 6.2).
            player.transform.position = item.transform.position + new Vector3(0, 0, 1.2f) - Vector3.up * item.transform.position.y;
            player.GetComponent<CharacterController>().enabled = true;
            var hands = player.GetComponent<InteractionController>();
            // This allows up to 15 rounds of re-aiming plus 0.2 s of play, 3 s in all. If the
            // prompt never offers Pick up, the press still happens and the assertion below reports
            // the failure.
            for (int i = 0; i < 15 && !Text("Prompt").Contains("Pick up"); i++)
            {
                Look(item.transform.position);
                Run(0.2f);
            }
            Press("mouse left");
            // The failure message lists the prompt, the held item, every hit along the aim ray
            // within 5 units, the ray origin, the blocked reason and the item's own CanInteractAt
            // verdict.
            Assert.True(EngineHost.RunUntil(() => hands.HeldItem == item, 2), "no pickup of " + name + " at " + item.transform.position + ": " + Text("Prompt") + " " + hands.HeldItem
                + string.Join(",", Physics.RaycastAll(hands.AimRay, 5).Select(h => h.collider.name + "@" + h.point)) + " from " + hands.AimRay.origin + " blocked=" + hands.BlockedReason + " can=" + item.CanInteractAt(hands, item.transform.position, out var why) + why);
            // The pickup ends before the next press: one while it still runs would cancel it.
            EngineHost.RunUntil(() => !hands.ActiveInteraction, 2);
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
            var agent = guest.GetComponent<UnityEngine.AI.NavMeshAgent>();
            // Warp moves the NavMeshAgent itself. Setting only the transform would leave the agent
            // at its old spot on the mesh.
            agent.Warp(at);
            // Speed 0 keeps the guest where the test put it; tests that need it to walk set 3.5
            // afterwards.
            agent.speed = 0;
            // Yaw 0 faces +z and 180 faces -z.
            guest.transform.SetPositionAndRotation(at, Quaternion.Euler(0, yaw, 0));
            return guest;
        }

        // Presses the mouse button the prompt names for an action, once the prompt offers it.
        static void Use(string action, string hold = "")
        {
            System.Text.RegularExpressions.Match match = null;
            // The pattern matches the rich-text form "[Left Click]</color></b> - action" in either
            // the prompt or the context text. Group 1 captures Left or Right.
            Assert.True(EngineHost.RunUntil(() => (match = System.Text.RegularExpressions.Regex.Match(Text("Prompt") + " " + Text("Context"),
                @"\[(Left|Right) Click\]</color></b> - " + action)).Success, 2), action + " is not offered: " + Text("Prompt") + " / " + Text("Context"));
            // The hold text is appended as given. For example, Use("Bind", " 2") with a Right
            // Click prompt sends "mouse right 2".
            Press("mouse " + match.Groups[1].Value.ToLowerInvariant() + hold);
        }

        /// <summary>
        /// A null Messages text counts as empty, so the check keeps waiting instead of throwing.
        /// </summary>
        static bool Logged(string text, float seconds) => EngineHost.RunUntil(() => (Text("Messages") ?? "").Contains(text), seconds);

        // Swings at a body part until the blow lands or the tries run out.
        static void Swing(GuestActor guest, string part, Func<bool> done)
        {
            // There are at most four blows. Each one stands the keeper 1.2 units on -z of the
            // guest, aims at the part's current position and waits 0.8 s. done is checked before
            // every blow, so no blow is struck once it holds.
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
            // The first stand only brings up the Swing prompt; Swing stands again before each blow
            // because the part can move.
            Stand(guest.transform.position + new Vector3(0, 0, -1.2f), guest.transform.Find("LeftArm").position);
            Assert.True(EngineHost.RunUntil(() => Text("Prompt").Contains("Swing"), 3), Text("Prompt"));

            // This Swing stops at the first damage, so the arm is hurt but still attached. InRange
            // then requires its health to lie between 1 and the maximum minus 1.
            Swing(guest, "LeftArm", () => health.PartHealth(DismembermentRegion.LeftArm) < health.MaximumLimbHealth);
            Assert.InRange(health.PartHealth(DismembermentRegion.LeftArm), 1f, health.MaximumLimbHealth - 1f);
            Swing(guest, "LeftArm", () => body.IsSevered(DismembermentRegion.LeftArm));
            Assert.Equal(0f, health.PartHealth(DismembermentRegion.LeftArm));
            // Exactly one detached part exists after the arm comes off.
            Assert.Single(Object.FindObjectsByType<DetachedBodyPart>(FindObjectsSortMode.None));

            // Coins already in the scene are recorded before the killing blow, so Except leaves
            // only the purse that the death drops.
            var purses = Object.FindObjectsByType<CurrencyItem>(FindObjectsSortMode.None);
            Swing(guest, "Head", () => health.IsDead);
            Assert.True(health.IsDead);
            var purse = Object.FindObjectsByType<CurrencyItem>(FindObjectsSortMode.None).Except(purses).Single();
            Assert.True(Logged($"{guest.Definition.DisplayName} dropped {purse.Value} coins", 3), Text("Messages"));
        }

        [Fact]
        public void AGuestGoesToLookWhereAScreamCameFromOnTheFloor()
        {
            EnterInn();
            // The scream came from a mouth at eye height, in the open and then above the purse packer, a prop narrower
            // than a guest; a guest walks below it and no higher than the floor.
            foreach (var scream in new[] { new Vector3(2.5f, 1.7f, 6.5f), new Vector3(-2.5f, 1.7f, 1.8f) })
            {
                var guest = Guest(Object.FindFirstObjectByType<GuestDirector>(), new Vector3(0, 0, 4), 0);
                // Guest sets the speed to 0; here the guest has to walk.
                guest.GetComponent<UnityEngine.AI.NavMeshAgent>().speed = 3.5f;
                guest.GetComponent<GuestKnowledge>().ServerAlert(scream);
                float highest = 0f;
                Assert.True(EngineHost.RunUntil(() =>
                {
                    highest = Mathf.Max(highest, guest.transform.position.y);
                    // Arrival is judged on the floor plane only, within 0.5 units, since the
                    // scream sits at y = 1.7, which the guest never reaches.
                    return new Vector2(guest.transform.position.x - scream.x, guest.transform.position.z - scream.z).magnitude < 0.5f;
                }, 10), "the guest did not go to look: " + guest.transform.position);
                // The guest's highest y stays between 0 and 0.05, so it never climbed onto the
                // prop.
                Assert.InRange(highest, 0f, 0.05f);
            }
        }

        [Fact]
        public void AGuestDistractedOnItsWayToAScreamLooksLongerThanItsGiveUpTime()
        {
            EnterInn();
            var guest = Guest(Object.FindFirstObjectByType<GuestDirector>(), new Vector3(0, 0, 4), 0);
            var knowledge = guest.GetComponent<GuestKnowledge>();
            var investigate = guest.GetComponent<GuestInvestigateState>();
            knowledge.ServerAlert(new Vector3(2.5f, 1.7f, 6.5f));
            Run(0.5f);
            // A jump next to the guest while it still walks there: it gives up looking only after its give-up time and the
            // distraction's extra seconds.
            guest.GetComponent<GuestAttention>().ServerNotice(AttentionKind.Jump, guest.transform.position + Vector3.back);
            // The clock starts at the distraction, not at the alert 0.5 s earlier.
            float distracted = Time.time;
            Assert.True(EngineHost.RunUntil(() => knowledge.State != KnowledgeState.Investigating, 20), "the guest never gave up");
            // giveUpSeconds is non-public, so it is read by reflection; renaming that field breaks
            // this test only when it runs.
            var giveUp = (float)typeof(GuestInvestigateState).GetField("giveUpSeconds", System.Reflection.BindingFlags.NonPublic
                | System.Reflection.BindingFlags.Instance).GetValue(investigate);
            // The window runs from 0.1 s early to 0.5 s late. With a 5 s give-up time and 3 s of
            // distraction, it accepts 7.9 to 8.5 s after the jump.
            Assert.InRange(Time.time - distracted, giveUp + investigate.DistractionSeconds - 0.1f, giveUp + investigate.DistractionSeconds + 0.5f);
        }

        [Fact]
        public void AWitnessOfABodyFleesAndTheGuardsEndTheRun()
        {
            var cycle = EnterInn();
            var director = Object.FindFirstObjectByType<GuestDirector>();
            // The witness at z = 2 faces 180°, toward the victim at z = -1.
            var witness = Guest(director, new Vector3(0, 0, 2), 180);
            var victim = Guest(director, new Vector3(0, 0, -1), 0);
            PickUp("Axe");
            Swing(victim, "LeftArm", () => victim.GetComponent<NetworkDismemberment>().IsSevered(DismembermentRegion.LeftArm));
            var knowledge = witness.GetComponent<GuestKnowledge>();
            Assert.True(EngineHost.RunUntil(() => knowledge.HasConfirmedCrime, 5), "the witness saw nothing: " + knowledge.State);
            // The witness is given walking speed only after it has confirmed the crime, so it can
            // run off.
            witness.GetComponent<UnityEngine.AI.NavMeshAgent>().speed = 3.5f;

            Assert.True(Logged($"{witness.Definition.DisplayName} escaped. Royal guards surround the inn.", 40), "no escape: " + witness.transform.position);
            Assert.True(Logged("The royal guards arrest everyone in the inn.", 5));
            Assert.Equal(RunState.Failed, cycle.Run.State);
            Assert.Equal(RunFailureCategory.GuestEscape, cycle.Run.FailureCategory);
            // A short run lets the game-over screen show before its title is compared.
            Run(0.2f);
            Assert.Equal(GameOverCopy.Get(RunFailureCategory.GuestEscape, cycle.Run.FailureVariant).Title, Text("Game Over Title"));
        }

        [Fact]
        public void BodiesGoInTheDitchAndPartsBoilIntoBones()
        {
            EnterInn();
            var victim = Guest(Object.FindFirstObjectByType<GuestDirector>(), new Vector3(6, 0, -5.5f), 0);
            var health = victim.GetComponent<NetworkHealth>();
            PickUp("Axe");
            Swing(victim, "LeftArm", () => victim.GetComponent<NetworkDismemberment>().IsSevered(DismembermentRegion.LeftArm));
            Swing(victim, "Head", () => health.IsDead);
            Assert.True(health.IsDead, "the victim lives");
            // G drops the axe, freeing the hands for dragging.
            Press("key G");
            Assert.True(EngineHost.RunUntil(() => !NetworkPlayer.Local.GetComponent<InteractionController>().HeldItem, 2), "the axe stays in hand");
            var pelvis = victim.transform.Find("Torso");
            Stand(new Vector3(6, 0, -7.3f), pelvis.position);
            Assert.True(EngineHost.RunUntil(() => Text("Prompt").Contains("Drag body"), 3), Text("Prompt"));
            Press("mouse left 3");
            Assert.True(EngineHost.RunUntil(() => Text("Prompt").Contains("Dragging body"), 3), Text("Prompt"));
            // Holding S walks the keeper back with the body in tow. The victim is expected to be
            // destroyed within 3 s, which Unity's overloaded bool reports as false.
            Press("key S 1.5");
            Assert.True(EngineHost.RunUntil(() => !victim, 3), "the body stayed at " + pelvis.position);

            // The severed arm is given 3 s to settle before it is found and picked up.
            Run(3f);
            var limb = Object.FindFirstObjectByType<DetachedBodyPart>();
            PickUp(limb.GetComponent<PhysicalItem>());
            var cauldron = Object.FindFirstObjectByType<Cauldron>();
            // The keeper stands 1.4 units on +z of the cauldron and 0.5 lower, facing its centre.
            Stand(cauldron.transform.position + new Vector3(0, -0.5f, 1.4f), cauldron.transform.position);
            // Up to three tries are made, since an add that the pot has not counted within 1.5 s
            // leaves Parts at 0.
            for (int i = 0; i < 3 && cauldron.Parts == 0; i++)
            {
                Use("Add to cauldron");
                EngineHost.RunUntil(() => cauldron.Parts == 1, 1.5f);
            }
            Assert.True(cauldron.Parts == 1, "the part stayed out of the pot: " + Text("Prompt"));
            Use("Boil 1 part");
            // The wait is the cauldron's own boil time plus 2 s.
            Assert.True(Logged("The cauldron gave up 1 bone", cauldron.BoilSeconds + 2), Text("Messages"));
            Assert.Single(Object.FindObjectsByType<Bone>(FindObjectsSortMode.None));
        }

        // The run at its money delivery, as the host's regression fixture sets it.
        static ShopTrip Delivery(InnDayCycle cycle)
        {
            var phases = cycle.Run.Definition.Phases;
            // The delivery phase is found by id and its index is passed to ServerSetPhase. First
            // throws if no phase has that id.
            Assert.True(cycle.Run.ServerSetPhase(Enumerable.Range(0, phases.Count).First(i => phases[i].id == ShopTrip.DeliveryPhaseId)));
            var trip = Object.FindFirstObjectByType<ShopTrip>();
            Assert.True(trip.IsDeliveryPhase);
            // The keeper is left facing the deposit button, which both delivery actions go
            // through.
            Stand(new Vector3(0.5f, 0, -10), Find<Transform>("Deposit Button").position);
            return trip;
        }

        [Fact]
        public void RentPaidOpensTheShopAndLeavingStartsTheNextDay()
        {
            var cycle = EnterInn();
            var ledger = Object.FindFirstObjectByType<InnLedger>();
            var trip = Delivery(cycle);
            var quota = Object.FindFirstObjectByType<QuotaRequirement>();
            // The ledger earns the rounded quota target plus 15 coins, so the deposit clears the
            // rent with coins to spare.
            ledger.ServerEarn(Mathf.RoundToInt(quota.CurrentPeriod.targetAmount) + 15);
            int day = cycle.Run.DayIndex;

            Use("Deposit and enter shop");
            Assert.True(Logged("Shop purchases are open", 4), Text("Messages"));
            // This waits for arrival at the shop and for the wall to stop, up to its half-turn
            // time plus 2 s.
            Assert.True(EngineHost.RunUntil(() => trip.IsAtShop && !trip.Wall.IsMoving, trip.Wall.HalfTurnSeconds + 2));
            Assert.True(trip.ShopArea.IsInside(NetworkPlayer.Local.transform.position), "the wall left the keeper at " + NetworkPlayer.Local.transform.position);

            int coins = ledger.TotalCoins;
            // The i && condition uses Unity's bool conversion to skip merchandise whose item no
            // longer exists.
            var lantern = Object.FindObjectsByType<ShopMerchandise>(FindObjectsSortMode.None).Select(m => m.Item).First(i => i && i.name.StartsWith("Lantern"));
            PickUp(lantern);
            Stand(new Vector3(-1, 0, -13.5f), new Vector3(-1, 0.5f, -15));
            Press("key G");
            // The lantern must come to rest free and inside the shop area, which is where a
            // purchase is counted.
            Assert.True(EngineHost.RunUntil(() => trip.ShopArea.IsInside(lantern.transform.position) && lantern.State == PhysicalItemState.Free, 2), "the lantern lies at " + lantern.transform.position);
            Stand(new Vector3(-0.5f, 0, -13.5f), Find<Transform>("Deposit Button").position);
            Use("Buy and return to inn");
            Assert.True(Logged("Bought 1 item(s) for 20 coins and 0 bones", 4), Text("Messages"));
            Assert.True(Logged("Shop closed — next day", 4), Text("Messages"));
            // The 20 coins in the log message must match the drop in the ledger's total.
            Assert.Equal(coins - 20, ledger.TotalCoins);
            Assert.Equal(day + 1, cycle.Run.DayIndex);
            Assert.Equal(cycle.Run.Definition.Phases[0].id, cycle.Run.CurrentPhase.id);
        }

        [Fact]
        public void RentMissedEndsTheRunAndRestartGivesAFreshOne()
        {
            var cycle = EnterInn();
            var ledger = Object.FindFirstObjectByType<InnLedger>();
            var quota = Object.FindFirstObjectByType<QuotaRequirement>();
            Delivery(cycle);
            Use("Deposit and enter shop");
            // Nothing was earned, so today's income falls short. The expected text comes from the
            // game's own formatter, given that income and the rounded target.
            string text = ShopTrip.QuotaFailureText(ledger.TodayIncome, Mathf.RoundToInt(quota.CurrentPeriod.targetAmount));
            Assert.True(EngineHost.RunUntil(() => cycle.Run.State == RunState.Failed, 5), "the run goes on");
            Assert.Equal(RunFailureCategory.UnpaidRent, cycle.Run.FailureCategory);
            Assert.Equal(text, cycle.Run.FailureReason);
            Run(0.2f);
            var copy = GameOverCopy.Get(RunFailureCategory.UnpaidRent, cycle.Run.FailureVariant, text);
            Assert.Equal(copy.Title, Text("Game Over Title"));
            Assert.Equal(copy.Body, Text("Game Over Body"));

            Press("key Escape");
            Press("click Restart");
            EngineHost.RunUntil(() => false, 0.2f);
            // The restart may ask for confirmation; Confirm is clicked only when that question is
            // shown.
            if (Text("Question") == Debugging.PauseMenuView.RestartConfirmation) Press("click Confirm");
            // A fresh run is a different InnDayCycle in the Running state; the `is { } fresh`
            // pattern also rejects null.
            Assert.True(EngineHost.RunUntil(() => Object.FindFirstObjectByType<InnDayCycle>() is { } fresh && fresh != cycle
                && fresh.Run.State == RunState.Running, 30), "no fresh run");
            Assert.Equal(cycle.Run.Definition.StartingDay, Object.FindFirstObjectByType<InnDayCycle>().Run.DayIndex);
        }

        // Hosts the inn on the LAN for a `--dwarf-network-client` start program with these probe flags, joined before the start.
        void HostForProbe(params string[] flags) => EnterInn(() =>
        {
            // The probe starts from data/probe with --dwarf-network-client first and the test's
            // flags after it.
            probe = new StartProgram(System.IO.Path.Combine(data, "probe"), flags.Prepend("--dwarf-network-client").ToArray());
            // This runs in EnterInn's lobby hook, so the client joins while the host is still in
            // the lobby, waiting up to 40 s.
            Assert.True(EngineHost.RunUntil(() => probe.Saw("Network validation client state: Lobby"), 40), "the probe did not join:\n" + probe.Output);
        });

        // Runs the host's frames until the probe has printed a line that starts so, and gives the rest of it.
        string Probed(string start, float seconds = 40)
        {
            string line = null;
            // Waiting also stops when the probe prints [error]. The line != null check then fails
            // the assertion with the probe's whole output.
            Assert.True(EngineHost.RunUntil(() => (line = probe.Lines.FirstOrDefault(l => l.StartsWith(start, StringComparison.Ordinal))) != null
                || probe.Saw("[error]"), seconds) && line != null, "no '" + start + "' from the probe:\n" + probe.Output);
            // Only the text after the prefix is returned. With start "INN REMOTE " and the line
            // "INN REMOTE storage=0 occupied=0", it gives "storage=0 occupied=0".
            return line.Substring(start.Length);
        }

        [Fact]
        public void AProbeClientThrowsTheRopeAndSeesTheGuestTheHostBindsAndSevers()
        {
            HostForProbe("--dwarf-network-probe", "--dwarf-network-restraint-probe");
            var rope = Find<PhysicalItem>("Rope");
            var lying = rope.transform.position;
            Assert.Equal("Rope", Probed("Network pickup probe held: "));
            Assert.Equal("Free held=none", Probed("Network throw probe state: "));
            // The pickup and throw ran on the client. The rope moving more than 0.5 units on the
            // host shows that the throw reached the server.
            Assert.True(Vector3.Distance(rope.transform.position, lying) > 0.5f, "the throw did not reach the host: " + rope.transform.position);

            // The host binds and silences a guest, then takes its arm and its head off; the probe sees the bonds as they show here.
            var guest = Guest(Object.FindFirstObjectByType<GuestDirector>(), new Vector3(0, 0, -2), 0);
            var restraint = guest.GetComponent<Actors.ActorRestraint>();
            PickUp(rope);
            Stand(guest.transform.position + new Vector3(0, 0, -1.2f), guest.transform.Find("Torso").position);
            // The server checks an action's aim against where it saw the keeper at that tick: a few ticks there first.
            Run(0.25f);
            Use("Bind", " 2");
            Assert.True(EngineHost.RunUntil(() => restraint.HandsBound && restraint.FeetBound, 3), "not bound: " + Text("Prompt"));
            Run(2);
            PickUp("Gag");
            Stand(guest.transform.position + new Vector3(0, 0, -1.2f), guest.transform.Find("Torso").position);
            Run(0.25f);
            Use("Silence", " 2");
            Assert.True(EngineHost.RunUntil(() => restraint.Silenced, 3), "not silenced: " + Text("Prompt"));
            Run(2);
            // The expected text is built from the host's flags and rope count, so the client's
            // view must match the host's exactly.
            Assert.Equal($"flags={restraint.Flags} ropes={guest.GetComponentsInChildren<LineRenderer>().Length} plunger=True", Probed("RESTRAINT REMOTE "));
            PickUp("Axe");
            Swing(guest, "LeftArm", () => guest.GetComponent<NetworkDismemberment>().IsSevered(DismembermentRegion.LeftArm));
            var limb = Object.FindObjectsByType<DetachedBodyPart>(FindObjectsSortMode.None).Single();
            // The severed limb's rope count on the host must equal the count the probe reports.
            Assert.Equal(limb.GetComponentsInChildren<LineRenderer>().Length.ToString(), Probed("RESTRAINT REMOTE detachedRopes="));
            Swing(guest, "Head", () => guest.GetComponent<NetworkHealth>().IsDead);
            Assert.Equal("True", Probed("RESTRAINT REMOTE deathCleanup="));
        }

        [Fact]
        public void APresentationProbePunchesPushesPingsAndDragsTheHostsBody()
        {
            HostForProbe("--inn-presentation-probe", "--dwarf-network-drag-probe");
            var host = NetworkPlayer.Local;
            var health = host.GetComponent<NetworkHealth>();
            // Keepers take no damage in the inn: the punches land and the host's health stays where it is.
            Assert.Equal($"accepted=True earlyUnchanged=True damage={health.MaximumHealth - health.Health}", Probed("INN TWO PEER punch "));
            Assert.Equal("True", Probed("INN TWO PEER push ragdolled="));
            Assert.Equal(host.name, Probed("Network drag probe target: "));
            // Single throws unless exactly one other player is live, the probe's keeper.
            var keeper = NetworkPlayer.LivePlayers.Single(p => p != host);
            Assert.Equal("count=1 names=" + keeper.Username, Probed("INN TWO PEER ping "));
            Assert.Equal("True", Probed("INN TWO PEER pingExpired="));
            Assert.True(probe.Saw("INN TWO PEER probe completed"), probe.Output);
        }

        [Fact]
        public void ADoorProbeWithTheRoomKeyInHandWorksTheDoorOnTheHost()
        {
            HostForProbe("--dwarf-network-door-probe");
            NetworkPlayer keeper = null;
            // keeper is assigned inside the lambda; Unity's bool conversion on it makes a missing
            // player fail the condition.
            Assert.True(EngineHost.RunUntil(() => (keeper = NetworkPlayer.LivePlayers.FirstOrDefault(p => p != NetworkPlayer.Local)) && keeper.InnArrivalReady, 20), "the probe's keeper did not arrive");
            Stand(new Vector3(0, 0, -2), new Vector3(0, 1.6f, -4));
            Run(1);
            // With the host out of the way, the probe's player turns to the nearest room key at its feet and picks it up, as its mouse would (0.12° a pixel).
            var eye = keeper.transform.position + Vector3.up * 1.6f;
            var key = Object.FindObjectsByType<PhysicalItem>(FindObjectsSortMode.None).Where(i => i.name.StartsWith("Key "))
                .OrderBy(i => Vector3.Distance(i.transform.position, eye)).First();
            var to = key.transform.position - eye;
            // Angles become mouse counts at 0.12° a pixel: a 30° turn gives round(30 / 0.12) =
            // 250. A horizontal move, then a vertical one, then a click are sent.
            probe.Send($"mouse {Mathf.RoundToInt(Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg / 0.12f)} 0",
                $"mouse 0 {Mathf.RoundToInt(Mathf.Atan2(to.y, new Vector2(to.x, to.z).magnitude) * Mathf.Rad2Deg / 0.12f)}", "mouse left");
            var hands = keeper.GetComponent<InteractionController>();
            Assert.True(EngineHost.RunUntil(() => hands.HeldItem == key, 10), "the probe's keeper did not pick up " + key.name + ":\n" + probe.Output);
            // Single throws unless exactly one door matches the held key.
            var door = Object.FindObjectsByType<Gameplay.Door>(FindObjectsSortMode.None).Single(d => d.HasMatchingKey(hands));

            Assert.Equal("storage=0 occupied=0", Probed("INN REMOTE "));
            var states = new string[3];
            for (int stage = 0; stage < 3; stage++)
            {
                states[stage] = Probed($"DOOR REMOTE stage={stage} ");
                // Each stage's line must equal the host's door state at the moment it is read.
                Assert.Equal($"open={door.IsOpen} locked={door.IsLocked} held={hands.HeldItem}", states[stage]);
            }
            // The tap opens the door, the first full use shuts and locks it, the second unlocks it.
            Assert.Equal(3, states.Distinct().Count());
        }

        [Fact]
        public void ASleepPotionThrownAtAGuestPutsItToSleep()
        {
            EnterInn();
            var guest = Guest(Object.FindFirstObjectByType<GuestDirector>(), new Vector3(0, 0, -3), 180);
            PickUp("DeepSleep Potion");
            // The keeper stands 2.5 units on +z of the guest, aiming 0.3 above its torso.
            Stand(guest.transform.position + new Vector3(0, 0, 2.5f), guest.transform.Find("Torso").position + Vector3.up * 0.3f);
            Press("key g 0.6");
            // The splash makes it drowsy; half an hour of the clock later it goes under where it stands.
            Assert.True(EngineHost.RunUntil(() => guest.IsDrowsy, 2), "the potion missed");
            Assert.True(EngineHost.RunUntil(() => guest.IsDeepAsleep, 20), "the guest stayed awake: " + guest.Stage);
        }

        [Fact]
        public void BenchmarkMeasuresTheInnAndWritesItsResults()
        {
            string output = System.IO.Path.Combine(data, "bench");
            using var program = new StartProgram(data, "-innBenchmark", "-innSeconds", "2", "-innWarmup", "1", "-innOutput", output);
            // The benchmark runs as its own program and must exit with code 0 within 90 s.
            Assert.Equal(0, program.WaitForExit(90));
            string name = System.IO.Path.Combine(output, "baseline-day-reception-0");
            var result = JsonUtility.FromJson<InnPerformanceBenchmark.Result>(System.IO.File.ReadAllText(name + ".json"));
            Assert.Equal("complete", result.status);
            Assert.Equal(7, result.guests);
            // counters and means are parallel arrays, so the draw-call mean is found at the
            // counter name's index.
            Assert.True(result.means[Array.IndexOf(result.counters, "Standard Draw Calls Count")] >= 10);
            // The CSV has one line more than the frame count in the JSON.
            Assert.Equal(result.frames + 1, System.IO.File.ReadAllLines(name + ".csv").Length);
            var png = System.IO.File.ReadAllBytes(name + ".png");
            // In a PNG, bytes 16–19 and 20–23 hold the IHDR width and height as big-endian
            // integers, after the 8-byte signature and the chunk's length and type. For example,
            // 00 00 05 00 reads as 1280.
            Assert.Equal(result.width, png[16] << 24 | png[17] << 16 | png[18] << 8 | png[19]);
            Assert.Equal(result.height, png[20] << 24 | png[21] << 16 | png[22] << 8 | png[23]);
            // The combat scenario picks up the axe by its edge and swings it at a bound guest.
            using var combat = new StartProgram(data, "-innBenchmark", "-innScenario", "combat", "-innSeconds", "2", "-innWarmup", "1", "-innOutput", output);
            Assert.True(combat.WaitForExit(90) == 0, combat.Output);
            name = System.IO.Path.Combine(output, "baseline-day-combat-0");
            result = JsonUtility.FromJson<InnPerformanceBenchmark.Result>(System.IO.File.ReadAllText(name + ".json"));
            Assert.Equal("complete", result.status);
            // At least one strike must have landed in the combat scenario.
            Assert.True(result.strikes > 0);
            Assert.Equal(result.frames + 1, System.IO.File.ReadAllLines(name + ".csv").Length);
            Assert.True(System.IO.File.Exists(name + ".png"));
        }
    }
}
