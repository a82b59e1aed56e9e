/*
 * When the process starts with a specific command-line switch, this code waits after the first
 * scene loads for an offline session in the Menu scene, sets its username by reflection, and joins
 * a LAN game on the default port on the local machine. After the join attempt, further switches
 * each start an independent fire-and-forget probe: item pickup (followed by a throw when
 * possible), ragdoll drag, door-with-key, and restraint presentation. The probes reach private
 * InteractionController members by reflection and simulate input through temporary virtual
 * keyboard and mouse devices. They poll with bounded attempt counts and fixed delays rather than
 * events, and they report results to the Unity log under fixed prefixes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Actors;
using Cysharp.Threading.Tasks;
using DwarfInn;
using Gameplay;
using Interaction;
using Physical;
using PurrNet;
using Session;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Player;
namespace Debugging
{
    /// <summary>
    /// Exercises the complete network presence and session protocol only when
    /// a deliberate development launch asks for it. Release executables and
    /// ordinary development launches must not connect on their own.
    /// </summary>
    internal static class DevelopmentNetworkJoin
    {
        /// <summary>
        /// The join switch gates everything; the four probe switches are read only after a join
        /// attempt completes, so passing a probe switch without the join switch does nothing.
        /// </summary>
        private const string Argument = "--dwarf-network-client";
        private const string ProbeArgument = "--dwarf-network-probe";
        private const string DragProbeArgument = "--dwarf-network-drag-probe";
        private const string DoorProbeArgument = "--dwarf-network-door-probe";
        private const string RestraintProbeArgument = "--dwarf-network-restraint-probe";

        /// <summary>
        /// AfterSceneLoad runs this once after the first scene has loaded, and the command-line
        /// check below keeps ordinary launches from connecting.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Start()
        {
            // Array.IndexOf returns -1 when the switch is absent, so any launch without it returns
            // here.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), Argument) < 0) { return; }
            JoinWhenReady().Forget();
        }

        /// <summary>
        /// Polls up to 300 times with a 100 ms delay, roughly 30 seconds, for a GameSession that
        /// exists while the Menu scene is active and its state is still Offline.
        /// </summary>
        private static async UniTask JoinWhenReady()
        {
            for (int attempt = 0; attempt < 300; attempt++)
            {
                GameSession session = UnityEngine.Object.FindFirstObjectByType<GameSession>();
                // All three conditions must hold together; a session that is already connecting or
                // in game keeps the loop waiting until it gives up with an error.
                if (session && SceneManager.GetActiveScene().name == "Menu" && session.State == SessionState.Offline)
                {
                    PropertyInfo username = typeof(GameSession).GetProperty("Username");
                    if (username == null)
                    {
                        Debug.LogError("Network validation client could not set a transient username.");
                        return;
                    }
                    // The probe client always joins under this fixed username.
                    username.SetValue(session, "NetworkProbe");
                    // The join is awaited, but the resulting state is only logged, so the probes
                    // below start whether or not the join succeeded and each waits on its own
                    // conditions.
                    await session.JoinLanAsync("127.0.0.1", SessionRules.DefaultGamePort);
                    Debug.Log("Network validation client state: " + session.State);
                    // The switches are independent, so several probes can run at once and act on
                    // the same local controller.
                    if (Array.IndexOf(Environment.GetCommandLineArgs(), ProbeArgument) >= 0)
                    {
                        ProbeOnePickup().Forget();
                    }
                    if (Array.IndexOf(Environment.GetCommandLineArgs(), DragProbeArgument) >= 0)
                    {
                        ProbeOneDrag().Forget();
                    }
                    if (Array.IndexOf(Environment.GetCommandLineArgs(), DoorProbeArgument) >= 0)
                    {
                        ProbeDoorWithKey().Forget();
                    }
                    if (Array.IndexOf(Environment.GetCommandLineArgs(), RestraintProbeArgument) >= 0)
                    {
                        ProbeRestraintPresentation().Forget();
                    }
                    // Returning here means the join and probe launch happen at most once per run.
                    return;
                }
                await UniTask.Delay(TimeSpan.FromMilliseconds(100));
            }
            Debug.LogError("Network validation client could not find the offline menu session.");
        }

        /// <summary>
        /// Waits up to 900 polls of 100 ms for a guest actor whose restraint flags equal exactly
        /// hands, feet and silenced combined; a guest with only some of those flags, or any extra
        /// ones, does not match.
        /// </summary>
        private static async UniTask ProbeRestraintPresentation()
        {
            ActorRestraint restrained = null;
            for (int attempt = 0; attempt < 900; attempt++)
            {
                foreach (ActorRestraint candidate in UnityEngine.Object.FindObjectsByType<ActorRestraint>(FindObjectsSortMode.None))
                {
                    if (candidate.GetComponent<GuestActor>() &&
                        candidate.Flags == (RestraintFlags.Hands | RestraintFlags.Feet | RestraintFlags.Silenced))
                    {
                        // The inner loop has no break, so if several guests match, the last one in
                        // find order is used.
                        restrained = candidate;
                    }
                }
                if (restrained) { break; }
                await UniTask.Delay(100);
            }
            if (!restrained)
            {
                Debug.LogError("RESTRAINT REMOTE missing restrained guest");
                return;
            }
            // The 500 ms pause gives the remote presentation time to build before child
            // LineRenderers are counted as ropes and a child Transform named "Applied Plunger" is
            // searched for.
            await UniTask.Delay(500);
            Debug.Log("RESTRAINT REMOTE flags=" + restrained.Flags + " ropes=" +
                restrained.GetComponentsInChildren<LineRenderer>().Length + " plunger=" +
                Array.Exists(restrained.GetComponentsInChildren<Transform>(),
                    t => t.name == "Applied Plunger"));

            // The second phase waits for a DetachedBodyPart whose RestraintSource is the same
            // restraint found above.
            for (int attempt = 0; attempt < 900; attempt++)
            {
                foreach (DetachedBodyPart part in UnityEngine.Object.FindObjectsByType<DetachedBodyPart>(FindObjectsSortMode.None))
                {
                    if (part.RestraintSource != restrained) { continue; }
                    await UniTask.Delay(500);
                    Debug.Log("RESTRAINT REMOTE detachedRopes=" + part.GetComponentsInChildren<LineRenderer>().Length);
                    // Waits up to 600 polls of 100 ms for death; the loop also stops early if the
                    // restrained object is destroyed, because Unity's null check then fails.
                    for (int deathWait = 0; deathWait < 600 && restrained && !restrained.IsDead; deathWait++)
                    {
                        await UniTask.Delay(100);
                    }
                    await UniTask.Delay(300);
                    // deathCleanup is true only if the restraint still exists, is dead, and
                    // neither it nor the detached part has any LineRenderer left in its children.
                    Debug.Log("RESTRAINT REMOTE deathCleanup=" +
                        (restrained && restrained.IsDead &&
                         restrained.GetComponentsInChildren<LineRenderer>().Length == 0 &&
                         part.GetComponentsInChildren<LineRenderer>().Length == 0));
                    // Only the first matching detached part is checked before the probe ends.
                    return;
                }
                await UniTask.Delay(100);
            }
            Debug.LogError("RESTRAINT REMOTE missing detached attachment");
        }

        /// <summary>
        /// Searches up to 600 times, 100 ms apart, for an owned controller holding an item and a
        /// door that reports the held key as matching.
        /// </summary>
        private static async UniTask ProbeDoorWithKey()
        {
            InteractionController player = null;
            Door door = null;
            for (int attempt = 0; attempt < 600; attempt++)
            {
                foreach (InteractionController controller in UnityEngine.Object.FindObjectsByType<InteractionController>(FindObjectsSortMode.None))
                {
                    // Among matching controllers the last one found wins; it must be the owner and
                    // already hold an item.
                    if (controller.isOwner && controller.HeldItem) { player = controller; }
                }
                if (player)
                {
                    foreach (Door candidate in UnityEngine.Object.FindObjectsByType<Door>(FindObjectsSortMode.None))
                    {
                        if (candidate.HasMatchingKey(player)) { door = candidate; break; }
                    }
                }
                // The contact collider is required too, because both the teleport and the aiming
                // below are computed from it.
                if (door && door.ContactCollider) { break; }
                await UniTask.Delay(100);
            }
            if (!player || !door || !door.ContactCollider)
            {
                Debug.LogError("Door probe missing owner/key/panel.");
                return;
            }

            // Counts sockets whose names end in "Storage Slot" and how many are occupied; this inn
            // snapshot is logged regardless of what the door does.
            int storageSlots = 0, occupied = 0;
            foreach (ItemSocket socket in UnityEngine.Object.FindObjectsByType<ItemSocket>(FindObjectsSortMode.None))
            {
                if (!socket.name.EndsWith("Storage Slot")) { continue; }
                storageSlots++;
                if (socket.Occupant) { occupied++; }
            }
            Debug.Log($"INN REMOTE storage={storageSlots} occupied={occupied}");
            // NonPublic is included so private members are found; if any of the four lookups
            // fails, the probe stops before moving the player.
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            MethodInfo begin = typeof(InteractionController).GetMethod("BeginLocal", flags);
            MethodInfo cancel = typeof(InteractionController).GetMethod("RequestCancelServerRpc", flags);
            FieldInfo action = typeof(InteractionController).GetField("pendingActionId", flags);
            // CurrentInputTick is a property, so its getter is looked up as a method by its
            // compiled accessor name.
            MethodInfo tick = typeof(InteractionController).GetMethod("get_CurrentInputTick", flags);
            PlayerMotor motor = player.GetComponent<PlayerMotor>();
            if (begin == null || cancel == null || action == null || tick == null || !motor)
            {
                Debug.LogError("Door probe missing input entrypoints.");
                return;
            }
            // Teleport outside the boundary at the panel, bypassing only
            // the CharacterController during the local probe setup.
            CharacterController character = player.GetComponent<CharacterController>();
            // The new position is the contact center moved 1.7 units along world +Z with its
            // height subtracted, so y ends at 0; for example, a center of (2, 1.2, 5) gives (2, 0,
            // 6.7).
            Vector3 contact = door.ContactCollider.bounds.center;
            // A CharacterController can overwrite a directly set transform position, so it is
            // disabled around the assignment and re-enabled right after.
            if (character) { character.enabled = false; }
            player.transform.position = contact + Vector3.forward * 1.7f - Vector3.up * contact.y;
            if (character) { character.enabled = true; }
            await UniTask.Delay(2500);

            // Stage 0 begins the door interaction and then cancels it; stages 1 and 2 begin it and
            // wait for it to finish. The door state and held item are logged after every stage.
            for (int stage = 0; stage < 3; stage++)
            {
                await UniTask.Delay(700);
                // Aim is recomputed at each stage: yaw turns the body, and pitch goes through the
                // motor, where DeltaAngle maps the 0–360 euler x to a signed angle, for example
                // 350 to -10.
                Vector3 point = door.ContactCollider.ClosestPoint(player.InteractionOrigin);
                Quaternion target = Quaternion.LookRotation(point - player.InteractionOrigin);
                player.transform.rotation = Quaternion.Euler(0, target.eulerAngles.y, 0);
                motor.SetLookPitch(Mathf.DeltaAngle(0, target.eulerAngles.x));
                await UniTask.Delay(200);
                // BeginLocal is called with two arguments: an option built from the door, its
                // distance, the aim point and 0, followed by null.
                begin.Invoke(player, new object[] {
                    new InteractionOption(door, Vector3.Distance(point, player.InteractionOrigin), point, 0),
                    null
                });
                if (stage == 0)
                {
                    await UniTask.Delay(200);
                    // The arguments are passed in the order the reflected RPC expects: target, the
                    // pending action id, the current input tick, a flag set to true, an empty
                    // release origin and direction, and an empty RPCInfo. If that method's
                    // signature changes, this call fails at runtime.
                    cancel.Invoke(player, new object[] {
                        door, (uint)action.GetValue(player),
                        (double)tick.Invoke(player, null), true, default(Vector3), default(Vector3), default(RPCInfo)
                    });
                    // After the cancel, a 1.5 s wait lets the result reach this client before the
                    // stage is logged.
                    await UniTask.Delay(1500);
                }
                else
                {
                    // Waits for the door's effective duration in milliseconds, rounded up, plus
                    // 500 ms; for example, a duration of 1.25 s gives 1750 ms.
                    await UniTask.Delay(Mathf.CeilToInt(door.EffectiveDuration * 1000f) + 500);
                }
                Debug.Log($"DOOR REMOTE stage={stage} open={door.IsOpen} locked={door.IsLocked} held={player.HeldItem}");
            }
        }

        /// <summary>
        /// Waits up to 300 polls for the session to reach InGame, but carries on even if it never
        /// does, then pauses a further 8 seconds before probing.
        /// </summary>
        private static async UniTask ProbeOnePickup()
        {
            for (int attempt = 0; attempt < 300; attempt++)
            {
                GameSession session = UnityEngine.Object.FindFirstObjectByType<GameSession>();
                if (session && session.State == SessionState.InGame) { break; }
                await UniTask.Delay(TimeSpan.FromMilliseconds(100));
            }
            await UniTask.Delay(TimeSpan.FromMilliseconds(8000));
            // Both option lists are private fields, read below as List<InteractionOption>.
            FieldInfo optionsField = typeof(InteractionController).GetField("mainOptions",
                BindingFlags.Instance | BindingFlags.NonPublic);
            FieldInfo secondaryField = typeof(InteractionController).GetField("secondaryOptions",
                BindingFlags.Instance | BindingFlags.NonPublic);
            MethodInfo beginMethod = typeof(InteractionController).GetMethod("BeginLocal",
                BindingFlags.Instance | BindingFlags.NonPublic);
            if (optionsField == null || secondaryField == null || beginMethod == null)
            {
                Debug.LogError("Network pickup probe could not find the interaction entry point.");
                return;
            }

            for (int attempt = 0; attempt < 600; attempt++)
            {
                foreach (InteractionController controller in UnityEngine.Object.FindObjectsByType<InteractionController>(
                    FindObjectsSortMode.None))
                {
                    // Only locally controlled controllers with empty hands are probed.
                    if (!controller || !controller.IsLocallyControlled || controller.HeldItem) { continue; }
                    // From attempt 80, about 8 seconds into this loop, a free, unlocked item named
                    // "Rope" with a definition is tried first; if none is in range, the
                    // controller's option lists are still tried below.
                    if (attempt >= 80)
                    {
                        foreach (PhysicalItem candidate in UnityEngine.Object.FindObjectsByType<PhysicalItem>(
                            FindObjectsSortMode.None))
                        {
                            if (!candidate || candidate.name != "Rope" || candidate.IsShopLocked ||
                                !candidate.Definition || candidate.State != PhysicalItemState.Free) { continue; }
                            Collider collider = candidate.GetComponentInChildren<Collider>();
                            if (!collider) { continue; }
                            Vector3 point = collider.ClosestPoint(controller.InteractionOrigin);
                            Vector3 delta = point - controller.InteractionOrigin;
                            // Keeps targets whose squared distance lies between 0.01 and 4,
                            // meaning a distance between 0.1 and 2 units.
                            if (delta.sqrMagnitude > 4f || delta.sqrMagnitude < .01f) { continue; }
                            // Uses a full LookRotation, so the controller is pitched as well as
                            // yawed toward the item.
                            controller.transform.rotation = Quaternion.LookRotation(delta.normalized);
                            Debug.Log("Network pickup probe target: " + candidate.name);
                            beginMethod.Invoke(controller, new object[] {
                                new InteractionOption(candidate, delta.magnitude, point, 0),
                                null
                            });
                            await UniTask.Delay(TimeSpan.FromMilliseconds(800));
                            Debug.Log("Network pickup probe held: " + (controller.HeldItem
                                ? controller.HeldItem.name : "none"));
                            InteractionLatencyTelemetry.Dump();
                            // A throw is attempted only if the pickup left an item in hand after
                            // 800 ms.
                            if (controller.HeldItem) { await ProbeThrow(controller); }
                            // The probe ends after the first candidate it tries, whether or not
                            // the pickup worked.
                            return;
                        }
                    }
                    FieldInfo[] probeFields = { optionsField, secondaryField };
                    foreach (FieldInfo field in probeFields)
                    {
                        // The type pattern skips a field whose value is null or not a list of
                        // options.
                        if (!(field.GetValue(controller) is List<InteractionOption> options)) { continue; }
                        foreach (InteractionOption option in options)
                        {
                            // Options are taken in order, main list first; shop-locked items,
                            // items without a definition and drag-only items are skipped.
                            if (!(option.Target is PhysicalItem item) ||
                                item.IsShopLocked || !item.Definition ||
                                item.Definition.CarryMode == CarryMode.DragOnly) { continue; }
                            Debug.Log("Network pickup probe target: " + item.name);
                            beginMethod.Invoke(controller, new object[] { option, null });
                            await UniTask.Delay(TimeSpan.FromMilliseconds(800));
                            Debug.Log("Network pickup probe held: " + (controller.HeldItem
                                ? controller.HeldItem.name : "none"));
                            InteractionLatencyTelemetry.Dump();
                            if (controller.HeldItem) { await ProbeThrow(controller); }
                            return;
                        }
                    }
                }
                await UniTask.Delay(TimeSpan.FromMilliseconds(100));
            }
            Debug.LogError("Network pickup probe found no reachable item in DwarfInn.");
        }

        /// <summary>
        /// Runs only for a held item whose definition allows throwing.
        /// </summary>
        private static async UniTask ProbeThrow(InteractionController controller)
        {
            PhysicalItem item = controller.HeldItem;
            if (!item || !item.Definition || !item.Definition.CanThrow) { return; }
            // A temporary virtual keyboard holds G for the full charge duration plus 0.2 s and
            // then releases it; for example, a 1.5 s charge gives a 1700 ms hold.
            Keyboard keyboard = InputSystem.AddDevice<Keyboard>("NetworkProbeKeyboard");
            try
            {
                // A negative time tells the Input System to stamp the queued event with the
                // current time.
                InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.G), -1);
                await UniTask.Delay(Mathf.CeilToInt((item.Definition.FullChargeDuration + .2f) * 1000f));
                InputSystem.QueueStateEvent(keyboard, new KeyboardState(), -1);
                await UniTask.Delay(TimeSpan.FromSeconds(1));
                Debug.Log("Network throw probe state: " + item.State +
                    " held=" + (controller.HeldItem ? controller.HeldItem.name : "none"));
                InteractionLatencyTelemetry.Dump();
            }
            finally
            {
                // The finally block removes the virtual device even if logging or the delays
                // throw.
                InputSystem.RemoveDevice(keyboard);
            }
        }

        /// <summary>
        /// Waits for the session the same way as the pickup probe, then pauses 8 seconds.
        /// </summary>
        private static async UniTask ProbeOneDrag()
        {
            for (int attempt = 0; attempt < 300; attempt++)
            {
                GameSession session = UnityEngine.Object.FindFirstObjectByType<GameSession>();
                if (session && session.State == SessionState.InGame) { break; }
                await UniTask.Delay(TimeSpan.FromMilliseconds(100));
            }
            await UniTask.Delay(TimeSpan.FromMilliseconds(8000));
            MethodInfo beginMethod = typeof(InteractionController).GetMethod("BeginLocal",
                BindingFlags.Instance | BindingFlags.NonPublic);
            if (beginMethod == null)
            {
                Debug.LogError("Network drag probe could not find the interaction entry point.");
                return;
            }
            for (int attempt = 0; attempt < 300; attempt++)
            {
                foreach (InteractionController controller in UnityEngine.Object.FindObjectsByType<InteractionController>(
                    FindObjectsSortMode.None))
                {
                    // Controllers that are not local or cannot start an interaction now are
                    // skipped.
                    if (!controller || !controller.IsLocallyControlled || !controller.CanStartInteraction) { continue; }
                    foreach (RagdollHandle handle in UnityEngine.Object.FindObjectsByType<RagdollHandle>(
                        FindObjectsSortMode.None))
                    {
                        // Only another player's ragdoll qualifies: not the local player, currently
                        // ragdolled, and with a draggable body at index 1 that has a collider.
                        NetworkPlayer otherPlayer = handle ? handle.GetComponent<NetworkPlayer>() : null;
                        if (!otherPlayer || otherPlayer.IsLocalPlayer) { continue; }
                        NetworkRagdoll ragdoll = handle.GetComponent<NetworkRagdoll>();
                        Rigidbody body = handle.GetDraggableBody(1);
                        if (!ragdoll || !ragdoll.IsRagdolled || !body) { continue; }
                        Collider otherCollider = body.GetComponent<Collider>();
                        if (!otherCollider) { continue; }
                        Vector3 point = otherCollider.ClosestPoint(controller.InteractionOrigin);
                        Vector3 delta = point - controller.InteractionOrigin;
                        // The same 0.1 to 2 unit range as the pickup probe applies to the point on
                        // the body.
                        if (delta.sqrMagnitude > 4f || delta.sqrMagnitude < .01f) { continue; }
                        controller.transform.rotation = Quaternion.LookRotation(delta.normalized);
                        Debug.Log("Network drag probe target: " + handle.name);
                        // This option passes 1 instead of 0 and adds the grab point in the body's
                        // local space, so the grab stays tied to the body as it moves.
                        beginMethod.Invoke(controller, new object[] {
                            new InteractionOption(handle, delta.magnitude, point, 1,
                                body.transform.InverseTransformPoint(point)), null
                        });
                        // A temporary virtual mouse holds the left button for 1.8 s, releases it,
                        // waits 0.6 s, and then logs which interaction is active.
                        Mouse mouse = InputSystem.AddDevice<Mouse>("NetworkProbeMouse");
                        try
                        {
                            InputSystem.QueueStateEvent(mouse, new MouseState().WithButton(
                                UnityEngine.InputSystem.LowLevel.MouseButton.Left, true), -1);
                            await UniTask.Delay(TimeSpan.FromMilliseconds(1800));
                            InputSystem.QueueStateEvent(mouse, new MouseState(), -1);
                            await UniTask.Delay(TimeSpan.FromMilliseconds(600));
                            Debug.Log("Network drag probe active: " + (controller.ActiveInteraction
                                ? controller.ActiveInteraction.name : "none"));
                            InteractionLatencyTelemetry.Dump();
                        }
                        finally
                        {
                            InputSystem.RemoveDevice(mouse);
                        }
                        // The probe stops after its first target, whether or not the drag took
                        // hold.
                        return;
                    }
                }
                await UniTask.Delay(TimeSpan.FromMilliseconds(100));
            }
            Debug.LogError("Network drag probe found no reachable ragdoll in DwarfInn.");
        }
    }
}
