/*
 * Runs scripted server-side commands against a live session to force it into a chosen state and
 * then check that state. Command reads the verb from element 1 of the array and any arguments from
 * the elements after it. Most verbs change the session's ship, cargo, items, players, weather or
 * enemies, either by setting their networked values directly or by calling their server methods.
 * Assertion verbs throw InvalidOperationException with diagnostic text on a mismatch and log a
 * "LORRENIX ASSERT" line when they pass. Every call that does not throw ends by logging a receipt
 * built by Describe; PlaceCrew and EnemyWindup are helpers that some verbs call.
 */
using Physical;
using System;
using Cysharp.Threading.Tasks;
using System.Linq;
using System.Reflection;
using System.Threading;
using Interaction;
using Player;
using PurrNet;
using UnityEngine;
using Random = UnityEngine.Random;
using UnityEngine.SceneManagement;
using System.Globalization;

namespace Lorrenix
{
    /// <summary>
    /// Holds no state of its own. Every call reads the session through
    /// LorrenixSessionState.Current, and the objects it touches are found through live registries
    /// or scene searches.
    /// </summary>
    internal static class LorrenixRuntimeValidation
    {
        /// <summary>
        /// Element 0 of the array is never read. Element 1 picks the case, so an array shorter than
        /// two elements throws before anything happens. Argument parsing uses int.Parse or
        /// float.Parse, so malformed text throws. Some float parses pass InvariantCulture and
        /// others use the current culture. An exception ends the call before the receipt is logged,
        /// and the returned UniTask carries that exception to the caller.
        /// </summary>
        public static async UniTask Command(string[] command)
        {
            var state = LorrenixSessionState.Current;
            // Clients, and calls made when there is no current session, return at once and log no
            // receipt, so only the server instance ever changes or checks state here.
            if (state == null || !state.isServer) return;
            // A verb that matches no case reaches the empty default and still logs the receipt,
            // which makes an unknown verb a way to dump state.
            switch (command[1])
            {
                case "load":
                {
                    // Records each live cargo's ID before acceptance, keyed by the cargo object,
                    // so the check below can detect any ID that acceptance rewrote. Where(b => b)
                    // relies on Unity's bool conversion to skip destroyed objects.
                    var expectedIds = state.Cargo.Where(b => b).ToDictionary(b => b, b => b.cargoId.value);
                    // The optional third element is the job index, and it defaults to 0. The phase
                    // check that follows is what shows the acceptance actually took effect.
                    state.AcceptJob(command.Length > 2 ? int.Parse(command[2]) : 0);
                    if (state.phase.value != LorrenixPhase.Loading)
                        throw new InvalidOperationException("Fixture loading requires an accepted job and at least one rope.");
                    // The hull is frozen before cargo is placed on it. The "sail", "deliver" and
                    // "berth"/"sea-test" verbs are the ones that set Frozen back to false.
                    state.ship.Frozen = true;
                    foreach (var pair in expectedIds)
                        if (pair.Key.cargoId.value != pair.Value) throw new InvalidOperationException("Acceptance changed a cargo ID");
                    // The index advances for every live cargo, including held cargo that is not
                    // moved, so a held item still uses up its cleat and side slot.
                    var index = 0;
                    foreach (var cargo in state.Cargo)
                    {
                        if (!cargo) continue;
                        // Only cargo that nobody is holding is repositioned. Held cargo keeps its
                        // place in the holder's grip.
                        if (cargo.GetComponent<Physical.PhysicalItem>().HolderCount == 0)
                        {
                            // Cleats are assigned round-robin, 0.12 above the cleat, and the side
                            // alternates ±1.3 along the ship's right axis. With three cleats:
                            // index 0 goes to cleat 0 at +1.3, index 1 to cleat 1 at -1.3, and
                            // index 3 to cleat 0 at -1.3.
                            var position = state.ship.cleats[index % state.ship.cleats.Length].position +
                                           Vector3.up * 0.12f + state.ship.transform.right * (index % 2 == 0 ? 1.3f : -1.3f);
                            var body = cargo.GetComponent<Rigidbody>();
                            // The body is made non-kinematic so it can settle under physics. Both
                            // the rigidbody and the transform are moved so they agree before the
                            // sync further down.
                            body.isKinematic = false;
                            body.position = position;
                            cargo.transform.position = position;
                            body.angularVelocity = body.linearVelocity = Vector3.zero;
                            // SuppressImpacts(3f) is called right after the teleport, so the jump
                            // happens inside the window that call sets up.
                            cargo.SuppressImpacts(3f);
                        }
                        index++;
                    }
                    // Pushes the changed transforms into the physics scene before the wait, so the
                    // settling simulation starts from the new poses.
                    Physics.SyncTransforms();
                    // Waits 700 ms so the dropped cargo can come to rest before it is tied.
                    await UniTask.Delay(700);
                    // Cargo that is still loose and untied (a cleat below zero) gets the
                    // non-public OnInteractionCompleted invoked through reflection with a null
                    // argument, standing in for a player finishing the tie interaction. If
                    // GetMethod found nothing, the null-forgiving operator would let Invoke throw
                    // a NullReferenceException.
                    foreach (var cargo in state.Cargo.Where(c => c && c.GetComponent<Physical.PhysicalItem>().HolderCount == 0 && c.cleat.value < 0))
                        typeof(LorrenixCargo).GetMethod("OnInteractionCompleted", BindingFlags.Instance | BindingFlags.NonPublic)!
                            .Invoke(cargo, new object?[] { null });
                    break;
                }
                case "depart":
                {
                    // This manifest is keyed by cargo ID, not by object, and stores integrity and
                    // cleat. That way the comparison after the scene transition does not depend on
                    // the same object references surviving.
                    var expected = state.Cargo.Where(b => b).ToDictionary(b => b.cargoId.value,
                        b => (b.integrity.value, b.cleat.value));
                    // Departs twice and reads the transition ID between the calls. The second call
                    // must leave that ID unchanged, which is the duplicate-departure rejection
                    // being tested.
                    state.Depart();
                    var transition = state.transitionId.value;
                    state.Depart();
                    if (state.transitionId.value != transition) throw new InvalidOperationException("Duplicate departure accepted");
                    // Waits in real time, polling every 50 ms for up to 35 s. The loop also stops
                    // if the state object is destroyed, and a timeout simply falls through to the
                    // phase check below.
                    var timeout = Time.realtimeSinceStartup + 35f;
                    while (state && state.IsTransitioning && Time.realtimeSinceStartup < timeout)
                        await UniTask.Delay(50);
                    // The phase must be Sailing once the loop ends, whether it ended because the
                    // transition finished or because it timed out.
                    if (!state || state.phase.value != LorrenixPhase.Sailing)
                        throw new InvalidOperationException("Departure did not reach sailing");
                    // Each surviving cargo must be in the manifest, with integrity within 0.01 of
                    // the recorded value and the same cleat. For example, 1.0 → 0.995 passes and
                    // 1.0 → 0.98 fails. Destroyed cargo is filtered out before this comparison.
                    foreach (var cargo in state.Cargo.Where(b => b))
                        if (!expected.TryGetValue(cargo.cargoId.value, out var manifest) ||
                            Mathf.Abs(cargo.integrity.value - manifest.Item1) > 0.01f||
                            cargo.cleat.value != manifest.Item2)
                            throw new InvalidOperationException($"Cargo identity, condition or tie changed during departure: {cargo.cargoId.value}; integrity {manifest.Item1}->{cargo.integrity.value}; tie {manifest.Item2}->{cargo.cleat.value}; local={state.ship.transform.InverseTransformPoint(cargo.transform.position)}; shipVelocity={state.ship.PointVelocity(cargo.transform.position)}");
                    // This log line is reached only when both the duplicate check and every
                    // manifest comparison have passed.
                    Debug.Log("LORRENIX ASSERT departure manifest and duplicate rejection passed");
                    break;
                }
                // Unfreezes the hull, raises the anchor and sets the sail to 0.8 in one step.
                case "sail":
                    state.ship.Frozen = false;
                    state.ship.anchor.value = false;
                    state.ship.sail.value = 0.8f;
                    break;
                // Drops the anchor and zeroes the sail but leaves Frozen as it is.
                case "anchor":
                    state.ship.anchor.value = true;
                    state.ship.sail.value = 0f;
                    break;
                case "finish":
                    state.FinishDelivery();
                    break;
                case "return":
                    state.Return();
                    break;
                case "buy":
                    state.BuyRope();
                    break;
                case "accept":
                    state.AcceptJob(int.Parse(command[2]));
                    break;
                case "heavy-offers":
                    // Requires the Nassau phase, a mission board and a run object, and at least
                    // two live players with a playable role.
                    if (state.phase.value != LorrenixPhase.AtNassau || !state.Board || !state.Run ||
                        NetworkPlayer.LivePlayers.Count(p => p && p.IsPlayableRole) < 2)
                        throw new InvalidOperationException("Heavy offer fixture requires a cooperative Nassau session");
                    // Forces the run period to 1 before the offers are regenerated.
                    state.Run.period.value = 1;
                    // Picks the smallest seed from 1 to 64 for which System.Random, seeded with
                    // DaySeed(seed, current day), returns 0 from its first Next(2). For example,
                    // if seed 1 yields 1 and seed 2 yields 0, runSeed becomes 2. First throws if
                    // no seed in the range qualifies.
                    state.Board.runSeed.value = Enumerable.Range(1, 64).First(s =>
                        new System.Random(LorrenixMissionBoard.DaySeed(s, state.Run.day.value)).Next(2) == 0);
                    // Rebuilds the offers from the seed just stored, so the forced seed takes
                    // effect now and not on the next refresh.
                    state.RefreshOffers();
                    Debug.Log("LORRENIX ASSERT seeded heavy offers ready; progression is a development fixture");
                    break;
                case "stage":
                    // Moves the first live unpaid item with the given key to 0.5 above the staging
                    // zone's center. First throws if there is no such item.
                    LorrenixItem.Live.First(i => i && i.Unpaid && i.definition.itemKey == command[2])
                        .Physical.ServerTeleport(state.Shop.stagingZone.center + Vector3.up * 0.5f, Quaternion.identity);
                    break;
                case "checkout-rollback":
                {
                    // Records the wallet and the position of every unpaid item inside the staging
                    // zone, keyed by item ID, so the result of the rollback can be compared
                    // against them.
                    var wallet = state.wallet.value;
                    var before = LorrenixItem.Live.Where(i => i && i.Unpaid &&
                        state.Shop.stagingZone.Contains(i.transform.position))
                        .ToDictionary(i => i.itemId.value, i => i.transform.position);
                    // Prepare must succeed. If it does not, the reason it returns becomes the
                    // exception message.
                    if (!state.Shop.Prepare(state, out var reason)) throw new InvalidOperationException(reason);
                    // Commits, then rolls back twice. The second rollback must change nothing
                    // further, so the same check covers both a single rollback and a repeated one.
                    state.Shop.Commit(state);
                    state.Shop.Rollback(state);
                    state.Shop.Rollback(state);
                    // Passes only when the wallet is unchanged and every recorded item still
                    // exists, is still unpaid, and lies within 0.01 of its recorded position.
                    if (state.wallet.value != wallet || before.Any(s =>
                            !LorrenixItem.Live.Any(i => i && i.itemId.value == s.Key && i.Unpaid &&
                                                         Vector3.Distance(i.transform.position, s.Value) < 0.01f)))
                        throw new InvalidOperationException("Checkout rollback lost ownership, placement, or money.");
                    Debug.Log("LORRENIX ASSERT checkout rollback and repeated rollback passed");
                    break;
                }
                case "checkout-blocked":
                {
                    // This is a negative check: it passes only when CanCheckout refuses, and it
                    // logs the refusal reason that comes back through the out parameter.
                    if (state.Shop.CanCheckout(state, out var blocked)) throw new InvalidOperationException("Unaffordable checkout allowed");
                    Debug.Log("LORRENIX ASSERT checkout blocked: " + blocked);
                    break;
                }
                case "funds":
                    // Overwrites the wallet directly with the parsed integer and goes through no
                    // shop logic.
                    state.wallet.value = int.Parse(command[2]);
                    break;
                case "lootload":
                {
                    // The optional count defaults to 1. It is also decremented in the position
                    // formula below.
                    var count = command.Length > 2 ? int.Parse(command[2]) : 1;
                    // Only items whose LorrenixLoot has enemyMerchandise set to false are
                    // selected. When the ?. produces null, the lifted !null is null and null ==
                    // true is false, so such an item is left out.
                    var items = LorrenixItem.Live.Where(i => i && !i.GetComponent<LorrenixLoot>()?.enemyMerchandise.value == true)
                        .OrderBy(i => i.itemId.value).Take(count).ToArray();
                    foreach (var item in items)
                    {
                        var body = item.GetComponent<Rigidbody>();
                        // The post-decrement sets the local x. With count 2, the first item lands
                        // at x = -0.5 + 0.8 = 0.3 and the second at -0.1, both at local y 1.3 and
                        // z 2. If fewer items exist than were requested, the offsets still start
                        // from the requested count.
                        body.position = state.ship.transform.TransformPoint(new Vector3(-0.5f + count-- * 0.4f, 1.3f, 2f));
                        body.angularVelocity = body.linearVelocity = Vector3.zero;
                        // The transform is copied from the body so both agree before
                        // Physics.SyncTransforms.
                        item.transform.position = body.position;
                    }
                    Physics.SyncTransforms();
                    break;
                }
                case "lootcash":
                {
                    // Takes the first N live items that carry any LorrenixLoot, in registry order
                    // without sorting, and stacks them all at the world point (8, 1.2, 11).
                    var items = LorrenixItem.Live.Where(i => i && i.GetComponent<LorrenixLoot>())
                        .Take(command.Length > 2 ? int.Parse(command[2]) : 1).ToArray();
                    foreach (var item in items)
                    {
                        var body = item.GetComponent<Rigidbody>();
                        body.position = new Vector3(8f, 1.2f, 11f);
                        body.angularVelocity = body.linearVelocity = Vector3.zero;
                        item.transform.position = body.position;
                    }
                    Physics.SyncTransforms();
                    break;
                }
                case "cashout":
                    // Calls Finish on the treasury that sits on the session object.
                    state.GetComponent<LorrenixTreasury>().Finish();
                    break;
                case "enemy-near":
                {
                    // Only the first enemy ship found is used, even when more than one exists.
                    var enemy = UnityEngine.Object.FindFirstObjectByType<LorrenixEnemyShip>();
                    if (!enemy) throw new InvalidOperationException("No spawned encounter");
                    var nearbyHull = enemy.GetComponent<LorrenixShip>();
                    // Records every loose, uninstalled item inside the enemy hull as a position
                    // and rotation relative to that hull, so the items can be carried along when
                    // the hull is moved.
                    var items = LorrenixItem.Live.Where(i => i && !i.IsInstalled && nearbyHull.Contains(i.transform.position))
                        .ToDictionary(i => i, i => (nearbyHull.transform.InverseTransformPoint(i.transform.position),
                            Quaternion.Inverse(nearbyHull.transform.rotation) * i.transform.rotation));
                    // Puts the enemy hull 14 units along the player ship's negative local x, with
                    // the player ship's rotation.
                    nearbyHull.Place(state.ship.transform.TransformPoint(new Vector3(-14, 0, 0)), state.ship.transform.rotation);
                    // Anchors the hull, zeroes its sail, freezes it and disables the enemy
                    // behaviour component, so it stays where it was placed.
                    nearbyHull.anchor.value = true;
                    nearbyHull.sail.value = 0f;
                    nearbyHull.Frozen = true;
                    enemy.enabled = false;
                    // The relative poses are turned back into world poses only after Place, so
                    // TransformPoint uses the hull's new position and rotation.
                    foreach (var pair in items)
                        pair.Key.Physical.ServerTeleport(nearbyHull.transform.TransformPoint(pair.Value.Item1),
                            nearbyHull.transform.rotation * pair.Value.Item2);
                    Physics.SyncTransforms();
                    break;
                }
                case "enemy-crew":
                case "enemy-water":
                {
                    var enemy = UnityEngine.Object.FindFirstObjectByType<LorrenixEnemyShip>();
                    if (!enemy) throw new InvalidOperationException("No encounter hull");
                    // Finds the player whose username is "PirateTest" followed by the third
                    // element. First throws if none matches.
                    var target = NetworkPlayer.LivePlayers.First(p => p.Username == "PirateTest" + command[2]);
                    var ship = enemy.GetComponent<LorrenixShip>();
                    // "enemy-water" always uses a fixed point below and behind the hull's origin.
                    // "enemy-crew" uses the x, y and z from the fourth to sixth elements when they
                    // are present, and otherwise its own default deck offset.
                    var relative = command[1] == "enemy-water" ? new Vector3(0f, -1.2f, -5.8f) :
                        command.Length > 5 ? new Vector3(float.Parse(command[3]), float.Parse(command[4]), float.Parse(command[5])) :
                        new Vector3(1.4f, 1.1f, -3.4f);
                    target.GetComponent<InteractionController>().ServerPlaceAt(
                        ship.transform.TransformPoint(relative), ship.transform.rotation, false);
                    break;
                }
                case "enemy-steal":
                    // Moves the first live enemy merchandise item onto the player ship's deck at
                    // local (0.7, 1.3, 2).
                    LorrenixItem.Live.First(i => i && i.GetComponent<LorrenixLoot>()?.enemyMerchandise.value == true)
                        .Physical.ServerTeleport(state.ship.transform.TransformPoint(new Vector3(0.7f, 1.3f, 2f)),
                            state.ship.transform.rotation);
                    break;
                case "enemy-recovered-supply":
                {
                    var enemy = UnityEngine.Object.FindFirstObjectByType<LorrenixEnemyShip>();
                    if (!enemy) throw new InvalidOperationException("No encounter merchandise");
                    // Chooses the first powder charge in the enemy's merchandise list and puts it
                    // 8 units along the enemy's negative local x. The logged ID lets a later step
                    // refer to that item.
                    var supply = enemy.merchandise
                        .FirstOrDefault(i => i && i.definition.kind == LorrenixItemKind.PowderCharge);
                    if (!supply) throw new InvalidOperationException("No enemy powder merchandise");
                    supply.Physical.ServerTeleport(enemy.transform.TransformPoint(new Vector3(-8f, 0f, 0f)),
                        Quaternion.identity);
                    Debug.Log($"LORRENIX ASSERT recovered supply fixture id={supply.itemId.value}");
                    break;
                }
                case "enemy-sink":
                {
                    var enemy = UnityEngine.Object.FindFirstObjectByType<LorrenixEnemyShip>();
                    if (!enemy) throw new InvalidOperationException("No encounter to sink");
                    var hull = enemy.GetComponent<LorrenixShip>();
                    // Before sinking, records loose items inside the enemy hull and outside the
                    // player ship, and separately the enemy merchandise that is loose and outside
                    // the hull, so their fates can be checked afterwards.
                    var loadedCargo = LorrenixItem.Live.Where(item => item && item.Physical.HolderCount == 0 &&
                        hull.Contains(item.transform.position) && !state.ship.Contains(item.transform.position)).ToArray();
                    var recovered = enemy.merchandise.Where(item => item && item.Physical.HolderCount == 0 &&
                        !hull.Contains(item.transform.position)).ToArray();
                    // The enemy component is re-enabled, for example after "enemy-near" disabled
                    // it, so its own logic can handle the sinking.
                    enemy.enabled = true;
                    var hullState = enemy.GetComponent<LorrenixHull>();
                    // Zeroes every hull section and sets flooding to 99.99, leaving the hull's own
                    // logic to decide the sinking.
                    for (var i = 0; i < hullState.sections.Length; i++) hullState.sections[i] = 0f;
                    hullState.flooding.value = 99.99f;
                    // Waits until the enemy is destroyed or marked sunk. UniTask's Timeout throws
                    // a TimeoutException if that takes longer than 5 s.
                    await UniTask.WaitUntil(() => !enemy || enemy.sunk.value)
                        .Timeout(TimeSpan.FromSeconds(5));
                    // At least two onboard items must have been recorded, and none of them may
                    // still be spawned. Recovered merchandise, on the other hand, must all still
                    // exist and be spawned.
                    if (loadedCargo.Length < 2 || loadedCargo.Any(item => item && item.Physical.isSpawned))
                        throw new InvalidOperationException("Enemy sinking left onboard merchandise/equipment recoverable");
                    if (recovered.Any(item => !item || !item.Physical.isSpawned))
                        throw new InvalidOperationException("Enemy sinking destroyed recovered merchandise");
                    Debug.Log($"LORRENIX ASSERT immediate enemy losses={loadedCargo.Length} recovered={recovered.Length} passed");
                    break;
                }
                case "enemy-windup":
                    // The melee wind-up scenario is long enough to sit in its own method, which
                    // waits here before the receipt is logged.
                    await LorrenixRuntimeValidation.EnemyWindup();
                    break;
                case "assert-encounters":
                {
                    var enemies = UnityEngine.Object.FindObjectsByType<LorrenixEnemyShip>(FindObjectsSortMode.None);
                    var actors = UnityEngine.Object.FindObjectsByType<LorrenixEnemyActor>(FindObjectsSortMode.None);
                    // Passes only with one or two enemy ships and no more than twelve enemy actors
                    // in total.
                    if (enemies.Length < 1 || enemies.Length > 2 || actors.Length > 12)
                        throw new InvalidOperationException("Encounter population exceeds bounds or is absent");
                    foreach (var actor in actors)
                    {
                        var agent = actor.GetComponent<UnityEngine.AI.NavMeshAgent>();
                        // An actor with no vessel must have its NavMeshAgent enabled and placed on
                        // the NavMesh.
                        if (!actor.vessel.value && (!agent.enabled || !agent.isOnNavMesh))
                            throw new InvalidOperationException("Island guard missing active baked navigation");
                    }
                    foreach (var enemy in enemies)
                    {
                        var rig = enemy.GetComponent<LorrenixEquipmentRig>();
                        // Every enemy rig must have exactly two cannon sockets with an occupant.
                        if (rig.sockets.Count(s => s.kind == LorrenixItemKind.Cannon && s.socket.Occupant) != 2)
                            throw new InvalidOperationException("Enemy starter cannon count");
                        // For every occupied socket whose occupant is a LorrenixItem, the item
                        // must report itself installed, and its installedRig must be this same
                        // rig.
                        foreach (var socket in rig.sockets)
                            if (socket.socket.Occupant && socket.socket.Occupant.GetComponent<LorrenixItem>() is { } item &&
                                (!item.IsInstalled || item.installedRig.value != rig))
                                throw new InvalidOperationException("Equipment rig authority disagrees with physical socket");
                    }
                    Debug.Log($"LORRENIX ASSERT encounters ships={enemies.Length} actors={actors.Length} staticNavigation and equipment authority passed");
                    break;
                }
                case "navhold":
                {
                    var carrier = NetworkPlayer.LivePlayers.First(p => p.Username == "PirateTest" + command[2])
                        .GetComponent<InteractionController>();
                    // Drops whatever the player is holding first, so the pickup below starts with
                    // empty hands.
                    if (carrier.HeldItem) carrier.HeldItem.ServerDrop(carrier);
                    // Picks up the first paid item whose kind matches the fourth element.
                    // Enum.Parse<T> here is case-sensitive and throws on an unknown name.
                    if (!LorrenixItem.Live.First(i => i && i.definition.kind == Enum.Parse<LorrenixItemKind>(command[3]) && !i.Unpaid)
                        .Physical.ServerPickup(carrier)) throw new InvalidOperationException("Navigation fixture pickup failed");
                    break;
                }
                case "give":
                {
                    var actor = NetworkPlayer.LivePlayers.First(p => p.Username == "PirateTest" + command[2])
                        .GetComponent<InteractionController>();
                    // Single requires exactly one stock definition with the key. The instance is
                    // created one unit along world forward from the player.
                    var item = UnityEngine.Object.Instantiate(
                        state.Shop.stock.Single(d => d.itemKey == command[3]).prefab,
                        actor.transform.position + Vector3.forward, Quaternion.identity);
                    // Moves the object into the session's scene and sets purchased before Spawn,
                    // then marks it shop-purchased on the physical side.
                    SceneManager.MoveGameObjectToScene(item, state.gameObject.scene);
                    var given = item.GetComponent<LorrenixItem>(); given.purchased.value = true;
                    state.networkManager.Spawn(item);
                    given.Physical.ServerMarkShopPurchased();
                    if (!given.Physical.ServerPickup(actor)) throw new InvalidOperationException("Fixture pickup failed");
                    // A fifth element is a slot number. The non-public ServerApplySlotPress is
                    // invoked through reflection with a Stow action for that slot and the fixed
                    // values -1 and -2.
                    if (command.Length > 4)
                        typeof(InteractionController).GetMethod("ServerApplySlotPress", BindingFlags.Instance | BindingFlags.NonPublic)!
                            .Invoke(actor, new object[]
                            {
                                new InteractionController.SlotPressResult(InteractionController.SlotAction.Stow,
                                    int.Parse(command[4]), -1, -2)
                            });
                    break;
                }
                case "damage":
                {
                    var player = NetworkPlayer.LivePlayers.First(p => p.Username == "PirateTest" + command[2]);
                    // Applies the parsed amount as one torso hit at the player's own position,
                    // pointing upward.
                    player.GetComponent<NetworkHealth>().ServerApplyDamage(new DamageHit(float.Parse(command[3]),
                        player.transform.position, Vector3.up, DismembermentRegion.Torso));
                    break;
                }
                case "revive":
                    // Calls ServerRevive on the named player's swimmer component.
                    NetworkPlayer.LivePlayers.First(p => p.Username == "PirateTest" + command[2])
                        .GetComponent<LorrenixSwimmer>().ServerRevive();
                    break;
                case "kill":
                    // Iterates a copied array. With no name argument every live player is killed;
                    // otherwise only the matching one is.
                    foreach (var player in NetworkPlayer.LivePlayers.ToArray())
                        if (player && (command.Length < 3 || player.Username == "PirateTest" + command[2]))
                            player.GetComponent<NetworkHealth>().ServerKill();
                    break;
                case "hull-damage":
                    // The third and fourth elements are ship-local x and z at deck height zero,
                    // and the fifth is the damage amount.
                    state.ship.GetComponent<LorrenixHull>().Damage(
                        state.ship.transform.TransformPoint(new Vector3(float.Parse(command[2]), 0, float.Parse(command[3]))),
                        float.Parse(command[4]));
                    break;
                case "flood":
                    // Sets the flooding value directly, bypassing hull damage.
                    state.ship.GetComponent<LorrenixHull>().flooding.value = float.Parse(command[2]);
                    break;
                case "weather-lock":
                    // Disabling the weather component stops its own changes, so a weather chosen
                    // with "weather" stays as set.
                    state.GetComponent<LorrenixWeather>().enabled = false;
                    break;
                case "weather":
                    // Here Enum.Parse ignores case, unlike the kind parse used by "navhold".
                    state.GetComponent<LorrenixWeather>().Change(Enum.Parse<LorrenixWeatherKind>(command[2], true));
                    break;
                case "assert-leash":
                {
                    var actor = NetworkPlayer.LivePlayers.First(p => p.Username == "PirateTest" + command[2]);
                    // The check reads the dragged item, not the held one, and that item must be an
                    // ostrich.
                    var held = actor.GetComponent<InteractionController>().DraggedItem;
                    if (!held || !held.GetComponent<LorrenixOstrich>())
                        throw new InvalidOperationException("Expected a live animal leash");
                    var animalCollider = held.GetComponent<Collider>();
                    // For every living player, collision between the animal's collider and that
                    // player's CharacterController must be ignored exactly when that player is the
                    // handler.
                    foreach (var other in NetworkPlayer.LivePlayers.Where(p => p && !p.IsDead))
                    {
                        var capsule = other.GetComponent<CharacterController>();
                        if (!capsule || !animalCollider)
                            throw new InvalidOperationException("Leash collision fixture missing capsule or animal collider");
                        if (Physics.GetIgnoreCollision(animalCollider, capsule) != (other == actor))
                            throw new InvalidOperationException("Leash handler collision exclusion mismatch for " + other.Username);
                    }
                    Debug.Log("LORRENIX ASSERT leash excludes only handler=" + actor.Username);
                    break;
                }
                case "assert-cannon":
                {
                    // The socket index comes from the third element. First throws when no item is
                    // installed in that socket of the player ship's rig, and the !cannon check
                    // catches an item there that is not a cannon.
                    var cannon = LorrenixItem.Live.First(i => i && i.IsInstalled && i.installedRig.value == state.ship.GetComponent<LorrenixEquipmentRig>()
                        && i.socket.value == int.Parse(command[2])).GetComponent<LorrenixCannon>();
                    if (!cannon || cannon.loadStage.value != int.Parse(command[3]))
                        throw new InvalidOperationException("Cannon load stage mismatch");
                    Debug.Log("LORRENIX ASSERT cannon " + command[2] + " stage=" + cannon.loadStage.value);
                    break;
                }
                case "assert-harpoon":
                {
                    var harpoon = LorrenixItem.Live.First(i => i && i.IsInstalled && i.installedRig.value == state.ship.GetComponent<LorrenixEquipmentRig>()
                        && i.socket.value == int.Parse(command[2])).GetComponent<LorrenixHarpoon>();
                    // The harpoon counts as connected when it exists and its target is set. The
                    // fourth element must be "1" to expect connected and anything else to expect
                    // not connected.
                    var connected = harpoon && harpoon.target.value;
                    if (connected != (command[3] == "1")) throw new InvalidOperationException("Harpoon connection mismatch");
                    Debug.Log("LORRENIX ASSERT harpoon connected=" + connected);
                    break;
                }
                case "assert-slot":
                {
                    // Single throws unless exactly one player has the name, which is stricter than
                    // the First lookups elsewhere.
                    var actor = NetworkPlayer.LivePlayers.Single(p => p.Username == "PirateTest" + command[2]);
                    var handItem = actor.GetComponent<InteractionController>().SlotItem(int.Parse(command[3]));
                    var item = handItem ? handItem.GetComponent<LorrenixItem>() : null;
                    // Passes only if the player is alive and on the player ship, and the slot
                    // holds a paid item with the expected key and unit count.
                    if (actor.IsDead || !state.ship.Contains(actor.transform.position) || !item || item.Unpaid ||
                        item.definition.itemKey != command[4] || item.units.value != int.Parse(command[5]))
                        throw new InvalidOperationException("Crew inventory slot ownership or supply count mismatch");
                    Debug.Log($"LORRENIX ASSERT slot actor={command[2]} slot={command[3]} item={item.definition.itemKey} id={item.itemId.value} units={item.units.value}");
                    break;
                }
                case "assert-crew-item":
                case "assert-item":
                {
                    // "assert-crew-item" also requires the item to be within the player ship. Both
                    // verbs take the first purchased item with the key.
                    var item = LorrenixItem.Live.First(i => i && i.purchased.value && i.definition.itemKey == command[2] &&
                        (command[1] != "assert-crew-item" || state.ship.Contains(i.transform.position)));
                    // Maps a property name to an integer, with booleans as 1 or 0. "stage" and
                    // "loaded" require a LorrenixPistol on the item.
                    var value = command[3] switch
                    {
                        "units" => item.units.value,
                        "stage" => item.GetComponent<LorrenixPistol>().reloadStage.value,
                        "loaded" => item.GetComponent<LorrenixPistol>().loaded.value ? 1 : 0,
                        "installed" => item.installed.value ? 1 : 0,
                        _ => throw new InvalidOperationException("Unknown item assertion"),
                    };
                    if (value != int.Parse(command[4]))
                        throw new InvalidOperationException($"Item {command[2]} {command[3]}={value}, expected {command[4]}");
                    Debug.Log("LORRENIX ASSERT item " + command[2] + " " + command[3] + "=" + value);
                    break;
                }
                case "assert-items":
                {
                    // Counts only purchased items, so unpaid shop stock with the same key is not
                    // included.
                    var count = LorrenixItem.Live.Count(i => i && i.purchased.value && i.definition.itemKey == command[2]);
                    if (count != int.Parse(command[3])) throw new InvalidOperationException($"Item count {command[2]}={count}, expected {command[3]}");
                    Debug.Log("LORRENIX ASSERT items " + command[2] + "=" + count);
                    break;
                }
                case "install":
                {
                    // Takes the first purchased, uninstalled item with the key. The socket index
                    // into the player rig comes from the fourth element.
                    var item = LorrenixItem.Live.First(i => i && i.purchased.value && !i.installed.value && i.definition.itemKey == command[2]);
                    var rig = state.ship.GetComponent<LorrenixEquipmentRig>();
                    var slot = rig.sockets[int.Parse(command[3])];
                    // Only teleports the item onto the socket pose. The 500 ms wait lets the
                    // socket's own logic install it, and after that the installed flag and socket
                    // are checked.
                    item.Physical.ServerTeleport(slot.socket.transform.position, slot.socket.transform.rotation);
                    Physics.SyncTransforms();
                    await UniTask.Delay(500);
                    // On failure, the message lists install state, socket, handling state,
                    // holders, distance, whether the socket accepts the item, the occupant and
                    // both scene names.
                    if (!item.installed.value || item.Physical.Socket != slot.socket)
                        throw new InvalidOperationException(string.Format(
                            "Released equipment did not install: installed={0} index={1} state={2} holders={3} distance={4} accepts={5} occupied={6} itemScene={7} rigScene={8}",
                            item.installed.value, item.socket.value, item.Physical.State, item.Physical.HolderCount,
                            Vector3.Distance(item.transform.position, slot.socket.transform.position),
                            slot.socket.Accepts(item.Physical), slot.socket.Occupant,
                            item.gameObject.scene.name, rig.gameObject.scene.name));
                    break;
                }
                case "arm":
                    // The index is zero-based over live cargo in Cargo order. The chosen cargo
                    // must carry LorrenixExplosiveCargo.
                    state.Cargo.Where(b => b).ElementAt(int.Parse(command[2]))
                        .GetComponent<LorrenixExplosiveCargo>().Arm();
                    break;
                case "animal-rope":
                {
                    var animal = state.Cargo.Where(b => b).ElementAt(int.Parse(command[2]));
                    // Requires an ostrich that is tied to a cleat, meaning a cleat index of zero
                    // or more.
                    if (!animal.GetComponent<LorrenixOstrich>() || animal.cleat.value < 0)
                        throw new InvalidOperationException("Rope wear fixture requires a secured ostrich");
                    // Parsed with the invariant culture and kept in [0, 1]. "0.25" is accepted,
                    // while "1.5" and "NaN" are rejected.
                    var condition = float.Parse(command[3], CultureInfo.InvariantCulture);
                    if (!float.IsFinite(condition) || condition < 0f || condition > 1f)
                        throw new InvalidOperationException("Invalid rope condition fixture");
                    animal.ropeCondition.value = condition;
                    break;
                }
                case "tribute-credit":
                {
                    // The credit key and the amount are passed to CompleteVoyage. The log shows
                    // whether it was accepted and the run totals that follow.
                    var accepted = state.Run.CompleteVoyage(command[2], int.Parse(command[3]));
                    Debug.Log($"LORRENIX TRIBUTE credit={command[2]} accepted={accepted} day={state.Run.day.value} period={state.Run.period.value} earnings={state.Run.earnings.value} failed={state.Run.failed.value}");
                    break;
                }
                case "sea-test":
                case "berth":
                {
                    // Placement needs a voyage scene, Sailing or Delivering, and no transition in
                    // progress.
                    if (state.IsTransitioning ||
                        state.phase.value is not (LorrenixPhase.Sailing or LorrenixPhase.Delivering))
                        throw new InvalidOperationException("Sea/berth placement requires an active voyage environment");
                    // Anchors the ship, zeroes the sail and unfreezes it before the jump, so the
                    // ship arrives stopped.
                    state.ship.anchor.value = true;
                    state.ship.sail.value = 0f;
                    state.ship.Frozen = false;
                    // Records each cargo's pose relative to the ship so it can be restored around
                    // the ship after the jump.
                    var items = state.Cargo.Where(b => b).Select(b => (
                        b, state.ship.transform.InverseTransformPoint(b.transform.position),
                        Quaternion.Inverse(state.ship.transform.rotation) * b.transform.rotation)).ToArray();
                    // The z coordinate is half the destination distance for "sea-test", or 10
                    // short of it for "berth". If destinationDistance were 600, that would be 300
                    // or 590.
                    var position = new Vector3(0f, 0f, command[1] == "sea-test"
                        ? state.config.destinationDistance * 0.5f
                        : state.config.destinationDistance - 10f);
                    // "sea-test" may take x and z. They must be finite, with |x| ≤ 200 and z from
                    // 100 to 700, so "50 400" is accepted and "0 50" is rejected.
                    if (command[1] == "sea-test" && command.Length >= 4)
                    {
                        position.x = float.Parse(command[2], CultureInfo.InvariantCulture);
                        position.z = float.Parse(command[3], CultureInfo.InvariantCulture);
                        if (!float.IsFinite(position.x) || !float.IsFinite(position.z) ||
                            Mathf.Abs(position.x) > 200f || position.z < 100f || position.z > 700f)
                            throw new InvalidOperationException("Sea fixture position is outside the authored voyage area");
                    }
                    // The ship is placed with the identity rotation, so the relative cargo poses
                    // are rebuilt along world axes.
                    state.ship.Place(position, Quaternion.identity);
                    foreach (var item in items)
                    {
                        var body = item.b.GetComponent<Rigidbody>();
                        var worldPosition = state.ship.transform.TransformPoint(item.Item2);
                        var worldRotation = state.ship.transform.rotation * item.Item3;
                        body.position = worldPosition;
                        body.rotation = worldRotation;
                        item.b.transform.SetPositionAndRotation(worldPosition, worldRotation);
                        // Velocities are cleared only on non-kinematic bodies. SuppressImpacts(1f)
                        // follows the move, as it does in "load".
                        if (!body.isKinematic) body.angularVelocity = body.linearVelocity = Vector3.zero;
                        item.b.SuppressImpacts(1f);
                    }
                    // Living players are moved back onto the deck spots after the ship has moved.
                    PlaceCrew(state);
                    Physics.SyncTransforms();
                    break;
                }
                case "water-shot":
                {
                    // Any cannon that has a projectile prefab provides the prefab. No cannon is
                    // fired.
                    var cannon = UnityEngine.Object.FindObjectsByType<LorrenixCannon>(FindObjectsSortMode.None)
                        .FirstOrDefault(c => c.projectilePrefab);
                    if (!cannon) throw new InvalidOperationException("Missing cannon projectile prefab");
                    var water = LorrenixWater.Current;
                    if (!water) throw new InvalidOperationException("Missing Lorrenix water");
                    // The spawn point is 35 units to the ship's right and 20 units forward, 4
                    // above the water height at that point.
                    var position = state.ship.transform.position + state.ship.transform.right * 35f +
                                   state.ship.transform.forward * 20f;
                    position.y = water.Height(position) + 4f;
                    // A sphere of radius 0.12 is cast 5 units down, ignoring triggers. Any hit
                    // aborts the shot, so the ball has a clear drop onto the water.
                    if (Physics.SphereCast(position, 0.12f, Vector3.down, out var blocked, 5f,
                            Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                        throw new InvalidOperationException("Water-shot fixture obstructed by " + blocked.collider.name);
                    var projectile = UnityEngine.Object.Instantiate(cannon.projectilePrefab, position, Quaternion.identity);
                    SceneManager.MoveGameObjectToScene(projectile, state.gameObject.scene);
                    // The downward speed of 8 is set before Spawn, so it is in place when the
                    // projectile goes live.
                    projectile.GetComponent<LorrenixCannonball>().launchVelocity = Vector3.down * 8f;
                    state.networkManager.Spawn(projectile);
                    break;
                }
                case "deliver":
                {
                    // At most N live cargo are handled, with a default of 6. Null entries are
                    // skipped without using up the count.
                    var remaining = command.Length > 2 ? int.Parse(command[2]) : 6;
                    var index = 0;
                    // Loops over a copied array, not over Cargo itself.
                    foreach (var cargo in state.Cargo.ToArray())
                    {
                        if (!cargo) continue;
                        if (remaining-- <= 0) continue;
                        // Whoever holds the cargo drops every slot first, so the cargo is free
                        // before it is moved.
                        cargo.GetComponent<Physical.PhysicalItem>().PrimaryHolder?.ServerDropAllSlots();
                        // For cargo that is tied, the same reflected OnInteractionCompleted used
                        // by "load" is invoked, here with the cargo's cleat at zero or above.
                        if (cargo.cleat.value >= 0)
                            typeof(LorrenixCargo).GetMethod("OnInteractionCompleted", BindingFlags.Instance | BindingFlags.NonPublic)!
                                .Invoke(cargo, new object?[] { null });
                        var body = cargo.GetComponent<Rigidbody>();
                        body.isKinematic = false;
                        // Cargo goes into a world-space grid of two columns. x is 6 or 8, and z is
                        // destinationDistance - 3 + (index / 2) * 2 with integer division, so
                        // index 3 lands at x 8 and z = destinationDistance - 1.
                        body.position = new Vector3(6 + index % 2 * 2, 1.15f, state.config.destinationDistance - 3 + index / 2 * 2);
                        cargo.transform.position = body.position;
                        body.angularVelocity = body.linearVelocity = Vector3.zero;
                        cargo.SuppressImpacts(3f);
                        index++;
                    }
                    state.ship.Frozen = false;
                    Physics.SyncTransforms();
                    break;
                }
                case "offer-identities":
                    // Logs the IDs of unaccepted cargo in ascending order, so two runs can be
                    // compared as text.
                    Debug.Log("LORRENIX OFFER IDS " + string.Join(",",
                        UnityEngine.Object.FindObjectsByType<LorrenixCargo>().Where(c => !c.accepted.value)
                        .Select(c => c.cargoId.value).OrderBy(id => id)));
                    break;
                case "water":
                    // Uses the same below-and-behind offset as "enemy-water", but relative to the
                    // player ship.
                    NetworkPlayer.LivePlayers.First(p => p.Username == "PirateTest" + command[2]).GetComponent<InteractionController>()
                        .ServerPlaceAt(state.ship.transform.TransformPoint(new Vector3(0, -1.2f, -5.8f)), Quaternion.identity, false);
                    break;
                case "crew":
                    // Places the named player at ship-local x, y and z parsed with the invariant
                    // culture.
                    NetworkPlayer.LivePlayers.First(p => p.Username == "PirateTest" + command[2]).GetComponent<InteractionController>()
                        .ServerPlaceAt(state.ship.transform.TransformPoint(new Vector3(float.Parse(command[3], CultureInfo.InvariantCulture),
                            float.Parse(command[4], CultureInfo.InvariantCulture), float.Parse(command[5], CultureInfo.InvariantCulture))),
                            state.ship.transform.rotation, false);
                    break;
                case "approachcargo":
                {
                    var player = NetworkPlayer.LivePlayers.First(p => p.Username == "PirateTest" + command[2]);
                    // Picks the nth accepted, undelivered cargo ordered by ID. ElementAt throws if
                    // n is out of range.
                    var cargo = state.Cargo.Where(b => b && b.accepted.value && !b.Delivered)
                        .OrderBy(b => b.cargoId.value).ElementAt(int.Parse(command[3]));
                    var local = state.ship.transform.InverseTransformPoint(cargo.transform.position);
                    // Moves 1.15 toward the centreline and clamps to ±1.3. A local x of 1.3
                    // becomes 0.15, -0.2 becomes 0.95, and 3 becomes 1.85, which is clamped to
                    // 1.3; y is set to deck height 1.1.
                    local.x = Mathf.Clamp(local.x + (local.x < 0f ? 1.15f : -1.15f), -1.3f, 1.3f);
                    local.y = 1.1f;
                    player.GetComponent<InteractionController>().ServerPlaceAt(
                        state.ship.transform.TransformPoint(local), state.ship.transform.rotation, false);
                    break;
                }
                case "placecrew":
                    PlaceCrew(state);
                    break;
                case "profile":
                    // Hands off to LorrenixPerformanceValidation.Record.
                    LorrenixPerformanceValidation.Record();
                    break;
                case "expect":
                {
                    // The fourth element is the expected integer and the third names the quantity.
                    // Booleans become 1 or 0, and an unknown name throws.
                    var expected = int.Parse(command[3]);
                    var actual = command[2] switch
                    {
                        "day" => state.Run.day.value,
                        "period" => state.Run.period.value,
                        "tribute" => state.Run.earnings.value,
                        "failed" => state.Run.failed.value ? 1 : 0,
                        "offers" => UnityEngine.Object.FindObjectsByType<LorrenixCargo>().Count(b => !b.accepted.value),
                        "wallet" => state.wallet.value,
                        "ropes" => state.ropes.value,
                        "delivered" => state.delivered.value,
                        "payment" => state.payment.value,
                        "deaths" => state.deaths.value,
                        "players" => NetworkPlayer.LivePlayers.Count,
                        "alive" => NetworkPlayer.LivePlayers.Count(p => p && !p.IsDead),
                        "upright" => NetworkPlayer.LivePlayers.Count(p => p && !p.IsDead &&
                            !p.GetComponent<Physical.NetworkRagdoll>().IsRagdolled),
                        "cargo" => state.Cargo.Count(b => b),
                        "held" => state.Cargo.Count(b => b && b.GetComponent<Physical.PhysicalItem>().HolderCount > 0),
                        "occupied" => state.ship.GetComponentsInChildren<LorrenixStation>().Count(s => s.IsOccupied),
                        "towed" => NetworkPlayer.LivePlayers.Count(p => p && p.GetComponent<LorrenixSwimmer>().rescuer.value),
                        "ships" => UnityEngine.Object.FindObjectsByType<LorrenixShip>(FindObjectsSortMode.None).Length,
                        _ => throw new InvalidOperationException("Unknown assertion"),
                    };
                    if (actual != expected)
                        throw new InvalidOperationException($"Expected {command[2]}={expected}, got {actual}");
                    Debug.Log($"LORRENIX ASSERT {command[2]}={actual} passed");
                    break;
                }
                default:
                    break;
            }
            // Reached after every case that does not throw, including the default, so each
            // accepted command produces exactly one receipt.
            Debug.Log("LORRENIX RECEIPT " + Describe(state));
        }

        /// <summary>
        /// Places living players on four fixed ship-local spots in LivePlayers order. A fifth
        /// living player wraps back to the first spot, and dead or destroyed players are skipped
        /// without using up a spot.
        /// </summary>
        private static void PlaceCrew(LorrenixSessionState state)
        {
            Vector3[] positions =
            {
                new(-1.7f, 1.1f, -4.1f),
                new (1.7f, 1.1f, -4.1f),
                new (0f, 1.1f, -1f),
                new (0f, 1.1f, 3.5f)
            };
            var index = 0;
            foreach (var player in NetworkPlayer.LivePlayers)
                if (player && !player.IsDead)
                {
                    player.GetComponent<InteractionController>().ServerPlaceAt(
                        state.ship.transform.TransformPoint(positions[index % positions.Length]),
                        state.ship.transform.rotation, false);
                    index++;
                }
        }

        /// <summary>
        /// Builds a single-line text snapshot: session totals, ship and rig state, run and treasury
        /// values, loot, enemies, purchased items, each player, and each cargo. It reads the ship
        /// and each player's swimmer without null checks.
        /// </summary>
        private static string Describe(LorrenixSessionState state)
        {
            var text = $"phase={state.phase.value} wallet={state.wallet.value} ropes={state.ropes.value} delivered={state.delivered.value} " +
                $"deaths={state.deaths.value} payment={state.payment.value} ship={state.ship.transform.position} " +
                $"shipmentValue={state.Cargo.Where(b => b).Sum(b => b.value.value)}";
            var rig = state.ship.GetComponent<LorrenixEquipmentRig>();
            // Without a rig, speedLimit is reported as 0.
            text += $" sail={state.ship.sail.value:0.00} anchor={state.ship.anchor.value} frozen={state.ship.Frozen} speedLimit={(rig ? rig.SailSpeed : 0f):0.00} heading={state.ship.transform.eulerAngles.y:0.00} motionBlocker={state.ship.LastMotionBlocker}";
            if (state.Run) text += $" day={state.Run.day.value} period={state.Run.period.value} tribute={state.Run.earnings.value} failed={state.Run.failed.value}";
            var treasury = state.GetComponent<LorrenixTreasury>();
            // Treasury values are added only when the session object carries a LorrenixTreasury.
            if (treasury) text += $" cashout={treasury.pending.value} unsold={treasury.remaining.value} lootPayment={treasury.lootPayment.value}";
            // One segment per loot item, showing value, integrity, whether it is enemy
            // merchandise, and its world position.
            foreach (var item in LorrenixItem.Live)
                if (item && item.GetComponent<LorrenixLoot>() is { } loot)
                    text += $" | loot={item.itemId.value}:value={loot.value.value}:integrity={loot.integrity.value:0.0}:enemy={loot.enemyMerchandise.value}:position={item.transform.position}";
            var hull = state.ship.GetComponent<LorrenixHull>();
            if (hull) text += $" leaks={hull.Leaks} flooding={hull.flooding.value:0.0}";
            // One segment per enemy ship, showing faction, hostility, sunk flag, crew count and
            // position.
            foreach (var enemy in UnityEngine.Object.FindObjectsByType<LorrenixEnemyShip>(FindObjectsSortMode.None))
                text += $" | enemy={enemy.faction.value}:hostile={enemy.hostile.value}:sunk={enemy.sunk.value}:crew={enemy.crew.Count}:position={enemy.transform.position}";
            foreach (var item in LorrenixItem.Live)
                if (item && item.purchased.value)
                    text += $" | item={item.definition.itemKey}:{item.itemId.value}:units={item.units.value}:installed={item.installed.value}:socket={item.socket.value}";
            foreach (var player in NetworkPlayer.LivePlayers)
                if (player)
                {
                    var swimmer = player.GetComponent<LorrenixSwimmer>();
                    var interaction = player.GetComponent<InteractionController>();
                    // A player's position is shown relative to the ship, along with the transform
                    // parent's name or "none", and their swim, stamina and rescue values.
                    text += $" | {player.Username}:local={state.ship.transform.InverseTransformPoint(player.transform.position)} parent={(player.transform.parent ? player.transform.parent.name : "none")} swim={swimmer.swimming.value} endurance={swimmer.stamina.value:0.00} rescue={swimmer.rescue.value:0.0} dead={player.IsDead}";
                    // Reads the non-public fields activeTarget and serverActiveActionId through
                    // reflection to show what the player is currently interacting with.
                    if (interaction)
                        text += $" active={typeof(InteractionController).GetField("activeTarget", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(interaction)} action={typeof(InteractionController).GetField("serverActiveActionId", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(interaction)}";
                }
            foreach (var cargo in state.Cargo)
                if (cargo)
                {
                    // One segment per live cargo, showing integrity, tie, kinematic flag, holders,
                    // handling state, position and rope condition, with agitation added when it is
                    // an ostrich.
                    text += $" | {cargo.cargoId.value}:integrity={cargo.integrity.value:0.0} tie={cargo.cleat.value} kinematic={cargo.GetComponent<Rigidbody>().isKinematic} holders={cargo.GetComponent<Physical.PhysicalItem>().HolderCount} handling={cargo.GetComponent<Physical.PhysicalItem>().State} position={cargo.transform.position} ropeCondition={cargo.ropeCondition.value:0.000}";
                    var animal = cargo.GetComponent<LorrenixOstrich>();
                    if (animal)
                        text += $" agitation={animal.agitation.value:0.000}";
                }
            return text;
        }

        /// <summary>
        /// Tests one enemy melee cycle in isolation: the warning must come before the hit, the
        /// strike must land exactly once for 8 health, and damage during a second wind-up must
        /// cancel it. The finally block restores the changed state whether the checks pass or
        /// throw.
        /// </summary>
        private static async UniTask EnemyWindup()
        {
            var enemy = UnityEngine.Object.FindFirstObjectByType<LorrenixEnemyShip>();
            if (!enemy || enemy.crew.Count == 0) throw new InvalidOperationException("Missing encounter crew");
            // Uses the first crew member that is still alive. First throws if every one of them is
            // dead or destroyed.
            var actor = enemy.crew.First(c => c && !c.GetComponent<NetworkHealth>().IsDead);
            var ship = enemy.GetComponent<LorrenixShip>();
            var victim = NetworkPlayer.LivePlayers.First(p => p.Username == "PirateTest1");
            var victimHealth = victim.GetComponent<NetworkHealth>();
            // Records every other enemy actor's enabled flag, so it can be restored after they are
            // switched off.
            var others = UnityEngine.Object.FindObjectsByType<LorrenixEnemyActor>().Where(c => c != actor)
                .ToDictionary(c => c, c => c.enabled);
            var priorPosition = victim.transform.position;
            var priorRotation = victim.transform.rotation;
            var wasHostile = enemy.hostile.value;
            try
            {
                // Only the chosen actor stays active, so no other enemy can hit the victim during
                // the timed checks.
                foreach (var other in others.Keys) other.enabled = false;
                // Sets a local position relative to the actor's parent, and puts the victim in the
                // hull frame 1.5 units ahead of the actor's z.
                actor.transform.localPosition = new Vector3(-1, 0.9f, -2);
                victim.GetComponent<InteractionController>().ServerPlaceAt(
                    ship.transform.TransformPoint(new Vector3(-1, 0.95f, -0.5f)), ship.transform.rotation, false);
                Physics.SyncTransforms();
                // Forces hostility. The original flag is captured beforehand and put back in
                // finally.
                enemy.Provoke();
                var until = Time.realtimeSinceStartup + 6;
                // Polls every 25 ms for up to 6 s for the actor to show a melee attack. It must
                // then have warned the victim, not some other player.
                while (actor.attack.value != (byte)LorrenixEnemyActor.AttackKind.Melee &&
                       Time.realtimeSinceStartup < until) await UniTask.Delay(25);
                if (actor.attack.value != (byte)LorrenixEnemyActor.AttackKind.Melee)
                    throw new InvalidOperationException("AI failed to select and warn a melee attack");
                if (actor.WarnedTarget != victim)
                    throw new InvalidOperationException("Enemy fixture selected another pirate; move observers off the encounter deck before running the isolated damage check.");
                // The attack must not land within the first 200 ms of the warning. Neither health
                // nor the resolved strike count may change.
                var before = victimHealth.Health;
                var strikes = actor.ResolvedAttackCount;
                await UniTask.Delay(200);
                if (victimHealth.Health != before || actor.ResolvedAttackCount != strikes)
                    throw new InvalidOperationException($"Enemy early-hit check: health={before}->{victimHealth.Health}, strikes={strikes}->{actor.ResolvedAttackCount}, windupElapsed={LorrenixWater.Seconds - actor.attackStarted.value:0.000}");
                // Within 3 s exactly one strike must resolve and health must fall by 8, so 100 →
                // 92 passes and 100 → 84 fails.
                until = Time.realtimeSinceStartup + 3;
                while (actor.ResolvedAttackCount == strikes && Time.realtimeSinceStartup < until)
                    await UniTask.Delay(25);
                if (actor.ResolvedAttackCount != strikes + 1 ||
                    Mathf.Abs(victimHealth.Health - (before - 8)) > 0.01f)
                    throw new InvalidOperationException($"Warned melee result: health={before}->{victimHealth.Health}, strikes={strikes}->{actor.ResolvedAttackCount}, distance={Vector3.Distance(actor.transform.position, victim.transform.position):0.000}, target={victim.transform.position}, actor={actor.transform.position}");
                // Waits up to 4 s for a second melee wind-up, which is the one that will be
                // interrupted.
                until = Time.realtimeSinceStartup + 4;
                while (actor.attack.value != (byte)LorrenixEnemyActor.AttackKind.Melee &&
                       Time.realtimeSinceStartup < until) await UniTask.Delay(25);
                if (actor.attack.value != (byte)LorrenixEnemyActor.AttackKind.Melee)
                    throw new InvalidOperationException("Missing second wind-up");
                var after = victimHealth.Health;
                // One point of damage to the actor must clear its attack to None immediately,
                // which is checked before any wait.
                actor.GetComponent<NetworkHealth>().ServerApplyDamage(new DamageHit(
                    1f, actor.transform.position, Vector3.up, DismembermentRegion.Torso));
                if (actor.attack.value != (byte)LorrenixEnemyActor.AttackKind.None)
                    throw new InvalidOperationException("Damage did not interrupt wind-up");
                // After 350 ms the victim's health and the strike count must still be what they
                // were after the first hit.
                await UniTask.Delay(350);
                if (victimHealth.Health != after || actor.ResolvedAttackCount != strikes + 1)
                    throw new InvalidOperationException("Interrupted wind-up still inflicted damage");
                Debug.Log("LORRENIX ASSERT enemy selection, warning delay, exactly one melee hit and damage interruption passed");
            }
            finally
            {
                // Clears the attack, restores hostility and the other actors' enabled flags
                // (skipping destroyed ones), and returns the victim to their original pose.
                actor.attack.value = (byte)LorrenixEnemyActor.AttackKind.None;
                enemy.hostile.value = wasHostile;
                foreach (var pair in others)
                    if (pair.Key) pair.Key.enabled = pair.Value;
                if (victim) victim.GetComponent<InteractionController>().ServerPlaceAt(
                    priorPosition, priorRotation, false);
            }
        }

    }
}
