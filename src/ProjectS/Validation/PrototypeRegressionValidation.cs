/*
 * Runs host-side regression fixtures for an inn scenario, chosen by the string in command[1], and
 * defines networked deck interactions for a ship mode. The look-door fixture only turns the local
 * player toward the chosen door and returns early. Every other command needs a host and a ShopTrip
 * in the scene, runs its step and then passes only if there are exactly four live players and none
 * has a LorrenixSwimmer, ending with a PASS log line. DoorTarget resolves the same door on each
 * call, so separate commands agree on which door is used. The Lorrenix interactions show prompts
 * and availability by session phase, and apply effects only on the server after checking again.
 */
using System;
using System.Linq;
using Cysharp.Threading.Tasks;
using DwarfInn;
using Gameplay;
using Interaction;
using Physical;
using Lorrenix;
using Player;
using UnityEngine;

namespace ProjectS.Validation
{
    internal static class PrototypeRegressionValidation
    {
        /// <summary>
        /// Reads command[1] as the fixture name; door-place and door-check also read command[2], so
        /// those commands need a third element.
        /// </summary>
        public static async UniTask Command(string[] command)
        {
            var local = NetworkPlayer.Local;
            if (command[1] == "regression-look-door")
            {
                var target = DoorTarget();
                // Measures from the camera rather than the player root, so the aim includes eye
                // height.
                var offset = target.InteractionPosition - NetworkPlayer.LocalViewCamera.transform.position;
                local.transform.rotation = Quaternion.Euler(0, Mathf.Atan2(offset.x, offset.z) * Mathf.Rad2Deg, 0);
                // Yaw comes from atan2(x, z) and pitch from the elevation angle with its sign
                // flipped: a target one unit ahead and one unit up gives yaw 0 and pitch -45.
                local.GetComponent<PlayerMotor>().SetLookPitch(-Mathf.Atan2(offset.y, new Vector2(offset.x, offset.z).magnitude) * Mathf.Rad2Deg);
                return;
            }
            // Every fixture below this line moves players or changes game state through server
            // calls.
            if (!local.isServer) throw new InvalidOperationException("Host fixture required");
            var trip = UnityEngine.Object.FindAnyObjectByType<ShopTrip>();
            if (!trip) throw new InvalidOperationException("Dwarf Inn shop trip missing");
            if (command[1] == "regression-shop-enter")
            {
                if (!trip.CanEnter(out var reason)) throw new InvalidOperationException(reason);
                trip.ServerEnter();
                // Waits a fixed 2.5 seconds for the transition before checking IsAtShop, rather
                // than polling.
                await UniTask.Delay(2500);
                if (!trip.IsAtShop) throw new InvalidOperationException("Shop entry failed");
            }
            else if (command[1] == "regression-shop-leave") { PlaceCrew(trip.ShopArea.transform); await UniTask.Delay(1500); if (!trip.CanLeave(out var reason)) throw new InvalidOperationException(reason); trip.ServerLeave(); await UniTask.Delay(2500); if (trip.IsAtShop) throw new InvalidOperationException("Shop return failed"); }
            else if (command[1] == "regression-door-place")
            {
                var door = DoorTarget();
                // Finds the player named "PirateTest" plus command[2]; First throws if no such
                // player is live.
                var p = NetworkPlayer.LivePlayers.First(x => x.Username == "PirateTest" + command[2]);
                // Stands 1.3 units back from the interaction point, against the door's forward
                // direction.
                var spot = door.InteractionPosition - door.transform.forward * 1.3f;
                // Casts down from 3 units above the spot, across 10 units. It keeps hits no higher
                // than 0.05 above the spot whose normal y is over 0.6, and skips players and
                // doors. The nearest remaining hit is the highest floor, and First throws if there
                // is none.
                var floor = Physics.RaycastAll(spot + Vector3.up * 3, Vector3.down, 10, ~0, QueryTriggerInteraction.Ignore)
                    .Where(h => h.point.y <= spot.y + .05f && h.normal.y > .6f && !h.collider.GetComponentInParent<NetworkPlayer>() && !h.collider.GetComponentInParent<Door>())
                    .OrderBy(h => h.distance).First();
                // Lifts the player 0.05 off the floor and faces them along the door's forward,
                // which points back toward the door from this spot.
                p.GetComponent<InteractionController>().ServerPlaceAt(floor.point + Vector3.up * .05f, Quaternion.LookRotation(door.transform.forward), false);
                Debug.Log($"DWARF REGRESSION door={door.name} open={door.IsOpen}");
            }
            else if (command[1] == "regression-shop-prepare")
            {
                var run = trip.Run;
                // Looks up the index of the phase with id "delivery"; First throws if the
                // definition has none.
                var phase = Enumerable.Range(0, run.Definition.Phases.Count).First(i => run.Definition.Phases[i].id == "delivery");
                if (!run.ServerSetPhase(phase)) throw new InvalidOperationException("Could not enter delivery fixture phase");
                UnityEngine.Object.FindAnyObjectByType<InnLedger>().ServerEarn(10000);
                PlaceCrew(trip.Area.transform);
                await UniTask.Delay(1500);
            }
            else if (command[1] == "regression-door-check")
            {
                var door=DoorTarget();
                // bool.Parse accepts only "true" or "false", ignoring case, and throws
                // FormatException for anything else.
                if(door.IsOpen!=bool.Parse(command[2])) throw new InvalidOperationException("Door did not toggle through owner interaction");
            }
            else if (command[1] != "regression-snapshot") throw new InvalidOperationException("Unknown regression fixture");
            // A LorrenixSwimmer on any player means Lorrenix components leaked into the inn
            // fixture.
            if (NetworkPlayer.LivePlayers.Count != 4 || NetworkPlayer.LivePlayers.Any(p =>
                p.GetComponent<LorrenixSwimmer>()))
                throw new InvalidOperationException("Dwarf Inn player isolation/count failed");
            // Reports the run's phase id, which may be null, its day index and whether the trip is
            // at the shop.
            Debug.Log($"DWARF REGRESSION PASS command={command[1]} players=4 phase={trip.Run.CurrentPhase?.id} day={trip.Run.DayIndex} shop={trip.IsAtShop}");
        }

        /// <summary>
        /// FindObjectsSortMode.None gives no order, so unlocked doors are sorted by name, then x,
        /// then z, to pick the same door each time. First throws if every door is locked.
        /// </summary>
        private static Door DoorTarget() => UnityEngine.Object.FindObjectsByType<Door>(
            FindObjectsSortMode.None).Where(d => !d.IsLocked).OrderBy(d => d.name).ThenBy(d =>
                d.transform.position.x).ThenBy(d => d.transform.position.z).First();

        private static void PlaceCrew(Transform area)
        {
            // Four corners of a 0.9 by 0.9 square on the area's local x/z plane, turned into world
            // positions by TransformPoint.
            Vector3[] spots = {
                new Vector3(-.45f,0,-.45f),new Vector3(.45f,0,-.45f),
                new Vector3(-.45f,0,.45f),new Vector3(.45f,0,.45f)};
            int i = 0;
            // Gives each live player the next corner in list order, with the area's rotation.
            foreach (var p in NetworkPlayer.LivePlayers)
                p.GetComponent<InteractionController>().ServerPlaceAt(
                    area.TransformPoint(spots[i++]), area.rotation, false);
        }
    }
}

namespace Lorrenix
{
    /// <summary>
    /// Each instance handles one action kind, set in the action field, and offerIndex is used only
    /// for Accept.
    /// </summary>
    [UnityEngine.Scripting.Preserve]
    public sealed class LorrenixAction : NetworkInteraction
    {
        public LorrenixActionKind action;
        public int offerIndex;
        /// <summary>
        /// Availability for the prompt is based only on phase. Accept also needs the run to be
        /// absent or not failed, and Board and any other kind are always available.
        /// </summary>
        public override bool IsActionable {
            get { var s=LorrenixSessionState.Current;
                if(!s||s.IsTransitioning)return false;
                // BuyRope uses <= Loading, so it depends on the enum order: every phase declared
                // up to Loading allows it.
                switch(action){case LorrenixActionKind.Accept:return s.phase.value==LorrenixPhase.AtNassau&&(!s.Run||!s.Run.failed.value);
                    case LorrenixActionKind.Depart:return s.phase.value==LorrenixPhase.Loading;case LorrenixActionKind.Finish:return s.phase.value==LorrenixPhase.Delivering;
                    case LorrenixActionKind.Return:return s.phase.value==LorrenixPhase.Settled;case LorrenixActionKind.BuyRope:return s.phase.value<=LorrenixPhase.Loading;default:return true;}
            }
        }
        /// <summary>
        /// Depart and Return must be held for 5 seconds. Other kinds keep the base mode and
        /// duration.
        /// </summary>
        public override InteractionMode Mode => action is LorrenixActionKind.Depart or LorrenixActionKind.Return ?
            InteractionMode.Hold : base.Mode;
        public override float Duration => action == LorrenixActionKind.Depart || action == LorrenixActionKind.Return ? 5f : base.Duration;
        public override int RequiredHands => action == LorrenixActionKind.Board ? 1 : base.RequiredHands;
        public override string Prompt =>
            action == LorrenixActionKind.Accept ? (LorrenixSessionState.Current && LorrenixSessionState.Current.Board ? "Accept " + LorrenixSessionState.Current.Board.Description(offerIndex) : "Accept six-box shipment") :
            action == LorrenixActionKind.Depart ? "Depart Nassau" :
            action == LorrenixActionKind.Finish ? "Finish delivery" :
            action == LorrenixActionKind.Return ? "Return to Nassau" :
            action == LorrenixActionKind.BuyRope ? "Buy rope · 2 coins" : "Climb aboard / recover swimmer";
        /// <summary>
        /// Depart and Return pass their check to session.CanDepart, with true meaning the return
        /// trip. The other kinds check only the phase, and Board always passes here.
        /// </summary>
        protected override bool CanInteractWith(InteractionController p, out string reason)
        {
            var session = LorrenixSessionState.Current;
            reason = "";
            if (!session || session.IsTransitioning) { reason = "Travelling."; return false; }
            if (action == LorrenixActionKind.Depart)
                return session.CanDepart(false, out reason);
            if (action == LorrenixActionKind.Return)
                return session.CanDepart(true, out reason);
            var ok = action switch {
                LorrenixActionKind.Accept => session.phase.value == LorrenixPhase.AtNassau,
                LorrenixActionKind.Finish => session.phase.value == LorrenixPhase.Delivering,
                LorrenixActionKind.BuyRope => session.phase.value <= LorrenixPhase.Loading,
                _ => true
            };
            if (!ok) reason = "Not available in this phase.";
            return ok;
        }
        protected override void OnInteractionCompleted(InteractionController p)
        {
            // Runs only on the server, and checks again because the session may have changed
            // during a hold.
            if (!isServer || !CanInteractWith(p, out _)) return;
            var session = LorrenixSessionState.Current;
            switch (action)
            {
                case LorrenixActionKind.Accept: session.AcceptJob(offerIndex); break;
                case LorrenixActionKind.Depart: session.Depart(); break;
                case LorrenixActionKind.Finish: session.FinishDelivery(); break;
                case LorrenixActionKind.Return: session.Return(); break;
                case LorrenixActionKind.BuyRope: session.BuyRope(); break;
                case LorrenixActionKind.Board:
                    var ship = GetComponentInParent<LorrenixShip>();
                    if (ship)
                    {
                        // A player who is swimming boards directly. Otherwise the interaction acts
                        // as a rescue and searches for another swimmer.
                        var swimmer = p.GetComponent<LorrenixSwimmer>();
                        if (swimmer.swimming.value) swimmer.ServerBoard(ship);
                        else
                        {
                            LorrenixSwimmer nearest = null;
                            // 4 is the largest rescue distance. Each closer match lowers range, so
                            // the nearest one to the boarding point wins.
                            float range = 4;
                            foreach (var candidate in Player.NetworkPlayer.LivePlayers)
                            {
                                if (!candidate) continue;
                                var candidateSwimmer = candidate.GetComponent<LorrenixSwimmer>();
                                // A player without a LorrenixSwimmer is skipped; note that "is
                                // null" bypasses Unity's destroyed-object check.
                                if (candidateSwimmer is null || !candidateSwimmer.CanBoard(ship)) continue;
                                var held = candidate.GetComponent<InteractionController>().HeldItem;
                                // Only incapacitated swimmers, or those holding an item with
                                // LorrenixCargo, can be pulled aboard by someone else.
                                if (!candidateSwimmer.Incapacitated && !(held && held.GetComponent<LorrenixCargo>()))
                                    continue;
                                var d = Vector3.Distance(candidateSwimmer.transform.position,
                                    ship.boardingPoint.position);
                                if (d < range) { nearest = candidateSwimmer; range = d; }
                            }
                            if (nearest) nearest.ServerBoard(ship);
                        }
                    }
                    break;
            }
        }
    }
    [UnityEngine.Scripting.Preserve] public sealed class LorrenixAnchorDrop : LorrenixDeckInteraction
    {
        public LorrenixAnchorRope rope;
        /// <summary>
        /// The sign picks the side: -1 gives port, and 0 or more gives starboard. It also scales
        /// the ship's right vector when throwing.
        /// </summary>
        public int side = -1;
        public override InteractionChannel Channel => InteractionChannel.Main; public override string Prompt => side >= 0 ? "Drop held anchor to starboard" : "Drop held anchor to port";
        public override InteractionMode Mode => InteractionMode.Hold; public override float Duration => .8f; public override int RequiredHands => 0;
        protected override bool CanInteractWith(InteractionController player, out string reason)
        { reason = "Carry the tethered anchor to this fairlead.";
        // The player must be holding exactly the PhysicalItem on the rope's current load.
        if (!rope || !rope.load.value || player.HeldItem != rope.load.value.GetComponent<PhysicalItem>()) return false; reason = ""; return true; }
        protected override void OnInteractionCompleted(InteractionController player)
        {
            if (!isServer || !CanInteractWith(player, out _)) return;
            // Records which side the anchor went over and marks the rope untied before the throw.
            rope.side.value = side; rope.tied.value = false; var held = player.HeldItem;
            var overboard = rope.ship.transform.right * side;
            // Throws from this fairlead toward the chosen side, tilted upward by 0.7 on the
            // vertical axis.
            held.ServerThrow(player, 0f, new Ray(transform.position, overboard + Vector3.up * .7f), 0);
            var body = held.GetComponent<Rigidbody>();
            // Adds the ship's velocity at the anchor's position so the anchor keeps the deck's
            // motion. Kinematic bodies are skipped.
            if (!body.isKinematic) body.linearVelocity += rope.ship.PointVelocity(body.position);
        }
    }
}
