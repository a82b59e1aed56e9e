using System;
using System.Linq;
using Cysharp.Threading.Tasks;
using DwarfInn;
using Gameplay;
using Player;
using Session;
using TMPro;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace ProjectS.Tests
{
    // Each test plays Solo into the composed Dwarf Inn from the start's menu and runs the inn's jobs there.
    public sealed class InnSceneTests : EngineTest
    {
        // Plays Solo into the inn, or hosts it on the LAN and starts once inLobby (which brings in the other programs) returns.
        internal static InnDayCycle EnterInn(Action inLobby = null)
        {
            BootStart(() => Object.FindFirstObjectByType<Menu.MenuView>() && Text("Status") == "Offline", "the menu did not appear");
            Press("click Dwarf Inn");
            if (inLobby == null) Press("click Solo");
            else
            {
                Press("click Host");
                Assert.True(EngineHost.RunUntil(() => Object.FindFirstObjectByType<GameSession>().State == SessionState.Lobby, 10), "no lobby: " + Text("Status"));
                inLobby();
                Press("click Start");
            }
            Assert.True(EngineHost.RunUntil(() => Object.FindFirstObjectByType<GameSession>().State == SessionState.InGame
                && NetworkPlayer.Local && NetworkPlayer.Local.InnArrivalReady, 30), "the keeper did not reach the inn: " + Text("Status"));
            var cycle = Object.FindFirstObjectByType<InnDayCycle>();
            Assert.True(EngineHost.RunUntil(() => cycle.Run.State == RunState.Running, 15), "the inn's run did not start");
            Wait(0.5f);
            return cycle;
        }

        internal static string Text(string name) => Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None).FirstOrDefault(t => t.name == name)?.text;

        // Turns the local player and its camera until the view points at a point, as the mouse would.
        static void Look(Vector3 target)
        {
            var player = NetworkPlayer.Local;
            var motor = player.GetComponent<PlayerMotor>();
            var view = NetworkPlayer.LocalViewCamera.transform;
            for (int i = 0; i < 5; i++)
            {
                var direction = target - view.position;
                player.transform.rotation = Quaternion.Euler(0, Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg, 0);
                float wanted = -Mathf.Atan2(direction.y, new Vector2(direction.x, direction.z).magnitude) * Mathf.Rad2Deg;
                float seen = -Mathf.Asin(Mathf.Clamp(view.forward.y, -1f, 1f)) * Mathf.Rad2Deg;
                motor.SetLookPitch(motor.LookPitch + wanted - seen);
                EngineHost.Frame();
            }
        }

        static Interaction.InteractionController Hands => NetworkPlayer.Local.GetComponent<Interaction.InteractionController>();

        static void Wait(float seconds) => EngineHost.RunUntil(() => false, seconds);

        [Fact]
        public void TheDayStartsAtTwoAndTheClockRunsAtThePlansPace()
        {
            var cycle = EnterInn();
            Assert.Equal(1, cycle.Run.DayIndex);
            Assert.Equal("reception", cycle.Run.CurrentPhase.id);
            float first = cycle.MinutesFromDayStart;
            Assert.InRange(cycle.ClockMinute, 14 * 60, 14 * 60 + 10);
            float started = Time.realtimeSinceStartup;
            Wait(2f);
            float minutes = cycle.MinutesFromDayStart - first;
            float expected = (Time.realtimeSinceStartup - started) / cycle.Plan.RealSecondsPerGameMinute;
            // A loaded machine may slow the engine's time (its frames are capped), never speed it up.
            Assert.InRange(minutes, expected * 0.5f, expected + 4f);
            Assert.Equal(cycle.ClockText, Text("Clock"));
            // The sun follows the clock, and the baked day scenario is the one blended towards night.
            Assert.Equal("Day", UnityEngine.Rendering.ProbeReferenceVolume.instance.lightingScenario);
            Assert.True(Object.FindFirstObjectByType<DayNightLight>().GetComponent<Light>().intensity > 1f, "no daylight at two in the afternoon");
        }

        [Fact]
        public void ABakingSetWithoutNightFailsTheLightingWait()
        {
            EnterInn();
            var data = Object.FindFirstObjectByType<UnityEngine.Rendering.ProbeVolumePerSceneData>();
            data.enabled = false;
            data.bakingSet = Start.InnData.BakingSet("Day");
            data.enabled = true;
            var wait = InnLightingReadiness.WaitUntilReadyAsync(NetworkPlayer.LocalViewCamera, default).AsTask();
            EngineHost.RunUntil(() => wait.IsCompleted, 15);
            var failure = Assert.IsType<InvalidOperationException>(wait.Exception?.InnerException);
            Assert.Equal("Dwarf Inn Day/Night probe data is missing.", failure.Message);
        }

        [Fact]
        public void PickingUpAllTenNotesCompletesTheTutorial()
        {
            EnterInn();
            var tutorial = NetworkPlayer.Local.GetComponent<InnNoteTutorial>();
            var notes = Object.FindObjectsByType<Notes.ReadableNote>(FindObjectsSortMode.None).OrderBy(n => n.transform.position.x).ToArray();
            Assert.Equal(InnNoteTutorial.NoteCount, notes.Length);
            foreach (var note in notes)
            {
                Assert.Equal(0, PlayerPrefs.GetInt("ProjectS.DwarfInn.TutorialCompleted.v1", 0));
                Look(note.transform.position);
                Press("mouse left");
                Assert.True(EngineHost.RunUntil(() => Hands.HeldItem, 6), "no pickup of " + note.name + ": " + Text("Prompt") + " " + Text("Context"));
                Press("key G");
                Assert.True(EngineHost.RunUntil(() => !Hands.HeldItem, 6), "no drop of " + note.name);
            }
            Assert.Equal(InnNoteTutorial.CompleteMask, tutorial.CompletedMask);
            // A world word is inked as a reference: blue, not the bold italic of a control.
            Assert.Contains("<color=#409BC5>cauldron</color>", notes.Single(n => n.Definition.Title == "The Cauldron!").Definition.FormattedBody);
            Assert.True(EngineHost.RunUntil(() => PlayerPrefs.GetInt("ProjectS.DwarfInn.TutorialCompleted.v1", 0) == 1, 6));
            Assert.False(Settings.PlayerSettingsService.Instance.Current.markTutorialNotes);
        }

        // The first guest to reach the counter with an open offer, watched from its arrival message on.
        static GuestActor WaitingGuest(out string arrival)
        {
            string seen = null;
            GuestActor guest = null;
            Assert.True(EngineHost.RunUntil(() =>
            {
                seen ??= Text("Messages")?.Split('\n').FirstOrDefault(line => line.EndsWith(" arrives"));
                // The one nearest the keeper: nobody stands between them.
                guest = GuestActor.Live.Where(g => g && g.Stage == GuestStage.Waiting && g.Offer.IsWaiting)
                    .OrderBy(g => Vector3.Distance(g.transform.position, NetworkPlayer.Local.transform.position)).FirstOrDefault();
                return guest;
            }, 30), "no guest came to the counter");
            arrival = seen;
            return guest;
        }

        // The emote wheel: held open, steered by the mouse towards an emote, committed on release at what the view points at.
        static void Emote(GuestActor guest, PlayerEmote emote)
        {
            Look(guest.transform.position + Vector3.up * 1.2f);
            float angle = (int)(emote - 1) * 360f / 6 * Mathf.Deg2Rad;
            Press("key E 1");
            Press($"mouse {Mathf.Sin(angle) * 40:0} {Mathf.Cos(angle) * 40:0}");
            var motor = NetworkPlayer.Local.GetComponent<PlayerMotor>();
            Assert.True(EngineHost.RunUntil(() => !motor.IsEmoteWheelOpen, 5), "the emote wheel stayed open");
            Wait(0.5f);
        }

        // Another guest walking up to the counter may cross the view: the keeper likes again while the guest still waits.
        static void Like(GuestActor guest)
        {
            for (int i = 0; i < 3 && guest.Stage == GuestStage.Waiting; i++) Emote(guest, PlayerEmote.Like);
        }

        [Fact]
        public void AGuestArrivesAndALikeAcceptsTheOffer()
        {
            EnterInn();
            var guest = WaitingGuest(out var arrival);
            Assert.Equal(guest.Definition.DisplayName + " arrives", arrival);
            Assert.Equal(guest.OpeningOfferPrice, guest.Offer.Price);
            // The keeper looking at the waiting guest reads its offer badge on the screen.
            var screen = new System.IO.StringWriter();
            ConsoleScreen.Attach(null, screen);
            Look(guest.transform.position + Vector3.up * 1.2f);
            Wait(0.5f);
            foreach (var line in new[] { $"[Price] {guest.Offer.Price} COINS", $"[Intent] {guest.Definition.DisplayName.ToUpperInvariant()}", "[Response] HOLD [E] TO ANSWER" })
                Assert.Contains(line + Environment.NewLine, screen.ToString());
            Like(guest);
            Assert.Equal(GuestStage.Following, guest.Stage);
            Assert.Equal(Hands, guest.Following);
            Assert.Equal(guest.Offer.Price, guest.AgreedPrice);
        }

        // Picks up the key of the room the guest asked for, then hands it over at the guest.
        static InnRoom GiveKey(GuestActor guest)
        {
            var room = InnRoom.Rooms.First(r => r.Type == guest.Definition.WantedRoom);
            var key = Object.FindObjectsByType<Physical.PhysicalItem>(FindObjectsSortMode.None)
                .First(item => item.Definition && item.Definition.HasTag(room.KeyTag));
            // The following guest may step into the view for a moment: the keeper looks again.
            for (int i = 0; i < 3 && Hands.HeldItem != key; i++)
            {
                Look(key.transform.position);
                Press("mouse left");
                EngineHost.RunUntil(() => Hands.HeldItem == key, 2);
            }
            Assert.True(Hands.HeldItem == key, "the key was not picked up");
            // The guest follows to the counter's boundary and holds up to 1.5 m short of it, which may be past the hand's
            // reach: the view follows it, and the keeper steps towards it, until the handoff is what the view aims at.
            bool Offered()
            {
                Look(guest.transform.position + Vector3.up);
                return Hands.CurrentOptions.Any(option => option.Target is GiveKeyInteraction);
            }
            for (int i = 0; i < 8 && guest.Stage == GuestStage.Following && !EngineHost.RunUntil(Offered, 2); i++) Press("key W 0.2");
            Assert.True(Offered(), $"the guest offers no key handoff: {guest.Stage} at {guest.transform.position}, options "
                + string.Join(", ", Hands.CurrentOptions.Select(option => option.Target)));
            Press("mouse left");
            Assert.True(EngineHost.RunUntil(() => guest.Stage == GuestStage.Staying, 6), "the key was not taken: " + Hands.BlockedReason);
            return room;
        }

        [Fact]
        public void TheAcceptedGuestIsRoomedWithTheKeyOfTheRoomItWanted()
        {
            EnterInn();
            var guest = WaitingGuest(out _);
            Like(guest);
            var room = GiveKey(guest);
            Assert.Equal(room, guest.Room);
            Assert.Equal(RoomState.Occupied, room.State);
            Assert.Equal(guest, room.AssignedGuest);
            var roomed = $"{room.DisplayName} room to {guest.Definition.DisplayName}";
            Assert.True(EngineHost.RunUntil(() => Text("Messages").Contains(roomed), 3), "no message: " + roomed);
            // The guest walks to the room and its bed.
            Assert.True(EngineHost.RunUntil(() => guest.AtBed, 60), "the guest did not reach the bed, at " + guest.transform.position);
            Assert.Equal(room, InnRoom.FindContaining(guest.transform.position));
        }

        // The host skips the run's clock ahead to a time of the inn day, phase by phase (the clock otherwise runs in real time).
        static void SkipTo(InnDayCycle cycle, int hour, int minute = 0)
        {
            var time = new GameClockTime(hour, minute);
            float target = cycle.Plan.MinutesFromDayStart(time);
            if (target <= cycle.MinutesFromDayStart) target += DwarfInnDayPlan.MinutesPerDay;
            while (cycle.MinutesFromDayStart < target - 0.5f)
            {
                var run = cycle.Run;
                var phase = run.CurrentPhase;
                cycle.Plan.TryGetWindow(phase.id, out var window);
                cycle.Plan.GetWindowMinutes(window, out _, out int end);
                if (target <= end)
                {
                    run.ServerSkipAhead(cycle.Plan.SecondsFromPhaseStart(phase.id, time) - run.PhaseElapsedSeconds);
                    EngineHost.Frame();
                    return;
                }
                run.ServerSkipAhead(run.RemainingSeconds);
                Assert.True(EngineHost.RunUntil(() => run.CurrentPhase != phase, 6), "the phase did not end");
            }
        }

        [Fact]
        public void AtCheckoutCollectingPaymentDropsThePurseAndTheReviewIsShown()
        {
            var cycle = EnterInn();
            var guest = WaitingGuest(out _);
            Like(guest);
            var room = GiveKey(guest);
            int price = guest.AgreedPrice;
            SkipTo(cycle, 9);
            // The HUD's lines last two seconds: each is watched for while the checkout goes on.
            var review = $"{guest.Definition.DisplayName}: positive review";
            bool reviewed = false;
            bool Shows(string line) => Text("Messages")?.Contains(line) == true;
            bool Watching(bool done) { reviewed |= Shows(review); return done; }
            Assert.True(EngineHost.RunUntil(() => Watching(guest.Stage == GuestStage.AwaitingPayment), 90),
                "the guest did not come to pay: " + guest.Stage);
            // The view aims at the chest: the room key the guest carries at its side, a click's pickup first, stays out of it.
            Look(guest.transform.position + Vector3.up * 1.4f);
            Assert.Contains("Collect payment", Text("Prompt"));
            Press("mouse left");
            Assert.True(EngineHost.RunUntil(() => guest.Stage == GuestStage.Leaving, 6), "the payment was not collected: " + Hands.BlockedReason);
            var dropped = $"{guest.Definition.DisplayName} dropped a {price}-coin purse";
            Assert.True(EngineHost.RunUntil(() => Watching(Shows(dropped)), 6), "no purse message: " + Text("Messages"));
            Assert.True(reviewed, "no review");
            var purse = Object.FindObjectsByType<CurrencyItem>(FindObjectsSortMode.None).Single(c => c.name.StartsWith("Coin Purse"));
            Assert.Equal(price, purse.Value);
            // The room key came back to the keeper's hand.
            Assert.Equal(room, InnRoom.FindByKeyItem(Hands.HeldItem));
            Assert.Equal(RoomState.Available, room.State);
            Assert.Equal(GuestReview.Positive, guest.Review);
        }

        [Fact]
        public void TheMopCleansAStainUntilTheDaysCleanupIsOver()
        {
            var cycle = EnterInn();
            var stains = Object.FindObjectsByType<Cleanable>(FindObjectsSortMode.None).OrderByDescending(c => c.transform.position.x).ToArray();
            var mop = Object.FindObjectsByType<Physical.PhysicalItem>(FindObjectsSortMode.None).Single(i => i.name == "Mop");
            Look(mop.transform.position);
            Press("mouse left");
            Assert.True(EngineHost.RunUntil(() => Hands.HeldItem == mop, 6), "the mop was not picked up");
            Look(stains[0].transform.position);
            Assert.Contains("Clean", Text("Prompt"));
            Press("mouse left 2");
            Assert.True(EngineHost.RunUntil(() => !stains[0].IsDirty, 9), "the stain is still dirty: " + stains[0].Dirt);
            Press("key G");
            Assert.True(EngineHost.RunUntil(() => !Hands.HeldItem, 6));

            SkipTo(cycle, 12);
            Assert.True(EngineHost.RunUntil(() => cycle.IsPastCleanupDeadline, 3), "not past noon: " + cycle.ClockText);
            Look(stains[1].transform.position);
            Assert.True(EngineHost.RunUntil(() => Hands.BlockedReason == InnDayCycle.CleanupLockedText, 6), "no cleanup lock: " + Hands.BlockedReason);
            Assert.True(stains[1].IsDirty);
        }

        [Fact]
        public void SleepingInBedAfterMidnightFadesAndWakesAtEight()
        {
            var cycle = EnterInn();
            var me = NetworkPlayer.Local;
            var bed = Object.FindFirstObjectByType<PlayerBedInteraction>();
            SkipTo(cycle, 0, 5);
            Look(bed.transform.position + Vector3.up * 0.25f);
            Assert.Contains("Sleep until morning", Text("Prompt"));
            Press("mouse left 1.5");
            Assert.True(EngineHost.RunUntil(() => me.IsSleeping, 9), "the keeper did not go to bed: " + Hands.BlockedReason);
            var blackout = Object.FindFirstObjectByType<SleepTransitionView>().GetComponent<CanvasGroup>();
            Assert.True(EngineHost.RunUntil(() => blackout.alpha > 0.99f, 15), "no fade to black");
            // Everyone is asleep: the night skips to three, runs to the wake at eight, and the keeper gets up.
            Assert.True(EngineHost.RunUntil(() => cycle.ClockMinute >= 3 * 60 && cycle.ClockMinute < 8 * 60, 15), "no skip to the night: " + cycle.ClockText);
            Assert.False(me.IsCollapseSleeping);
            Assert.True(EngineHost.RunUntil(() => me.IsWakingFromBed, 60), "the keeper did not wake: " + cycle.ClockText);
            Assert.InRange(cycle.ClockMinute, 8 * 60, 8 * 60 + 5);
            Assert.True(EngineHost.RunUntil(() => !me.IsSleeping, 30), "the keeper did not get up");
        }

        [Fact]
        public void AKeeperStillAwakeAtThreeCollapses()
        {
            var cycle = EnterInn();
            var me = NetworkPlayer.Local;
            SkipTo(cycle, 2, 58);
            Assert.False(me.IsSleeping);
            Assert.True(EngineHost.RunUntil(() => me.IsCollapseSleeping, 9), "no collapse at " + cycle.ClockText);
            Assert.True(me.IsSleeping);
            Assert.Equal(3 * 60, cycle.ClockMinute);
        }
    }
}
