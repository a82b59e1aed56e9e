/*
 * Drives a running build from the command line for automated validation. When launched with a host
 * or client flag, it waits for the menu session, hosts or joins a LAN game, then polls a control
 * file and replays each new text as simulated input, diagnostic logging or a scripted check. Run
 * does the session setup and the polling loop, and awaits Command for each new control text, so
 * commands never overlap. Two static fields persist between commands: a virtual gamepad created on
 * first use, and a support-tracing deadline that Command sets and that Run and TracingSupport
 * read.
 */
using Cysharp.Threading.Tasks;
using PurrNet;
using PurrNet.Transports;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Player;
using Interaction;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Session;

namespace Lorrenix
{
    /// <summary>
    /// Headless harness for bounded validation sessions.
    /// </summary>
    internal static class LorrenixValidationClient
    {
        /// <summary>
        /// Created by the first "pad" command and reused by every later one, so repeated pad
        /// commands share one device.
        /// </summary>
        static Gamepad validationPad;
        /// <summary>
        /// Unscaled-time deadline for support tracing. It starts at zero, so tracing stays off
        /// until a "support" command moves it into the future.
        /// </summary>
        static float supportUntil;
        /// <summary>
        /// Unity calls this once after the first scene loads. Without the client or host flag on
        /// the command line it returns and the harness stays inactive.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Start()
        {
            // The host always runs as id "0". A client takes the word after its flag as its id, or
            // "1" if the flag is the last argument. If both flags are present, host mode wins.
            // Example: "--lorrenix-client 3" starts Run("3", false).
            string[] args = Environment.GetCommandLineArgs();
            int index = Array.IndexOf(args, "--lorrenix-client");
            bool host = Array.IndexOf(args, "--lorrenix-host") >= 0;
            if (index < 0 && !host) return;
            Run(host ? "0" : index + 1 < args.Length ? args[index + 1] : "1", host).Forget();
        }
        /// <summary>
        /// True while the window opened by the last "support" command has not yet expired.
        /// </summary>
        internal static bool TracingSupport => Time.unscaledTime < supportUntil;
        /// <summary>
        /// Writes one line describing the local player's footing against the ship and the water. It
        /// returns without logging if any of the six components, the ship or the water is missing.
        /// </summary>
        static void LogSupport(Player.NetworkPlayer player)
        {
            PlayerMotor motor = player.GetComponent<PlayerMotor>();
            CharacterController controller = player.GetComponent<CharacterController>();
            LorrenixShip ship = LorrenixSessionState.Current ? LorrenixSessionState.Current.ship : null;
            LorrenixWater water = LorrenixWater.Current;
            LorrenixSwimmer swimmer = player.GetComponent<LorrenixSwimmer>();
            InteractionController interaction = player.GetComponent<InteractionController>();
            if (!motor || !controller || !ship || !water || !swimmer || !interaction) return;
            // Bottom of the controller's bounds. For example, a centre y of 1.0 with a y extent of
            // 0.9 gives feet at 0.1.
            Vector3 feet = controller.bounds.center - Vector3.up * controller.bounds.extents.y;
            // Casts from 0.15 above the feet to 0.6 below them, ignoring triggers, the player's
            // own hierarchy and the held item, and keeps the nearest remaining hit. Because of the
            // offset, a gap of 0.150 means the floor is exactly at the feet. With no hit, the
            // default RaycastHit logs an empty floor name and a gap of 0.000.
            RaycastHit floor = Physics.RaycastAll(feet + Vector3.up * 0.15f, Vector3.down, 0.75f, ~0, QueryTriggerInteraction.Ignore)
                .Where(h => h.collider && !h.transform.IsChildOf(player.transform) &&
                    (!interaction.HeldItem || !h.transform.IsChildOf(interaction.HeldItem.transform)))
                .OrderBy(h => h.distance).FirstOrDefault();
            // The position is logged in ship-local space, so a player standing still on a moving
            // ship shows a steady local value.
            Debug.Log($"LORRENIX SUPPORT time={Time.unscaledTime:0.000} local={ship.transform.InverseTransformPoint(player.transform.position):F3} parent={player.transform.parent?.name} grounded={motor.IsGrounded} surface={motor.MovingSurface?.name} floor={floor.collider?.name} gap={floor.distance:0.000} feet={feet.y:0.000} water={water.Height(feet):0.000} swim={swimmer.swimming.value} dead={player.IsDead} held={interaction.HeldItem?.name} ship={ship.transform.position:F3}");
        }
        /// <summary>
        /// Handles one control text. The first word is ignored and the second selects the action.
        /// Text with fewer than two words does nothing. Any exception, including parse failures and
        /// the deliberate throws below, is caught and logged, so a failing command skips the
        /// completion log but never stops Run's polling loop.
        /// </summary>
        static async UniTask Command(string command, Keyboard keyboard, Mouse mouse)
        {
            try
            {
            string[] parts = command.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2)
                return;
            // Run only calls this method while a local player exists, so player and motor come
            // from that player.
            NetworkPlayer player = NetworkPlayer.Local;
            PlayerMotor motor = player.GetComponent<PlayerMotor>();
            if (parts[1] == "support" && parts.Length >= 3)
            {
                // Clamped to 0–15 seconds. For example, "x support 20" gives 15 seconds of
                // per-poll support lines from Run.
                supportUntil = Time.unscaledTime + Mathf.Clamp(float.Parse(parts[2], CultureInfo.InvariantCulture), 0, 15);
                // fall through to the normal completion log below
            }
            else if (parts[1] == "hold")
            {
                // Replaces the whole virtual keyboard state with the comma-separated keys. Key
                // names are parsed case-insensitively. With no list, all keys are released. The
                // state persists until a later command queues another one.
                Key[] keys = parts.Length < 3 ? Array.Empty<Key>() :
                    parts[2].Split(',').Select(k => Enum.Parse<Key>(k, true)).ToArray();
                InputSystem.QueueStateEvent(keyboard, new KeyboardState(keys));
            }
            else if (parts[1] == "mouse-hold")
            {
                // With no button named, an empty state is queued, which releases every mouse
                // button.
                MouseState state = new();
                if (parts.Length >= 3)
                    state = state.WithButton(Enum.Parse<UnityEngine.InputSystem.LowLevel.MouseButton>(parts[2], true), true);
                InputSystem.QueueStateEvent(mouse, state);
            }
            else if (parts[1] == "keys" && parts.Length >= 4)
            {
                // Re-queues the same keys every frame for the given number of seconds, then queues
                // an empty state to release them.
                Key[] keys = parts[2].Split(',').Select(k => Enum.Parse<Key>(k, true)).ToArray();
                float end = Time.unscaledTime + float.Parse(parts[3], CultureInfo.InvariantCulture);
                while (Time.unscaledTime < end)
                {
                    InputSystem.QueueStateEvent(keyboard, new KeyboardState(keys));
                    await UniTask.Yield();
                }
                InputSystem.QueueStateEvent(keyboard, default(KeyboardState));
            }
            else if ((parts[1] == "walk" || parts[1] == "walk-local") && parts.Length >= 5)
            {
                // Arguments are x, z and a time limit. The time must lie in (0, 15] and every
                // value must be finite, otherwise the command throws before anything moves.
                float walkX = float.Parse(parts[2], CultureInfo.InvariantCulture);
                float walkZ = float.Parse(parts[3], CultureInfo.InvariantCulture);
                float walkTime = float.Parse(parts[4], CultureInfo.InvariantCulture);
                if (!float.IsFinite(walkX) || !float.IsFinite(walkZ) || !float.IsFinite(walkTime) || walkTime <= 0f || walkTime > 15f)
                    throw new InvalidOperationException("Invalid walking target/time");
                LorrenixShip ship = LorrenixSessionState.Current ? LorrenixSessionState.Current.ship : null;
                // For walk-local the target coordinates are in ship space, so a ship is required.
                if (parts[1] == "walk-local" && !ship) throw new InvalidOperationException("Walking surface missing");
                float end = Time.unscaledTime + walkTime;
                bool reached = false;
                try
                {
                    while (Time.unscaledTime < end)
                    {
                        // The target is recomputed every frame. In walk-local mode this follows
                        // the moving ship, using a local height of 1. In walk mode x and z are
                        // world coordinates at the player's own height. Height does not matter,
                        // because the delta is flattened next.
                        Vector3 target = parts[1] == "walk-local" ?
                            ship.transform.TransformPoint(new Vector3(walkX, 1, walkZ)) :
                            new Vector3(walkX, player.transform.position.y, walkZ);
                        Vector3 delta = Vector3.ProjectOnPlane(target - player.transform.position, Vector3.up);
                        // A horizontal distance under 0.25 counts as arrival. For example, a delta
                        // of (0.2, 0, 0.1) has a length of about 0.22 and ends the walk.
                        if (delta.magnitude < 0.25f) { reached = true; break; }
                        // Yaw comes from Atan2(x, z): a delta of (1, 0, 0) gives 90°, facing +X.
                        // Pitch is levelled and W is held, so the motor walks straight at the
                        // target.
                        player.transform.rotation = Quaternion.Euler(0, Mathf.Atan2(delta.x, delta.z) * Mathf.Rad2Deg, 0);
                        motor.SetLookPitch(0);
                        InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.W));
                        await UniTask.Yield();
                    }
                }
                finally
                {
                    // Runs even when the loop throws, for example if the ship is destroyed, so W
                    // is never left held down.
                    InputSystem.QueueStateEvent(keyboard, default(KeyboardState));
                }
                // The 250 ms pause lets motion settle before the position is logged. A miss then
                // throws, so the completion log is skipped.
                await UniTask.Delay(250);
                Debug.Log($"LORRENIX WALK reached={reached} position={player.transform.position}");
                if (!reached) throw new InvalidOperationException("Walking target blocked or not reached");
            }
            else if (parts[1] == "pad" && parts.Length >= 5)
            {
                // Arguments are stick x, stick y, seconds and an optional comma-separated list of
                // gamepad buttons.
                validationPad ??= InputSystem.AddDevice<Gamepad>("Lorrenix validation gamepad");
                Vector2 move = new(float.Parse(parts[2], CultureInfo.InvariantCulture), float.Parse(parts[3], CultureInfo.InvariantCulture));
                // The stick is clamped to length 1. For example, (1, 1) becomes about (0.707,
                // 0.707).
                GamepadState state = new() { leftStick = Vector2.ClampMagnitude(move, 1) };
                if (parts.Length >= 6)
                    foreach (string button in parts[5].Split(','))
                        state = state.WithButton(Enum.Parse<GamepadButton>(button, true), true);
                LorrenixShip ship = LorrenixSessionState.Current ? LorrenixSessionState.Current.ship : null;
                // Heights are measured in ship space when a ship exists, so the ship's own heave
                // does not count as the player rising.
                Vector3 start = ship ? ship.transform.InverseTransformPoint(player.transform.position) : player.transform.position;
                float peak = 0;
                bool jumped = false;
                float end = Time.unscaledTime + float.Parse(parts[4], CultureInfo.InvariantCulture);
                while (Time.unscaledTime < end)
                {
                    InputSystem.QueueStateEvent(validationPad, state);
                    await UniTask.Yield();
                    Vector3 value = ship ? ship.transform.InverseTransformPoint(player.transform.position) : player.transform.position;
                    // Peak starts at 0, so a player who only drops logs a rise of 0.00.
                    peak = Mathf.Max(peak, value.y - start.y);
                    // Latched across frames, so a jump seen on any single frame is reported.
                    jumped |= motor.JumpedThisFrame;
                }
                InputSystem.QueueStateEvent(validationPad, default(GamepadState));
                Vector3 finish = ship ? ship.transform.InverseTransformPoint(player.transform.position) : player.transform.position;
                Debug.Log($"LORRENIX PAD start={start} end={finish} rise={peak:0.00} jumped={jumped}");
            }
            else if ((parts[1] == "look" || parts[1] == "look-local" || parts[1] == "look-enemy") && parts.Length >= 5 ||
                parts[1] == "lookbox" && parts.Length >= 3)
            {
                // For lookbox, the index picks among accepted cargo sorted by cargo id, and the
                // camera aims at that box's collider centre. An index out of range throws from
                // ElementAt. The other look modes read an x y z triple.
                Vector3 worldTarget = parts[1] == "lookbox" ?
                    UnityEngine.Object.FindObjectsByType<LorrenixCargo>(FindObjectsSortMode.None)
                        .Where(box => box.accepted.value).OrderBy(box => box.cargoId.value)
                        .ElementAt(int.Parse(parts[2])).GetComponent<Collider>().bounds.center :
                    new(float.Parse(parts[2], CultureInfo.InvariantCulture), float.Parse(parts[3], CultureInfo.InvariantCulture), float.Parse(parts[4], CultureInfo.InvariantCulture));
                // look-local treats the triple as ship-local coordinates, and look-enemy treats it
                // as local to the first enemy ship found.
                if (parts[1] == "look-local") worldTarget = LorrenixSessionState.Current.ship.transform.TransformPoint(worldTarget);
                if (parts[1] == "look-enemy") worldTarget = UnityEngine.Object.FindFirstObjectByType<LorrenixEnemyShip>().transform.TransformPoint(worldTarget);
                // Aiming starts from the view camera rather than the player root, so the view
                // lands on the target.
                Vector3 direction = worldTarget - NetworkPlayer.LocalViewCamera.transform.position;
                player.transform.rotation = Quaternion.Euler(0, Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg, 0);
                // Pitch is the negated elevation angle. For example, a direction of (0, 1, 1)
                // gives a yaw of 0° and a pitch of −45°.
                motor.SetLookPitch(-Mathf.Atan2(direction.y, new Vector2(direction.x, direction.z).magnitude) * Mathf.Rad2Deg);
            }
            else if (parts[1] == "use" && parts.Length >= 3)
            {
                // The channel name is parsed case-insensitively. The private RefreshOptions method
                // is called before CurrentOptions is read.
                InteractionController interaction = player.GetComponent<InteractionController>();
                InteractionChannel channel = Enum.Parse<InteractionChannel>(parts[2], true);
                typeof(InteractionController).GetMethod("RefreshOptions", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(interaction, null);
                // Using Secondary while at a station means leaving the station. This path
                // logs and returns early, skipping the completion log at the end.
                if (channel == InteractionChannel.Secondary && interaction.CurrentStation)
                {
                    // Leaving the station is requested through the private server RPC, with a
                    // default RPCInfo.
                    MethodInfo leave = typeof(InteractionController)
                        .GetMethod("RequestExitStationServerRpc", BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic);
                    if (leave == null) throw new MissingMethodException("PurrNet station-exit caller missing");
                    leave.Invoke(interaction, new object[] { default(RPCInfo) });
                    Debug.Log("LORRENIX CLIENT command=" + command.Trim());
                    return;
                }
                // Takes the first option on the channel that has an actionable target. A use
                // option from the held item, when one exists, replaces it and also supplies the
                // target passed to BeginLocal.
                InteractionOption option = interaction.CurrentOptions.FirstOrDefault(o =>
                    o.Channel == channel && o.Target && o.Target.IsActionable);
                NetworkInteraction channelTarget = null;
                if (interaction.TryGetHeldUseOption(channel, out InteractionOption heldOption, out NetworkInteraction heldTarget))
                {
                    option = heldOption;
                    channelTarget = heldTarget;
                }
                // Without a target nothing starts, and only the "no actionable option" line is
                // logged.
                if (option.Target)
                {
                    typeof(InteractionController).GetMethod("BeginLocal", BindingFlags.Instance | BindingFlags.NonPublic)
                        .Invoke(interaction, new object[] { option, channelTarget });
                    // With "tap", the interaction is released after 120 ms. It uses the pending
                    // action id that BeginLocal stored, the current synced tick and the current
                    // aim ray, which makes it a short press rather than a hold.
                    if (parts.Length >= 4 && parts[3] == "tap")
                    {
                        await UniTask.Delay(120);
                        uint pendingActionId = (uint)typeof(InteractionController)
                            .GetField("pendingActionId", BindingFlags.Instance | BindingFlags.NonPublic)
                            .GetValue(interaction);
                        MethodInfo release = typeof(InteractionController)
                            .GetMethod("RequestCancelServerRpc", BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic);
                        if (release == null) throw new MissingMethodException("PurrNet release caller missing");
                        Ray aim = interaction.AimRay;
                        release.Invoke(interaction, new object[]
                        {
                            option.Target, pendingActionId,
                            interaction.networkManager.tickModule.syncedPreciseTick, true,
                            aim.origin, aim.direction, default(RPCInfo)
                        });
                    }
                }
                else Debug.Log("LORRENIX CLIENT no actionable option " + channel);
            }
            else if (parts[1] == "drop")
            {
                // Each drop takes a fresh action id. The private counter is incremented and stored
                // first, so for example 7 becomes 8, and 8 is both saved and sent. The increment
                // happens even if nothing is held or dragged.
                InteractionController interaction = player.GetComponent<InteractionController>();
                FieldInfo field = typeof(InteractionController).GetField("nextActionId", BindingFlags.Instance | BindingFlags.NonPublic);
                uint id = (uint)field.GetValue(interaction) + 1;
                field.SetValue(interaction, id);
                MethodInfo drop = typeof(InteractionController)
                    .GetMethod("RequestDropItemServerRpc", BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic);
                if (drop == null) throw new MissingMethodException("PurrNet cargo-release caller missing");
                // A held item is dropped through the drop RPC. A dragged item is instead released
                // through the cancel RPC using the pending drag action id. With neither, nothing
                // is sent.
                if (interaction.HeldItem)
                    drop.Invoke(interaction, new object[] { interaction.HeldItem, id, default(RPCInfo) });
                else if (interaction.DraggedItem)
                {
                    MethodInfo stop = typeof(InteractionController).GetMethod(
                        "RequestCancelServerRpc", BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic);
                    uint pending = (uint)typeof(InteractionController)
                        .GetField("pendingActionId", BindingFlags.Instance | BindingFlags.NonPublic)
                        .GetValue(interaction);
                    Debug.Log($"LORRENIX DRAG release action={pending} local={interaction.ActiveInteraction} dragged={interaction.DraggedItem}");
                    if (stop == null) throw new MissingMethodException("PurrNet continuous-release caller missing");
                    Ray aim = interaction.AimRay;
                    stop.Invoke(interaction, new object[]
                    {
                        interaction.DraggedItem, pending,
                        interaction.networkManager.tickModule.syncedPreciseTick, true,
                        aim.origin, aim.direction, default(RPCInfo)
                    });
                    // After the release is sent, the predicted drag is ended locally and the local
                    // target is cleared, so the controller stops acting on the dragged item.
                    typeof(InteractionController).GetMethod("EndPredictedDrag", BindingFlags.Instance | BindingFlags.NonPublic)
                        .Invoke(interaction, null);
                    typeof(InteractionController).GetField("localTarget", BindingFlags.Instance | BindingFlags.NonPublic)
                        .SetValue(interaction, null);
                }
            }
            else if (parts[1] == "click" && parts.Length >= 4)
                await PressMouse(mouse, Enum.Parse<UnityEngine.InputSystem.LowLevel.MouseButton>(parts[2], true), float.Parse(parts[3], CultureInfo.InvariantCulture));
            else if (parts[1] == "capture" && parts.Length >= 3)
                ScreenCapture.CaptureScreenshot(parts[2]);
            else if (parts[1] == "capture-warning" && parts.Length >= 3)
            {
                // Waits up to 10 real seconds for a shot wind-up (the ranged warning) that started at least
                // 0.2 s ago and is within 25 of the camera. The delay gives the warning time to
                // appear before the capture.
                float deadline = Time.realtimeSinceStartup + 10;
                // Searches every 25 ms for an enemy whose shot has been under way for at least 0.2
                // seconds on the water clock and that is within 25 of the camera.
                LorrenixEnemyActor warned = null;
                while (!warned && Time.realtimeSinceStartup < deadline)
                {
                    warned = UnityEngine.Object.FindObjectsByType<LorrenixEnemyActor>().FirstOrDefault(a =>
                        a && a.attack.value == (byte)LorrenixEnemyActor.AttackKind.Shot &&
                        LorrenixWater.Seconds - a.attackStarted.value >= 0.2 &&
                        Vector3.Distance(a.transform.position, NetworkPlayer.LocalViewCamera.transform.position) < 25);
                    if (!warned) await UniTask.Delay(25);
                }
                if (!warned) throw new InvalidOperationException("No nearby replicated enemy warning for capture");
                // Aims 1.8 above the enemy's root, using the same yaw and pitch maths as the look
                // commands.
                Vector3 direction = warned.transform.position + Vector3.up * 1.8f - NetworkPlayer.LocalViewCamera.transform.position;
                player.transform.rotation = Quaternion.Euler(0, Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg, 0);
                motor.SetLookPitch(-Mathf.Atan2(direction.y, new Vector2(direction.x, direction.z).magnitude) * Mathf.Rad2Deg);
                // Waits for the end of the frame's late updates so the new view rotation is in
                // place when the screenshot is taken.
                await UniTask.Yield(PlayerLoopTiming.LastPostLateUpdate);
                ScreenCapture.CaptureScreenshot(parts[2]);
            }
            else if (parts[1] == "profile")
                LorrenixPerformanceValidation.Record();
            else if (parts[1] == "inspect")
            {
                InteractionController interaction = player.GetComponent<InteractionController>();
                Ray aim = interaction.AimRay;
                // Totals shots and barrels only for cannons whose physical socket belongs to the
                // current session's ship.
                int crewShots = 0;
                int barrels = 0;
                foreach (LorrenixCannonFeedback feedback in UnityEngine.Object.FindObjectsByType<LorrenixCannonFeedback>(FindObjectsSortMode.None))
                {
                    LorrenixItem item = feedback.GetComponent<LorrenixItem>();
                    LorrenixSessionState session = LorrenixSessionState.Current;
                    if (session && item && item.Physical.Socket && item.Physical.Socket.GetComponentInParent<LorrenixShip>() == session.ship)
                    {
                        crewShots += feedback.ShotCount;
                        if (feedback.barrel) barrels++;
                    }
                }
                Debug.Log($"LORRENIX CANNON FEEDBACK crewShots={crewShots} barrels={barrels}");
                Debug.Log($"LORRENIX AIM origin={aim.origin} direction={aim.direction} canStart={interaction.CanStartInteraction} blocked={interaction.InputBlocked}:{interaction.BlockedReason} options={interaction.CurrentOptions.Count}");
                Debug.Log($"LORRENIX INTERACT active={interaction.ActiveInteraction} held={interaction.HeldItem} dragged={interaction.DraggedItem} station={interaction.CurrentStation}");
                LorrenixNavigationTool navigation = interaction.HeldItem ? interaction.HeldItem.GetComponent<LorrenixNavigationTool>() : null;
                if (navigation) Debug.Log($"LORRENIX NAV kind={navigation.GetComponent<LorrenixItem>().definition.kind} mode={navigation.setting.value} fov={NetworkPlayer.LocalViewCamera.fieldOfView:0.0}");
                foreach (var item in LorrenixItem.Live)
                    if (item && item.definition.kind == LorrenixItemKind.Cannon)
                        Debug.Log($"LORRENIX EQUIPMENT {item.itemId.value} paid={item.purchased.value} installed={item.installed.value} slot={item.socket.value} physicalSocket={item.Physical.Socket} state={item.Physical.State} spawned={item.isSpawned}");
                Debug.Log($"LORRENIX VISIBILITY far={NetworkPlayer.LocalViewCamera.farClipPlane:0} fog={RenderSettings.fog} mode={RenderSettings.fogMode} start={RenderSettings.fogStartDistance:0} end={RenderSettings.fogEndDistance:0}");
                // Each optional system (weather, sea effects, presentation) is logged only when
                // present, so missing ones are skipped rather than failing the inspection.
                LorrenixWeather weather = LorrenixWeather.Current;
                if (weather) Debug.Log($"LORRENIX WEATHER kind={weather.kind.value} start={weather.started.value:0.000} waves={weather.State.waves:0.000} rain={weather.State.rain:0.000} snow={weather.State.snow:0.000} wind={weather.State.wind:0.000}");
                LorrenixSeaEffects sea = LorrenixWater.Current ? LorrenixWater.Current.GetComponent<LorrenixSeaEffects>() : null;
                if (sea) Debug.Log($"LORRENIX WATER splashes={sea.SplashCount} spray={sea.SprayCount} projectiles={UnityEngine.Object.FindObjectsByType<LorrenixCannonball>().Length}");
                LorrenixSessionState runtimeSession = LorrenixSessionState.Current;
                LorrenixPresentation presentation = runtimeSession ? runtimeSession.GetComponent<LorrenixPresentation>() : null;
                if (presentation) Debug.Log($"LORRENIX WATER AUDIO impacts={presentation.WaterImpactAudioCount}");
                LorrenixCargoFeedback[] cargoFeedback = UnityEngine.Object.FindObjectsByType<LorrenixCargoFeedback>(FindObjectsSortMode.None);
                Debug.Log($"LORRENIX CARGO FEEDBACK leashes={cargoFeedback.Count(v => v.LeashVisible)} fuses={cargoFeedback.Count(v => v.FuseVisible)}");
                // Casts 3 units along the aim ray. For every hit, it lists each interaction on the
                // collider's parents with its prompt, its CanInteract result and the reason given.
                foreach (RaycastHit hit in Physics.RaycastAll(aim, 3f, ~0, QueryTriggerInteraction.Ignore))
                    Debug.Log($"LORRENIX HIT {hit.collider.name} root={hit.transform.name} interactions={string.Join(",", hit.collider.GetComponentsInParent<NetworkInteraction>().Select(t => t.Prompt + ":" + t.CanInteract(interaction, out string reason) + ":" + reason))}");
            }
            else if (parts[1] == "inspect-cargo")
            {
                // Accepted cargo is listed in cargo-id order. The local Field helper reads private
                // NetworkRigidbody fields and yields null if a field is absent.
                foreach (LorrenixCargo cargo in UnityEngine.Object.FindObjectsByType<LorrenixCargo>(FindObjectsSortMode.None).Where(v => v.accepted.value).OrderBy(v => v.cargoId.value))
                {
                    Physical.PhysicalItem physical = cargo.GetComponent<Physical.PhysicalItem>();
                    Rigidbody body = cargo.GetComponent<Rigidbody>();
                    var network = cargo.GetComponent<NetworkRigidbody>();
                    object Field(string name) => typeof(NetworkRigidbody).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(network);
                    Debug.Log($"LORRENIX PEER CARGO id={cargo.cargoId.value} position={body.position:F3} velocity={body.linearVelocity:F3} kinematic={body.isKinematic} enabled={network.enabled} controller={network.isController} owner={network.owner} state={physical.State} support={physical.IsOnInitialSupport} driven={physical.IsPoseDriven} target={Field("_targetPosition")} correction={Field("_lastCorrectionReason")}");
                }
            }
            else if (parts[1] == "expect-cargo-dynamic")
            {
                // Counts accepted cargo with positive integrity in the Free state. The check fails
                // if that count differs from the expected number or if any of those bodies is
                // kinematic. For example, "x expect-cargo-dynamic 3" passes only with exactly
                // three such non-kinematic boxes.
                LorrenixCargo[] cargo = UnityEngine.Object.FindObjectsByType<LorrenixCargo>(FindObjectsSortMode.None)
                    .Where(v => v.accepted.value && v.integrity.value > 0 && v.GetComponent<Physical.PhysicalItem>().State == Physical.PhysicalItemState.Free).ToArray();
                if (cargo.Length != int.Parse(parts[2], CultureInfo.InvariantCulture) || cargo.Any(v => v.GetComponent<Rigidbody>().isKinematic))
                    throw new InvalidOperationException("Peer cargo physics state mismatch");
                Debug.Log("LORRENIX CARGO PHYSICS dynamic=" + cargo.Length);
            }
            else if (parts[1] == "telemetry")
                InteractionLatencyTelemetry.Dump();
            else if (parts[1] == "restart" && player.isServer)
                await UnityEngine.Object.FindFirstObjectByType<Creator.SceneFlow>()
                    .ReloadGameplayAsync(player.gameObject.scene.name);
            else if (parts[1] == "leave")
            {
                // The screenshot, if requested, is taken after leaving finishes.
                await UnityEngine.Object.FindFirstObjectByType<GameSession>().LeaveAsync();
                if (parts.Length >= 3) ScreenCapture.CaptureScreenshot(parts[2]);
            }
            else if (parts[1].StartsWith("regression-", StringComparison.Ordinal))
                await ProjectS.Validation.PrototypeRegressionValidation.Command(parts);
            else if (player.isServer)
                await LorrenixRuntimeValidation.Command(parts);
            // Reached only when no step threw, so this line marks a successful command.
            Debug.Log("LORRENIX CLIENT command=" + command.Trim());
            }
            catch (Exception ex) { Debug.LogException(ex); }
        }
        /// <summary>
        /// Holds the button on every frame for the given seconds, then releases all buttons and
        /// waits 250 ms. A non-positive duration just releases and waits.
        /// </summary>
        static async UniTask PressMouse(Mouse mouse, UnityEngine.InputSystem.LowLevel.MouseButton button, float seconds)
        {
            float end = Time.unscaledTime + seconds;
            while (Time.unscaledTime < end)
            {
                InputSystem.QueueStateEvent(mouse, new MouseState().WithButton(button, true));
                await UniTask.Yield();
            }
            InputSystem.QueueStateEvent(mouse, new MouseState());
            await UniTask.Delay(250);
        }
        /// <summary>
        /// Prepares the session, connects, then polls the control file. Each await here yields to
        /// Unity, so the game keeps running between steps.
        /// </summary>
        static async UniTaskVoid Run(string id, bool host)
        {
            GameSession session = null;
            // The private initialized flag is read through reflection, both in the wait loop and
            // after it.
            FieldInfo initialized = typeof(GameSession).GetField("initialized", BindingFlags.Instance | BindingFlags.NonPublic);
            // Waits up to about 30 seconds (300 × 100 ms) for an initialised session in the
            // Offline state, on the menu, where a session can start.
            for (int attempt = 0; attempt < 300; attempt++)
            {
                session = UnityEngine.Object.FindFirstObjectByType<GameSession>();
                if (session && (bool)initialized.GetValue(session) && session.State == SessionState.Offline
                    && UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "Menu") break;
                await UniTask.Delay(100);
            }
            // Only existence and initialization are needed to continue. The Offline-state and
            // menu-scene conditions from the loop are not checked again.
            if (!session || !(bool)initialized.GetValue(session))
            {
                Debug.LogError("LORRENIX CLIENT session not ready");
                return;
            }
            // The id becomes the player name, for example "PirateTest2". A numeric id also selects
            // a colour clamped to 0–5, so id 9 gets colour 5. A non-numeric id leaves the colour
            // unchanged.
            typeof(GameSession).GetProperty("Username").SetValue(session, "PirateTest" + id);
            if (int.TryParse(id, out int paletteIndex))
                typeof(GameSession).GetProperty("PreferredColor")
                    .SetValue(session, (Session.PlayerColorId)(byte)Mathf.Clamp(paletteIndex, 0, 5));
            UDPTransport transport = UnityEngine.Object.FindFirstObjectByType<UDPTransport>();
            // Clients get simulated latency between 90 and 110 and a packet-loss chance of 2. The
            // host keeps the simulation object but with both effects switched off.
            if (transport) transport.networkSimulation = new NetworkSimulation
            {
                includeInBuild = true,
                simulateLatency = !host,
                minLatency = 90,
                maxLatency = 110,
                simulatePacketLoss = !host,
                packetLossChance = 2
            };
            if (host)
            {
                string[] args = Environment.GetCommandLineArgs();
                int sceneIndex = Array.IndexOf(args, "--lorrenix-scene");
                // The scene defaults to "Lorrenix" unless a scene flag names another. It must be a
                // registered gameplay scene, otherwise hosting never starts.
                string scene = sceneIndex >= 0 && sceneIndex + 1 < args.Length ? args[sceneIndex + 1] : "Lorrenix";
                if (!Creator.PrototypeScenes.IsGameplay(scene))
                    throw new InvalidOperationException("Unregistered validation scene: " + scene);
                typeof(GameSession).GetProperty("SelectedScene").SetValue(session, scene);
                session.ConnectionFailed += message => Debug.LogError("LORRENIX SESSION " + message);
                await session.HostLanAsync();
                int index = Array.IndexOf(args, "--lorrenix-peers");
                // Without the peers flag, 4 peers are expected. With the flag, the following
                // number is used. If that number is missing or unparsable the value is 0, which is
                // then rejected like any value outside 1–4.
                int peers = index < 0 ? 4 : index + 1 < args.Length && int.TryParse(args[index + 1], out int value) ? value : 0;
                if (peers is < 1 or > 4) throw new InvalidOperationException("Validation peer count must be between one and four");
                float deadline = Time.realtimeSinceStartup + 60;
                // Waits up to 60 seconds. The count must then equal the expected number exactly,
                // or the host logs a timeout and stops without starting the game.
                while (session.ActivePlayers.Count < peers && Time.realtimeSinceStartup < deadline)
                    await UniTask.Delay(100);
                if (session.ActivePlayers.Count != peers)
                {
                    Debug.LogError("LORRENIX lobby timeout: expected " + peers);
                    return;
                }
                await session.StartGameAsync();
            }
            else await session.JoinLanAsync("127.0.0.1", 5000);
            Debug.Log("LORRENIX CLIENT joined=" + session.State + " peer=" + id);
            Debug.Log("LORRENIX NETWORK simulation=" + transport.networkSimulation.ShouldApply() +
                " latency=" + transport.networkSimulation.simulateLatency + " loss=" + transport.networkSimulation.packetLossChance);
            string[] commandArgs = Environment.GetCommandLineArgs();
            int control = Array.IndexOf(commandArgs, "--lorrenix-control");
            // Without a control path, no virtual keyboard or mouse is created and the loop below
            // only logs status.
            string controlPath = control >= 0 && control + 1 < commandArgs.Length ? commandArgs[control + 1] : null;
            string lastCommand = "";
            Keyboard keyboard = controlPath != null ? InputSystem.AddDevice<Keyboard>("Lorrenix validation keyboard") : null;
            Mouse mouse = controlPath != null ? InputSystem.AddDevice<Mouse>("Lorrenix validation mouse") : null;
            // 18000 polls with at least 100 ms between them keep the harness alive for at least
            // 1800 seconds, and longer when commands take time.
            for (int i = 0; i < 18000; i++)
            {
                LorrenixSessionState state = LorrenixSessionState.Current;
                // Every 50 polls, about every 5 seconds, a status line is logged: a prototype line
                // outside Lorrenix gameplay and a fuller line inside it.
                if (i % 50 == 0 && !state)
                    Debug.Log("PROTOTYPE VALIDATION scene=" + UnityEngine.SceneManagement.SceneManager.GetActiveScene().name + " players=" + NetworkPlayer.LivePlayers.Count);
                if (i % 50 == 0 && state)
                    Debug.Log("LORRENIX CLIENT state=" + state.phase.value + " players=" + NetworkPlayer.LivePlayers.Count + " ship=" + (state.ship ? state.ship.transform.position.ToString() : "none") + " local=" + (NetworkPlayer.Local ? NetworkPlayer.Local.transform.position.ToString() : "none") + " cargo=" + UnityEngine.Object.FindObjectsByType<LorrenixCargo>(FindObjectsSortMode.None).Length + " frameMs=" + Time.unscaledDeltaTime * 1000f + " rttMs=" + ((typeof(UDPTransport).GetField("_client", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(transport) as LiteNetLib.LiteNetManager)?.FirstPeer?.Ping * 2));
                // While a support window is open, the footing line is written on every poll.
                if (NetworkPlayer.Local && Time.unscaledTime < supportUntil) LogSupport(NetworkPlayer.Local);
                if (controlPath != null && File.Exists(controlPath) && NetworkPlayer.Local)
                {
                    string next = null;
                    // The file is opened with read-write and delete sharing so the writer can keep
                    // editing or replacing it. On an IOException the loop waits 100 ms and tries
                    // again on the next iteration.
                    try { using (FileStream stream = new FileStream(controlPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) using (StreamReader reader = new StreamReader(stream)) next = reader.ReadToEnd(); }
                    catch (IOException) { await UniTask.Delay(100); continue; }
                    // A command runs only when the whole file text differs from the last one run,
                    // so the same command twice in a row runs once. Changing the ignored first
                    // word lets an identical command run again.
                    if (next != lastCommand) { lastCommand = next; await Command(next, keyboard, mouse); }
                }
                await UniTask.Delay(100);
            }
        }
    }
}
