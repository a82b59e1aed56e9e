using Creator;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Player
{
    // Runs only for the game client that owns a spectator object. Untargeted controls use
    // an unparented wandering camera. A player target can instead be followed third-person or
    // through the target's first-person eye position.
    [DefaultExecutionOrder(1000)]
    public sealed class NetworkSpectator : MonoBehaviour
    {
        [SerializeField] Camera viewCamera;
        [SerializeField] InputActionAsset actions;
        [SerializeField, Min(0.1f)] float moveSpeed = 8f;
        [SerializeField, Min(1f)] float boostMultiplier = 4f;
        [SerializeField, Min(1f)] float lookSensitivity = 12f;

        [Header("Following")]
        [Tooltip("How far behind the followed player the camera orbits.")]
        [SerializeField, Min(0.5f)] float followDistance = 3.4f;
        [SerializeField] float followHeight = 1.9f;
        [SerializeField, Min(0f)] float followSmoothing = 10f;

        [Tooltip("Keeps the orbit camera this far in front of a wall it would otherwise sit inside.")]
        [SerializeField, Min(0f)] float wallPadding = 0.2f;

        [Tooltip("How quickly a first-person view catches up with the watched player's look. Their pitch only arrives a few dozen times a second, so taking it raw would judder.")]
        [SerializeField, Min(0f)] float firstPersonSmoothing = 18f;

        const string VoiceModeKey = "ProjectS.SpectatorVoiceMode";

        InputAction previousTarget, switchView;
        bool deadPlayer;

        public SpectatorView View { get; private set; }

        public bool CanSwitchView => !deadPlayer;

        readonly RaycastHit[] wallHits = new RaycastHit[8];

        NetworkPlayer hiddenTarget;

        // Only the first-person view hides the watched player's own body.
        public NetworkPlayer FirstPersonTarget
            => View == SpectatorView.FirstPerson ? followTarget : null;
        public static NetworkSpectator Local { get; private set; }
        public bool InputActive { get; private set; }
        public SpectatorVoiceMode VoiceMode { get; private set; }
        public Camera ViewCamera => viewCamera;
        public NetworkPlayer FollowTarget => followTarget;
        public bool IsFollowing => followTarget;

        public bool IsViewReady
            => viewCamera && viewCamera.gameObject.activeInHierarchy;

        // Copied instance only, so the shared asset is left untouched.
        InputActionAsset runtimeActions;
        InputActionMap runtimeMap;
        InputAction move, look, ascend, descend, boost, speed, cycle;
        float pitch, yaw, currentSpeed;
        NetworkPlayer followTarget;
        CursorController.Lease cursorCapture;

        void Awake()
        {
            currentSpeed = moveSpeed;
            VoiceMode = (SpectatorVoiceMode)(byte)Mathf.Clamp(
                PlayerPrefs.GetInt(VoiceModeKey, 0), 0, 1);
            if (!viewCamera)
                viewCamera = GetComponentInChildren<Camera>(true);
        }

        void OnDisable()
        {
            cursorCapture?.Dispose();
            cursorCapture = null;
        }

        void OnDestroy()
        {
            cursorCapture?.Dispose();
            cursorCapture = null;
            if (Local == this)
                Local = null;
            ShowHiddenTarget();
            DisposeInput();
        }

        internal void ApplyRole(bool localOwner, bool gameplay, bool spectating,
            bool follow = false)
        {
            // Only the owning client in gameplay keeps an active camera; every other copy of this
            // object renders nothing and takes no input.
            bool local = localOwner && gameplay;
            spectating &= local;
            if (viewCamera)
                viewCamera.gameObject.SetActive(local);

            if (spectating)
            {
                Local = this;
                EnsureInput();
                SetInputActive(!SceneFlow.BlocksGameplayInput);
                if (cursorCapture == null || cursorCapture.IsDisposed)
                    cursorCapture = CursorController.RequestCapture(this);
                // A dead player is pinned to the third-person view, so NextView never offers it
                // free flight or first person.
                deadPlayer = follow;
                if (follow)
                {
                    // A follow-only spectator watches from outside, never through the target's eyes.
                    View = SpectatorView.ThirdPerson;
                    // Keeps an existing watch across repeated role updates and only picks one when
                    // none is held.
                    if (!followTarget)
                        CycleFollowTarget(1);
                }
                else if (View == SpectatorView.Free)
                {
                    followTarget = null;
                }
            }
            else
            {
                cursorCapture?.Dispose();
                cursorCapture = null;
                if (Local == this)
                    Local = null;
                followTarget = null;
                View = SpectatorView.Free;
                deadPlayer = false;
                ShowHiddenTarget();
                SetInputActive(false);
            }
        }

        public static SpectatorView NextView(SpectatorView current, bool deadPlayer)
        {
            if (deadPlayer)
                return SpectatorView.ThirdPerson;
            return current switch
            {
                SpectatorView.Free => SpectatorView.ThirdPerson,
                SpectatorView.ThirdPerson => SpectatorView.FirstPerson,
                _ => SpectatorView.Free,
            };
        }

        public void SwitchView()
        {
            SpectatorView next = NextView(View, deadPlayer);
            if (next == View)
                return;

            if (next != SpectatorView.Free && !followTarget)
                CycleFollowTarget(1);
            if (next != SpectatorView.Free && !followTarget)
                next = SpectatorView.Free;

            // Carry the free-flight heading into the following cameras rather than snapping.
            if (View == SpectatorView.Free && next != SpectatorView.Free && viewCamera)
            {
                Vector3 euler = viewCamera.transform.rotation.eulerAngles;
                // DeltaAngle turns Unity's 0..360 euler pitch into a signed angle, so 350 becomes
                // -10 and the pitch clamp works on it.
                pitch = Mathf.DeltaAngle(0f, euler.x);
                yaw = euler.y;
            }

            View = next;
            if (View == SpectatorView.Free)
            {
                followTarget = null;
                if (viewCamera)
                {
                    Vector3 euler = viewCamera.transform.rotation.eulerAngles;
                    // Returning to free flight restarts from wherever the follow camera was
                    // looking, clamped to the same ±89 range the look input uses.
                    pitch = Mathf.Clamp(Mathf.DeltaAngle(0f, euler.x), -89f, 89f);
                    yaw = euler.y;
                }
            }
        }

        // How far back along the viewing ray the camera ends up, given whatever the cast found. A
        // hit wins only when it lands inside the wanted distance; otherwise the view stays on. The
        // pull-in lands where the wall is, minus a margin, so the camera settles against it rather
        // than into it.
        public static float ThirdPersonDistance(float wanted, bool hit, float hitDistance,
            float padding)
        {
            if (!hit)
                return Mathf.Max(0.1f, wanted);
            // Example: wanted 3.4, wall at 1.0, padding 0.2 gives 0.8; a wall at 5.0 still gives
            // 3.4. The 0.1 floor stops the camera sitting on the anchor.
            return Mathf.Clamp(hitDistance - Mathf.Max(0f, padding), 0.1f,
                Mathf.Max(0.1f, wanted));
        }

        // Moves `step` places through the candidates from the one currently watched, wrapping at
        // both ends. A watch that is no longer a candidate falls back to the first candidate for a
        // forward step, or the last one for a backward step. An empty list has no watch at all.
        public static NetworkPlayer NextFollowTarget(
            System.Collections.Generic.IReadOnlyList<NetworkPlayer> candidates,
            NetworkPlayer current, int step)
        {
            if (candidates == null || candidates.Count == 0)
                return null;

            int at = -1;
            for (int i = 0; i < candidates.Count; i++)
            {
                // The last match wins; the candidates list holds each player once, so this is the
                // sole match.
                if (candidates[i] == current)
                    at = i;
            }
            if (at < 0)
                return candidates[step >= 0 ? 0 : candidates.Count - 1];

            // The double modulo keeps the index non-negative for backward steps: at 0, step -1,
            // count 3 gives ((-1 % 3) + 3) % 3 = 2.
            int keep = ((at + step) % candidates.Count + candidates.Count) % candidates.Count;
            return candidates[keep];
        }

        // Every other player that can still be watched, in the order given.
        public static System.Collections.Generic.List<NetworkPlayer> FollowCandidates(
            System.Collections.Generic.IReadOnlyList<NetworkPlayer> players,
            NetworkPlayer exclude)
        {
            var candidates = new System.Collections.Generic.List<NetworkPlayer>();
            if (players == null)
                return candidates;
            for (int i = 0; i < players.Count; i++)
            {
                NetworkPlayer player = players[i];
                // Skips destroyed entries, the spectator itself, non-playable roles and the dead,
                // so a watch always lands on someone alive.
                if (!player || player == exclude || !player.IsPlayableRole || player.IsDead)
                    continue;
                candidates.Add(player);
            }
            return candidates;
        }

        public void CycleFollowTarget(int step)
        {
            NetworkPlayer self = GetComponent<NetworkPlayer>();
            followTarget = NextFollowTarget(FollowCandidates(NetworkPlayer.LivePlayers, self),
                followTarget, step);
        }

        public void SetInputActive(bool active)
        {
            // Input stays off while there is no action map or scene flow blocks gameplay, whatever
            // the caller asks for.
            InputActive = active && runtimeMap != null && !SceneFlow.BlocksGameplayInput;
            if (InputActive) runtimeMap.Enable();
            else runtimeMap?.Disable();
        }

        public void ToggleVoiceMode()
        {
            // Only two modes exist, matching the 0..1 clamp applied when the saved value is read
            // back in Awake.
            VoiceMode = VoiceMode == SpectatorVoiceMode.Global
                ? SpectatorVoiceMode.Spatial
                : SpectatorVoiceMode.Global;
            PlayerPrefs.SetInt(VoiceModeKey, (int)VoiceMode);
            PlayerPrefs.Save();
        }

        void LateUpdate()
        {
            // The cursor capture is re-requested each frame while this is the local active view,
            // since another owner may have released it meanwhile.
            if (Local == this && viewCamera && viewCamera.isActiveAndEnabled)
            {
                if (cursorCapture == null || cursorCapture.IsDisposed)
                    cursorCapture = CursorController.RequestCapture(this);
            }
            else
            {
                cursorCapture?.Dispose();
                cursorCapture = null;
            }
            if (!InputActive || !viewCamera)
            {
                ShowHiddenTarget();
                return;
            }
            // The inventory HUD shows what the watched player holds, and nothing in free flight.
            foreach (Interaction.InventoryHudView inventory
                in GetComponentsInChildren<Interaction.InventoryHudView>(true))
            {
                inventory.Observe(View != SpectatorView.Free && followTarget
                    ? followTarget.GetComponent<Interaction.InteractionController>()
                    : null, true);
            }

            Vector2 look = this.look.ReadValue<Vector2>();
            // Mouse and touch deltas are per frame and are normalised to screen height; stick
            // values are rates and are scaled by frame time below.
            bool pointer = this.look.activeControl?.device is Pointer;
            if (pointer)
            {
                look = PlayerMotor.NormalizePointerDelta(look, Screen.height);
            }
            var motor = GetComponent<PlayerMotor>();
            // lookSensitivity is divided out here and multiplied back below, so the motor's
            // sensitivity setting is the one that takes effect.
            float sensitivity = pointer
                ? (motor ? motor.MouseLookSensitivity : 0.12f) / lookSensitivity
                : (motor ? motor.GamepadLookSensitivity : 140f)
                    * Time.unscaledDeltaTime / lookSensitivity;
            pitch = Mathf.Clamp(pitch - look.y * lookSensitivity * sensitivity,
                -89f, 89f);
            yaw += look.x * lookSensitivity * sensitivity;

            if (switchView != null && switchView.WasPressedThisFrame())
                SwitchView();

            if (View != SpectatorView.Free)
            {
                if (cycle != null && cycle.WasPressedThisFrame())
                    CycleFollowTarget(1);
                if (previousTarget != null && previousTarget.WasPressedThisFrame())
                    CycleFollowTarget(-1);
            }
            // A body can leave the round mid-watch: fall back to the next candidate rather than
            // holding a dead watch open, or returning to free flight once none remains.
            if (View != SpectatorView.Free && (!followTarget || followTarget.IsDead))
                CycleFollowTarget(1);
            // A dead player keeps the third-person view with no target, waiting for a watchable
            // player to appear.
            if (View != SpectatorView.Free && !followTarget && !deadPlayer)
                View = SpectatorView.Free;

            UpdateTargetHiding();

            if (View == SpectatorView.FirstPerson && followTarget)
            {
                UpdateFirstPerson();
                return;
            }
            if (followTarget)
            {
                UpdateFollow();
                return;
            }

            var t = viewCamera.transform;
            t.rotation = Quaternion.Euler(pitch, yaw, 0f);
            // The speed input nudges flight speed by 2 per unit of input each frame, held within 1
            // to 40.
            currentSpeed = Mathf.Clamp(
                currentSpeed + speed.ReadValue<float>() * 2f, 1f, 40f);
            Vector2 d = move.ReadValue<Vector2>();
            float vertical = ascend.ReadValue<float>() - descend.ReadValue<float>();
            float multiplier = boost.IsPressed() ? boostMultiplier : 1f;
            // Unscaled time keeps the spectator moving while the game's time scale is slowed or
            // paused.
            t.position += CalculateVelocity(
                t.right, t.forward, d, vertical, currentSpeed, multiplier) *
                Time.unscaledDeltaTime;
        }

        // Orbits the watched player at a fixed distance, shortened to whichever solid
        // blocks that sight line. The watched body's own collider never counts.
        void UpdateFollow()
        {
            if (!followTarget)
                return;

            Vector3 anchor = followTarget.transform.position
                + Vector3.up * followHeight;
            Vector3 back = Quaternion.Euler(pitch, yaw, 0f) * Vector3.back;
            float wanted = Mathf.Max(0.5f, followDistance);

            // A 0.2 sphere rather than a ray keeps the camera clear of thin gaps the lens would
            // still clip through.
            int hits = Physics.SphereCastNonAlloc(anchor, 0.2f, back, wallHits,
                wanted, ~0, QueryTriggerInteraction.Ignore);
            float wall = float.PositiveInfinity;
            for (int i = 0; i < hits; i++)
            {
                RaycastHit hit = wallHits[i];
                // Zero-distance hits start inside a collider and give no usable wall distance;
                // moving rigidbodies are skipped so loose props do not yank the view.
                if (!hit.collider || hit.distance <= 0f
                    || hit.transform.IsChildOf(followTarget.transform)
                    || hit.transform.IsChildOf(transform)
                    || (hit.collider.attachedRigidbody
                        && !hit.collider.attachedRigidbody.isKinematic))
                    continue;
                wall = Mathf.Min(wall, hit.distance);
            }

            float distance = ThirdPersonDistance(wanted, !float.IsPositiveInfinity(wall),
                wall, wallPadding);

            Vector3 ideal = anchor + back * distance;
            // 1 - exp(-k·dt) closes the same fraction per second at any framerate; at k 10 and dt
            // 0.016 it is about 0.15 per frame.
            float blend = followSmoothing <= 0f
                ? 1f : 1f - Mathf.Exp(-followSmoothing * Time.unscaledDeltaTime);
            var t = viewCamera.transform;
            float gap = Vector3.Distance(t.position, anchor);
            // A nearer wall is honoured at once; only pulling back out eases, so the
            // camera never passes through the wall on its way in.
            t.position = distance < gap - 0.05f ? ideal : Vector3.Lerp(t.position, ideal, blend);
            // Aiming at the anchor after the move keeps the target centred even while the position
            // is still easing.
            t.rotation = Quaternion.LookRotation(anchor - t.position, Vector3.up);
        }

        // Rides the watched player's eye rather than orbiting them: the spectator sees what
        // that person sees.
        void UpdateFirstPerson()
        {
            var t = viewCamera.transform;
            // Eased by elapsed time rather than a fixed per-frame factor, so the catch-up rate
            // does not depend on the framerate. The rotation still takes the shortest way round.
            float blend = firstPersonSmoothing <= 0f
                ? 1f : 1f - Mathf.Exp(-firstPersonSmoothing * Time.unscaledDeltaTime);
            // Position follows the eye exactly; only the rotation is smoothed, because the pitch
            // is what arrives in coarse steps.
            t.position = followTarget.EyePosition;
            t.rotation = Quaternion.Slerp(t.rotation, followTarget.EyeRotation, blend);
        }

        // Hides the watched body for a first-person view and snaps the camera to its eye
        // whenever that target changes; the previous target is shown again.
        void UpdateTargetHiding()
        {
            NetworkPlayer target = FirstPersonTarget;
            // Runs every frame but acts only when the first-person target changes, so the hide
            // call and the snap happen once per change.
            if (hiddenTarget == target)
                return;
            ShowHiddenTarget();
            hiddenTarget = target;
            if (hiddenTarget && hiddenTarget.Presentation)
            {
                hiddenTarget.Presentation.SetHiddenForViewer(true);
                if (viewCamera)
                {
                    // Snapping on a new target avoids slerping in from the previous view across
                    // the map.
                    viewCamera.transform.SetPositionAndRotation(
                        hiddenTarget.EyePosition, hiddenTarget.EyeRotation);
                }
            }
        }

        void ShowHiddenTarget()
        {
            if (hiddenTarget && hiddenTarget.Presentation)
                hiddenTarget.Presentation.SetHiddenForViewer(false);
            hiddenTarget = null;
        }

        void EnsureInput()
        {
            if (runtimeMap != null || !actions) return;
            // The copy lets enabling and disabling this map leave every other user of the asset
            // alone.
            runtimeActions = global::PurrNet.UnityProxy.Instantiate(actions);
            runtimeActions.name = actions.name + " (Spectator Runtime)";
            runtimeMap = runtimeActions.FindActionMap("Spectator");
            if (runtimeMap == null)
            {
                Debug.LogError($"Spectator action map missing from {actions.name}; spectator " +
                    "camera will have no input.", this);
                return;
            }
            // Required actions throw if absent, so a broken asset fails here rather than on first
            // read in LateUpdate.
            move = runtimeMap.FindAction("Move", true);
            look = runtimeMap.FindAction("Look", true);
            ascend = runtimeMap.FindAction("Ascend", true);
            descend = runtimeMap.FindAction("Descend", true);
            boost = runtimeMap.FindAction("Boost", true);
            speed = runtimeMap.FindAction("Speed", true);
            // Optional, since this action map predates player-watching and any asset
            // still carrying only the original actions must keep working.
            cycle = runtimeMap.FindAction("CycleTarget", false);
            previousTarget = runtimeMap.FindAction("PreviousTarget", false);
            switchView = runtimeMap.FindAction("SwitchView", false);
        }

        void DisposeInput()
        {
            runtimeMap?.Disable();
            if (runtimeActions)
            {
                // Destroy is deferred and only valid in play mode; outside it the copy has to go
                // immediately.
                if (Application.isPlaying) global::PurrNet.UnityProxy.Destroy(runtimeActions);
                else DestroyImmediate(runtimeActions);
            }
            runtimeActions = null;
            runtimeMap = null;
        }

        // Kept static because spectator flight regressions are easily checked without a render.
        public static Vector3 CalculateVelocity(
            Vector3 right, Vector3 forward, Vector2 planar, float vertical,
            float speed, float multiplier)
        {
            Vector3 direction = right * planar.x + forward * planar.y + Vector3.up * vertical;
            // No input gives zero velocity rather than normalising a zero vector.
            if (direction.sqrMagnitude <= 0f) return Vector3.zero;
            // Diagonal and vertical input together are normalised, so combining keys never exceeds
            // speed times the boost multiplier.
            return direction.normalized * Mathf.Max(0f, speed) * Mathf.Max(1f, multiplier);
        }
    }
}
