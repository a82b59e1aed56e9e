/*
 * Waits for a two-peer DwarfInn session when the game is launched with the
 * --inn-presentation-probe argument, then drives the local player through a scripted sequence and
 * logs each result. The single Start coroutine runs every step in order: it moves the local player
 * next to the host, throws a punch and a flagged punch, sends a mouse chord through the
 * interaction controller's primary handler, and places a marker through the ping RPC. Each step
 * waits for the earlier one's effects. Any exception ends the run with one error log.
 */
using System;
using System.Linq;
using System.Reflection;
using Cysharp.Threading.Tasks;
using DwarfInn;
using Interaction;
using Physical;
using Player;
using Session;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.SceneManagement;

namespace Debugging
{
    public sealed class InnPresentationNetworkProbe : MonoBehaviour
    {
        /// <summary>
        /// Runs once after the first scene loads. DontDestroyOnLoad keeps the probe alive while the
        /// session moves into the DwarfInn scene.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            if (!Environment.GetCommandLineArgs().Contains("--inn-presentation-probe"))
                return;
            var root = new GameObject("Inn presentation network probe");
            DontDestroyOnLoad(root);
            root.AddComponent<InnPresentationNetworkProbe>();
        }

        /// <summary>
        /// Start is async void, so the catch at the end is the only place a thrown exception is
        /// reported.
        /// </summary>
        private async void Start()
        {
            try
            {
                NetworkPlayer local = null;
                NetworkPlayer host = null;
                // Polls every 100 ms for up to 900 tries, about 90 seconds. After the loop only
                // the two peers are checked again, so the run goes on even if the session state,
                // scene or interaction readiness never matched.
                for (var i = 0; i < 900; i++)
                {
                    local = NetworkPlayer.Local;
                    host = NetworkPlayer.LivePlayers.FirstOrDefault(p => p && !p.isOwner && p.SessionPlayer.IsHost);
                    var session = FindFirstObjectByType<GameSession>();
                    if (local && host && session && session.State == SessionState.InGame &&
                        SceneManager.GetActiveScene().name == "DwarfInn" && local.GetComponent<InteractionController>().CanStartInteraction)
                        break;
                    await UniTask.Delay(100);
                }
                if (!local || !host) throw new Exception("Missing two gameplay peers");
                await UniTask.Delay(3000);

                var motor = local.GetComponent<PlayerMotor>();
                var capsule = local.GetComponent<CharacterController>();
                if (!motor) throw new Exception("Missing local motor");
                // A CharacterController that stays enabled overwrites a direct transform move, so
                // it is turned off around the teleport.
                if (capsule) capsule.enabled = false;
                // The local player is placed 1.25 units behind the host. Flattening y keeps the
                // facing rotation level.
                local.transform.position = host.transform.position - host.transform.forward * 1.25f;
                var toPeer = host.transform.position - local.transform.position;
                toPeer.y = 0f;
                local.transform.rotation = Quaternion.LookRotation(toPeer);
                if (capsule) capsule.enabled = true;
                motor.SetLookPitch(10f);
                await UniTask.Delay(800);

                var combat = local.GetComponent<InnUnarmedCombat>();
                var health = host.GetComponent<NetworkHealth>();
                if (!combat || !health) throw new Exception("Missing combat or victim health");
                var before = health.Health;
                var accepted = combat.TryPunch();
                // The 30 ms sample shows whether health changed right away, which is logged as
                // earlyUnchanged.
                await UniTask.Delay(30);
                var early = health.Health;
                await UniTask.Delay(300);
                // Waits up to 20 × 50 ms = 1 s more for the host's health to change from the value
                // taken before the punch.
                for (var i = 0; i < 20 && Mathf.Approximately(health.Health, before); i++)
                    await UniTask.Delay(50);
                Debug.Log($"INN TWO PEER punch accepted={accepted} earlyUnchanged={early == before} damage={before - health.Health}");
                before = health.Health;
                await UniTask.WaitUntil(() => combat.LocalActionReady);
                // Waits until the local action is ready before this second punch, which passes
                // true and is logged as combo damage.
                combat.TryPunch(true);
                await UniTask.Delay(350);
                for (var i = 0; i < 20 && Mathf.Approximately(health.Health, before); i++)
                    await UniTask.Delay(50);
                Debug.Log($"INN TWO PEER combo damage={before - health.Health}");

                await UniTask.WaitUntil(() => combat.LocalActionReady);
                var interactions = local.GetComponent<InteractionController>();
                // HandlePrimary is private, so it is reached through reflection and called
                // directly after each queued mouse state.
                var primary = typeof(InteractionController).GetMethod(
                    "HandlePrimary",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                if (primary == null || Mouse.current == null)
                    throw new Exception("Missing primary input or mouse");
                before = health.Health;
                var mouse = Mouse.current;
                var state = new MouseState();
                // InputSystem.Update applies each queued state before HandlePrimary reads it. The
                // order is left press, then left plus right, then release.
                InputSystem.QueueStateEvent(mouse, state.WithButton(MouseButton.Left, true));
                InputSystem.Update();
                primary.Invoke(interactions, null);
                await UniTask.Delay(20);
                mouse = Mouse.current;
                state = new MouseState().WithButton(MouseButton.Left, true);
                InputSystem.QueueStateEvent(mouse, state.WithButton(MouseButton.Right, true));
                InputSystem.Update();
                primary.Invoke(interactions, null);
                var releasedMouse = Mouse.current;
                state = new MouseState();
                InputSystem.QueueStateEvent(releasedMouse, state);
                InputSystem.Update();
                primary.Invoke(interactions, null);
                await UniTask.Delay(350);
                // Polls up to 1 s for the host's presentation to report a ragdoll after the chord.
                for (var i = 0; i < 20 && !host.GetComponent<PlayerPresentation>().IsRagdolled; i++)
                    await UniTask.Delay(50);
                Debug.Log($"INN TWO PEER push ragdolled={host.GetComponent<PlayerPresentation>().IsRagdolled}");
                Debug.Log($"INN TWO PEER chord damage={before - health.Health} heldItem={interactions.HeldItem != null}");

                // The look pitch changes before AimRay is read, so the ping ray starts from the
                // new aim.
                motor.SetLookPitch(35f);
                await UniTask.Delay(200);
                var ray = local.GetComponent<InteractionController>().AimRay;
                var rpc = typeof(NetworkPlayer).GetMethod(
                    "PlaceMarkerServerRpc",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (rpc == null) throw new Exception("Missing ping RPC");
                // The RPC method is called directly through reflection with the aim ray and a
                // default RPCInfo.
                rpc.Invoke(local, new object[] { ray.origin, ray.direction, default(global::PurrNet.RPCInfo) });
                await UniTask.Delay(350);
                var markers = FindObjectsByType<WorldMarkerView>(FindObjectsSortMode.None);
                // Gathers the text of every TMP label named "Player Name" so the log shows which
                // name tags exist.
                var names = FindObjectsByType<TMP_Text>(FindObjectsSortMode.None)
                    .Where(t => t.name == "Player Name")
                    .Select(t => t.text);
                Debug.Log($"INN TWO PEER ping count={markers.Length} names={string.Join(",", names)}");
                // Counting the 350 ms wait above, the markers are checked again about 4.55 s after
                // the ping. An empty result is logged as pingExpired.
                await UniTask.Delay(4200);
                Debug.Log($"INN TWO PEER pingExpired={FindObjectsByType<WorldMarkerView>(FindObjectsSortMode.None).Length == 0}");
                Debug.Log("INN TWO PEER probe completed");
            }
            catch (Exception e) { Debug.LogError("INN TWO PEER probe failed: " + e); }
        }
    }
}
