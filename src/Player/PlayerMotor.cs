/*
 * Drives a first-person dwarf on a CharacterController each frame. It reads a private copy of the
 * input actions and turns move, look, jump, sprint and crouch into an accelerated planar velocity
 * and a gravity-driven vertical speed, and it carries the dwarf along moving surfaces it stands
 * on. Update is the hub: it first handles mounting and stabbing, which freeze motion and route
 * look input into StabDelta, then defers to an optional IPlayerMovementMode, and otherwise runs
 * the platform delta, emote wheel, buffered jumps, crouch height and camera pivot.
 * OnControllerColliderHit feeds both platform tracking and pushing, which either hands the push to
 * the interaction controller or applies a capped force directly.
 */
using System;
using System.Collections.Generic;
using DwarfInn;
using Interaction;
using Physical;
using PurrNet;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Player
{
    /// <summary>
    /// Awake fetches the CharacterController without a null check and Update reads it, so the
    /// attribute makes sure one is present.
    /// </summary>
    [RequireComponent(typeof(CharacterController))]
    public sealed class PlayerMotor : MonoBehaviour
    {
        /// <summary>
        /// Never enabled directly; InitializeActions clones it so enabling or disabling the Player
        /// map affects only this dwarf's copy.
        /// </summary>
        [SerializeField] private InputActionAsset actions;
        /// <summary>
        /// Look and SetLookPitch write the pitch into its local X rotation; its local position at
        /// Awake is the rest point that the crouch eye drop is measured from.
        /// </summary>
        [SerializeField] private Transform cameraPivot;
        [SerializeField, Min(0)] private float walkSpeed = 4f;
        [SerializeField, Min(0)] private float sprintSpeed = 6f;
        /// <summary>
        /// Takeoff speed is sqrt(2 * gravity * jumpHeight); with the defaults that is sqrt(2 * 24 *
        /// 1.2), about 7.59 m/s.
        /// </summary>
        [SerializeField, Min(0)] private float jumpHeight = 1.2f;
        /// <summary>
        /// Downward acceleration in m/s², scaled by fallGravityMultiplier while verticalSpeed is
        /// negative.
        /// </summary>
        [SerializeField, Min(0)] private float gravity = 24f;
        /// <summary>
        /// Degrees of turn per pointer unit after the delta has been rescaled to the 1080-pixel
        /// reference height.
        /// </summary>
        [SerializeField, Min(0)] private float lookSensitivity = 0.12f;
        /// <summary>
        /// Stick input is multiplied by this and by the frame time, so a full deflection turns 140
        /// degrees per second.
        /// </summary>
        [SerializeField, Min(0)] private float gamepadLookDegreesPerSecond = 140f;
        /// <summary>
        /// Update picks one of these four rates each frame: air when not grounded, reversal when
        /// input points more than about 75 degrees from the current velocity, ground acceleration
        /// when the desired speed is higher, and deceleration otherwise. From rest to 4 m/s at 52
        /// m/s² takes about 0.077 s.
        /// </summary>
        [SerializeField, Min(0)] private float groundAcceleration = 52f;
        [SerializeField, Min(0)] private float groundDeceleration = 68f;
        [SerializeField, Min(0)] private float reversalAcceleration = 84f;
        [SerializeField, Min(0)] private float airAcceleration = 16f;
        /// <summary>
        /// Releasing jump while still rising multiplies the upward speed once, so 7.59 m/s becomes
        /// about 3.8 m/s with the default.
        /// </summary>
        [SerializeField, Range(0.1f, 1f)] private float jumpReleaseMultiplier = 0.5f;
        /// <summary>
        /// While falling the gravity becomes 24 * 1.35 = 32.4 m/s² with the defaults, which makes
        /// the descent faster than the rise.
        /// </summary>
        [SerializeField, Min(1)] private float fallGravityMultiplier = 1.35f;
        /// <summary>
        /// A jump fires only when the press is at most jumpBufferTime old and the last grounded
        /// frame is at most coyoteTime old, so a press just before landing or just after leaving a
        /// ledge still counts.
        /// </summary>
        [SerializeField, Min(0)] private float coyoteTime = 0.1f;
        [SerializeField, Min(0)] private float jumpBufferTime = 0.1f;
        /// <summary>
        /// The capsule eases between the two heights at 5 m/s, so 1.8 to 1.1 takes 0.14 s.
        /// </summary>
        [SerializeField, Min(0.5f)] private float standingHeight = 1.8f;
        [SerializeField, Min(0.5f)] private float crouchingHeight = 1.1f;

        [Tooltip(
            "How far the eyes drop in a crouch. The dwarf's crouch lowers its head far less than " +
            "the capsule shrinks, so the view follows the head, not the capsule.")]
        [SerializeField, Min(0)] private float crouchEyeDrop = 0.25f;
        /// <summary>
        /// Used while IsCrouching and takes priority over sprinting.
        /// </summary>
        [SerializeField, Min(0)] private float crouchingSpeed = 2.5f;

        /// <summary>
        /// An upper bound only; ServerPushBody applies the smaller of this and the force needed to
        /// reach the target speed in one fixed step.
        /// </summary>
        [Tooltip("Newtons the player imparts to a dynamic body it walks into.")]
        [SerializeField, Min(0)] private float pushForce = 140f;

        [Tooltip(
            "Ceiling on the horizontal speed a shove can give something, in metres per second. " +
            "A safety net rather than a tuning knob: no amount of contact should ever be able to " +
            "send a body out of the map. Never slows something already travelling faster.")]
        [SerializeField, Min(0)] private float maximumPushSpeed = 5f;

        /// <summary>
        /// Fixed time of the last push per body, so each body is pushed at most once per fixed
        /// step; entries older than one second are pruned once the table passes 64 entries.
        /// </summary>
        private readonly Dictionary<EntityId, float> lastPushFixedTime = new();

        private CharacterController controller;
        private Interaction.InteractionController interactions;
        /// <summary>
        /// This dwarf's own clone of the actions asset; OnDestroy destroys it.
        /// </summary>
        private InputActionAsset runtimeActions;
        private InputActionMap playerMap;
        private InputAction move;
        private InputAction look;
        private InputAction jump;
        private InputAction sprint;
        private InputAction crouch;
        private InputAction emoteWheel;
        private InputAction mark;
        /// <summary>
        /// Metres per second, positive upward.
        /// </summary>
        private float verticalSpeed;
        /// <summary>
        /// Input-driven horizontal velocity only; platform carry, inherited surface velocity and
        /// external pushes are added separately.
        /// </summary>
        private Vector3 planarVelocity;
        /// <summary>
        /// Horizontal only, capped at 3 m/s and bled at 8 m/s² by ConsumeExternalPush.
        /// </summary>
        private Vector3 externalPushVelocity;
        /// <summary>
        /// Negative infinity stands for "never", so the time differences in the jump test are
        /// infinite and the buffer and coyote windows fail.
        /// </summary>
        private float lastGroundedAt = float.NegativeInfinity;
        private float jumpPressedAt = float.NegativeInfinity;
        /// <summary>
        /// Time at which a cheer-triggered jump should fire; Update only acts on it while it is
        /// above zero.
        /// </summary>
        private float emoteJumpAt = float.NegativeInfinity;
        /// <summary>
        /// Last accepted request id, so the same request delivered twice schedules only one jump.
        /// </summary>
        private uint lastEmoteJumpRequest;
        /// <summary>
        /// Clamped to 0..1 by SetExternalConstraints and applied to the target speed.
        /// </summary>
        private float externalSpeedMultiplier = 1f;
        private bool externalInputLocked;

        /// <summary>Momentum a contact explosion gave the dwarf. Bled to zero, never reset by motion.</summary>
        public void AddExternalPush(Vector3 velocity)
        {
            // Non-finite values would otherwise be stored and spread through every later Move.
            if (!float.IsFinite(velocity.x) || !float.IsFinite(velocity.y) || !float.IsFinite(velocity.z))
                return;
            // The vertical part is dropped and the sum is clamped, so repeated blasts saturate:
            // (2,0,0) plus (2,5,0) gives (4,0,0), which is clamped to (3,0,0).
            externalPushVelocity = Vector3.ClampMagnitude(externalPushVelocity + Vector3.ProjectOnPlane(velocity, Vector3.up), 3f);
        }

        /// <summary>
        /// Returns this frame's displacement from the velocity before decay, then bleeds 8 m/s per
        /// second; a 3 m/s push lasts 0.375 s and moves the dwarf roughly 0.56 m.
        /// </summary>
        private Vector3 ConsumeExternalPush(float dt)
        {
            Vector3 delta = externalPushVelocity * dt;
            externalPushVelocity = Vector3.MoveTowards(externalPushVelocity, Vector3.zero, 8f * dt);
            return delta;
        }
        private bool crouchRequested;
        /// <summary>
        /// Set by CloseEmoteWheel(true) and handed out exactly once by ConsumeEmote.
        /// </summary>
        private PlayerEmote pendingEmote;
        private Vector2 emoteWheelDirection;
        /// <summary>
        /// The surface being tracked, with its pose from the last frame and the velocity derived
        /// from how it moved.
        /// </summary>
        private Transform platform;
        private Vector3 platformPosition;
        private Quaternion platformRotation;
        private Vector3 platformVelocity;
        /// <summary>
        /// Horizontal velocity kept after leaving a surface through a jump or
        /// InheritSurfaceVelocity; cleared on landing.
        /// </summary>
        private Vector3 airbornePlatformVelocity;
        private bool externalSprintAllowed = true;
        private bool externalJumpAllowed = true;
        /// <summary>
        /// Mirrors whether the Player action map is enabled.
        /// </summary>
        private bool inputActive;
        /// <summary>
        /// Looked up lazily in Update; when its TryMove returns true it owns that frame's movement.
        /// </summary>
        private IPlayerMovementMode movementMode;
        /// <summary>
        /// Frame of the last qualifying ground contact with the platform; -1 means none.
        /// </summary>
        private int platformContactFrame = -1;

        /// <summary>
        /// With a grace of 4, contact at frame 100 keeps the platform through frame 104, and frame
        /// 105 releases it.
        /// </summary>
        [Tooltip("Frames of lost ground contact tolerated before the platform is released. One frame of isGrounded flicker used to drop the cached pose and permanently discard that frame's delta.")]
        [SerializeField, Min(1)] private int platformContactGrace = 4;
        /// <summary>
        /// Degrees, kept within ±85; Look subtracts the vertical input, so a positive pitch tilts
        /// the view down.
        /// </summary>
        public float LookPitch { get; private set; }
        /// <summary>
        /// Magnitude of the input-driven velocity only; PlanarVelocity gives the full horizontal
        /// motion.
        /// </summary>
        public float PlanarSpeed { get; private set; }

        /// <summary>
        /// Adds the input, inherited airborne and ground-contact velocities and flattens the
        /// result; ServerPushBody measures contact speed from it.
        /// </summary>
        public Vector3 PlanarVelocity =>
            Vector3.ProjectOnPlane(planarVelocity + airbornePlatformVelocity +
                (IsGrounded ? GroundContactVelocity : Vector3.zero), Vector3.up);

        /// <summary>
        /// Translation of the surface underfoot at the dwarf. The controller only consumes the
        /// delta, so without this a dwarf on a moving hull feels the motion but reports zero speed.
        /// </summary>
        private Vector3 GroundContactVelocity
        {
            // A cached platform's velocity takes precedence; otherwise a parent that exposes
            // IMovingSurfaceVelocity supplies the velocity at the dwarf's position.
            get
            {
                if (platform)
                    return platformVelocity;
                if (!transform.parent)
                    return Vector3.zero;
                return transform.parent.GetComponent<IMovingSurfaceVelocity>()?.PointVelocity(transform.position)
                    ?? Vector3.zero;
            }
        }
        /// <summary>
        /// Smoothed yaw rate from Look, for consumers such as animation.
        /// </summary>
        public float YawDegreesPerSecond { get; private set; }
        /// <summary>
        /// False while the controller is missing or disabled, as it is when mounted.
        /// </summary>
        public bool IsGrounded => controller && controller.enabled && controller.isGrounded;
        public Transform MovingSurface => platform;
        public bool IsCrouching { get; private set; }
        public Transform CameraPivot => cameraPivot;
        private Vector3 cameraPivotRest;

        /// <summary>
        /// Crouch's downward eye travel, clamped into what the capsule can actually give.
        /// </summary>
        public float CrouchEyeDrop =>
            Mathf.Clamp(crouchEyeDrop, 0f, Mathf.Max(0f, standingHeight - crouchingHeight));

        public bool InputActive => inputActive;
        public bool ExternalInputLocked => externalInputLocked;
        public bool IsEmoteWheelOpen { get; private set; }

        /// <summary>Forgets the travelling platform after a deck jump.</summary>
        public void ResetMovingSurfaceTracking()
        {
            // Also clears the jump timestamps, so no buffered press or coyote window can fire
            // straight after the reset.
            platform = null;
            platformContactFrame = -1;
            platformVelocity = airbornePlatformVelocity = Vector3.zero;
            verticalSpeed = 0f;
            planarVelocity = Vector3.zero;
            lastGroundedAt = jumpPressedAt = float.NegativeInfinity;
        }
        /// <summary>
        /// While true Update turns look input into StabDelta and moves nothing.
        /// </summary>
        public bool IsStabbing { get; private set; }
        public Vector2 StabDelta { get; private set; }

        /// <summary>True while the current stab delta came from a pointer such as mouse motion.</summary>
        public bool StabInputIsPointer { get; private set; }

        /// <summary>Pixel-height invariant pointer motion in the historical 1080-pixel reference.</summary>
        public const float ReferencePointerHeight = 1080f;
        /// <summary>
        /// Rescales to a 1080-pixel screen: 10 pixels at 2160 high becomes 5, and at 540 high
        /// becomes 20; Max(1) guards a zero height.
        /// </summary>
        public static Vector2 NormalizePointerDelta(Vector2 delta, int pixelHeight) =>
            delta * (ReferencePointerHeight / Mathf.Max(1f, pixelHeight));

        /// <summary>
        /// Does nothing when the state is unchanged; any real change zeroes all motion, forgets the
        /// platform, clears jump timing and per-frame flags, so both entering and leaving start
        /// from rest. Entering closes the emote wheel without committing.
        /// </summary>
        public void SetStabbing(bool value)
        {
            if (IsStabbing == value)
                return;
            IsStabbing = value;
            StabDelta = Vector2.zero;
            StabInputIsPointer = false;
            planarVelocity = Vector3.zero;
            verticalSpeed = 0f;
            platform = null;
            platformVelocity = airbornePlatformVelocity = Vector3.zero;
            jumpPressedAt = lastGroundedAt = float.NegativeInfinity;
            PlanarSpeed = YawDegreesPerSecond = 0f;
            MovementActionThisFrame = JumpedThisFrame = HasMovementIntent = false;
            if (value)
                CloseEmoteWheel(false);
        }

        // While mounted the dwarf is pinned to the seat with the collider disabled; the entry
        // pose is stored so dismount restores it.
        public bool HasMountedPose => mountedPose;
        /// <summary>
        /// The entry pose and controller state are captured only on the first call, so later calls
        /// that follow a moving seat keep the original entry pose. DeltaAngle turns the pivot's
        /// 0..360 X angle into a signed pitch, so 350 becomes -10.
        /// </summary>
        public void SetMountedPose(Pose seat, Pose eye)
        {
            if (!mountedPose)
            {
                mountEntryPosition = transform.position;
                mountEntryRotation = transform.rotation;
                mountEntryEye = cameraPivot ? cameraPivot.localPosition : Vector3.zero;
                mountedControllerEnabled = controller && controller.enabled;
                mountedPose = true;
            }
            // A mount arriving while a dismount is still pending cancels that retry.
            dismountPending = false;
            SetStabbing(true);
            if (controller)
                controller.enabled = false;
            transform.SetPositionAndRotation(seat.position, seat.rotation);
            if (cameraPivot)
            {
                cameraPivot.SetPositionAndRotation(eye.position, eye.rotation);
                LookPitch = Mathf.DeltaAngle(0f, cameraPivot.localEulerAngles.x);
            }
        }

        /// <summary>Releases the mount. A ragdolled, dead or sleeping dwarf is not placed back on
        /// its feet; only the view is restored.</summary>
        public void ReleaseMountedPose()
        {
            if (!mountedPose)
                return;
            NetworkRagdoll ragdoll = GetComponent<NetworkRagdoll>();
            NetworkPlayer avatar = GetComponent<NetworkPlayer>();
            // && binds tighter than ||, so this reads as ragdolled, or an avatar that is dead or
            // sleeping.
            if (ragdoll && ragdoll.IsRagdolled || avatar && (avatar.IsDead || avatar.IsSleeping))
            {
                mountedPose = dismountPending = false;
                SetStabbing(false);
                if (cameraPivot)
                    cameraPivot.localPosition = mountEntryEye;
                return;
            }
            // Update calls TryDismount again each frame while this stays set, until a clear spot
            // is found.
            dismountPending = true;
            TryDismount();
        }

        /// <summary>
        /// Tries the entry position first, then up to 16 downward probes from 0.4 m above the
        /// current position: i 0..7 at 1.2 m and i 8..15 at 2 m, at angles of i * 45 degrees. Only
        /// ground with normal.y at least 0.7 is accepted, lifted by the skin width plus 2 cm. The
        /// loop stops at the first clear spot.
        /// </summary>
        private void TryDismount()
        {
            if (!controller)
                return;
            Vector3 destination = mountEntryPosition;
            bool clear = DismountClear(destination);
            for (int i = 0; !clear && i < 16; i++)
            {
                float angle = i * Mathf.PI * 0.25f;
                float distance = i < 8 ? 1.2f : 2f;
                if (Physics.Raycast(transform.position + new Vector3(Mathf.Cos(angle) * distance, 0.4f, Mathf.Sin(angle) * distance),
                        Vector3.down, out RaycastHit hit, 3f, ~0, QueryTriggerInteraction.Ignore) &&
                    hit.normal.y >= 0.7f)
                {
                    destination = hit.point + Vector3.up * (controller.skinWidth + 0.02f);
                    clear = DismountClear(destination);
                }
            }
            // With no room the dwarf stays mounted, and the pending flag makes Update try again.
            if (!clear)
                return;
            transform.SetPositionAndRotation(destination, mountEntryRotation);
            if (cameraPivot)
                cameraPivot.localPosition = mountEntryEye;
            SetLookPitch(0f);
            mountedPose = dismountPending = false;
            SetStabbing(false);
            // Restores the enabled state captured at mount time rather than forcing the controller
            // on.
            controller.enabled = mountedControllerEnabled;
        }

        /// <summary>
        /// Builds a capsule like the controller's, shrunk by the skin width with a floor of 0.01 m;
        /// for height 1.8 and radius 0.3 the sphere centres sit 0.6 m above and below the centre.
        /// Any collider outside the dwarf's own hierarchy blocks it.
        /// </summary>
        private bool DismountClear(Vector3 position)
        {
            float radius = controller.radius;
            Vector3 center = position + transform.rotation * controller.center;
            float cylinder = Mathf.Max(0f, controller.height * 0.5f - radius);
            Collider[] overlaps = Physics.OverlapCapsule(center + Vector3.up * cylinder, center - Vector3.up * cylinder,
                Mathf.Max(0.01f, radius - controller.skinWidth), ~0, QueryTriggerInteraction.Ignore);
            foreach (Collider hit in overlaps)
            {
                if (hit && !hit.transform.IsChildOf(transform))
                    return false;
            }
            return true;
        }
        /// <summary>
        /// Same ±85 clamp as Look, so the pitch can be set from outside without leaving the range.
        /// </summary>
        public void SetLookPitch(float pitch)
        {
            LookPitch = Mathf.Clamp(pitch, -85f, 85f);
            if (cameraPivot)
                cameraPivot.localRotation = Quaternion.Euler(LookPitch, 0f, 0f);
        }
        public Vector2 EmoteWheelDirection => emoteWheelDirection;
        public PlayerEmote HighlightedEmote => PlayerEmotes.FromDirection(emoteWheelDirection);
        public bool HasMovementIntent { get; private set; }
        public bool MovementActionThisFrame { get; private set; }
        public bool MarkWasPressedThisFrame { get; private set; }
        public bool JumpedThisFrame { get; private set; }
        /// <summary>
        /// Requires live input, a grounded enabled controller, jumping allowed, and not being
        /// locked, mounted or stabbing.
        /// </summary>
        public bool CanEmoteJump =>
            inputActive && controller && controller.enabled && controller.isGrounded &&
            !externalInputLocked && externalJumpAllowed && !mountedPose && !IsStabbing;

        /// <summary>
        /// Zero and repeated ids are ignored. The jump is scheduled at the animation takeoff time
        /// less the emote time already played: with a 0.6 s takeoff and 0.2 s elapsed it fires 0.4
        /// s later, and once past the takeoff it fires on the next frame. Update checks the
        /// conditions again before jumping.
        /// </summary>
        public void RequestEmoteJump(uint requestId)
        {
            if (requestId == 0 || requestId == lastEmoteJumpRequest || !CanEmoteJump)
                return;
            lastEmoteJumpRequest = requestId;
            RigClipAnimator clips = GetComponentInChildren<RigClipAnimator>(true);
            NetworkPlayer avatar = GetComponent<NetworkPlayer>();
            float takeoff = clips ? clips.JoyfulJumpTakeoffSeconds : .6f;
            emoteJumpAt = Time.time + Mathf.Max(0f, takeoff - (avatar ? avatar.EmoteElapsed : 0f));
        }

        private void Awake()
        {
            controller = GetComponent<CharacterController>();
            InitializeActions();
            cameraPivotRest = cameraPivot ? cameraPivot.localPosition : Vector3.zero;
        }

        private void InitializeActions()
        {
            // Runs at most once per instance and does nothing without an assigned asset, leaving
            // every action null.
            if (runtimeActions || !actions)
                return;
            runtimeActions = UnityProxy.Instantiate(actions);
            runtimeActions.name = actions.name + " (Player Runtime)";
            // The true argument makes a missing map or action throw instead of returning null.
            playerMap = runtimeActions.FindActionMap("Player", true);
            move = playerMap.FindAction("Move", true);
            look = playerMap.FindAction("Look", true);
            jump = playerMap.FindAction("Jump", true);
            sprint = playerMap.FindAction("Sprint", true);
            crouch = playerMap.FindAction("Crouch", true);
            emoteWheel = playerMap.FindAction("EmoteWheel", true);
            mark = playerMap.FindAction("Mark", true);
        }

        public float MouseLookSensitivity => lookSensitivity;
        public float GamepadLookSensitivity => gamepadLookDegreesPerSecond;

        /// <summary>
        /// Returns null when there is no asset; an unknown name throws because of the true
        /// argument.
        /// </summary>
        public InputAction GetAction(string actionName)
        {
            InitializeActions();
            return playerMap?.FindAction(actionName, true);
        }

        /// <summary>
        /// The flag only changes when a Player map exists. Disabling also drops the crouch request
        /// and any scheduled emote jump.
        /// </summary>
        public void SetInputActive(bool active)
        {
            if (inputActive == active)
                return;
            InitializeActions();
            if (playerMap == null)
                return;
            inputActive = active;
            if (active)
                playerMap.Enable();
            else
            {
                crouchRequested = false;
                emoteJumpAt = float.NegativeInfinity;
                playerMap.Disable();
            }
        }

        /// <summary>
        /// The multiplier is clamped, so 1.5 becomes 1 and -1 becomes 0. Locking input stops input
        /// motion at once and closes the emote wheel without committing a choice.
        /// </summary>
        public void SetExternalConstraints(float speedMultiplier, bool inputLocked, bool sprintAllowed = true,
            bool jumpAllowed = true)
        {
            externalSpeedMultiplier = Mathf.Clamp(speedMultiplier, 0f, 1f);
            externalInputLocked = inputLocked;
            externalSprintAllowed = sprintAllowed;
            externalJumpAllowed = jumpAllowed;
            if (inputLocked)
                planarVelocity = Vector3.zero;
            if (inputLocked)
                CloseEmoteWheel(false);
        }

        /// <summary>
        /// Releasing first may only leave a dismount pending if the spot is blocked; then input is
        /// disabled.
        /// </summary>
        private void OnDisable()
        {
            ReleaseMountedPose();
            if (inputActive)
                SetInputActive(false);
        }

        /// <summary>
        /// Edit mode uses DestroyImmediate because Destroy is not allowed outside play mode.
        /// </summary>
        private void OnDestroy()
        {
            if (!runtimeActions)
                return;
            if (Application.isPlaying)
                UnityProxy.Destroy(runtimeActions);
            else
                DestroyImmediate(runtimeActions);
        }

        private void Update()
        {
            // Per-frame flags are cleared before any early return, so readers never see a stale
            // true.
            MarkWasPressedThisFrame = false;
            JumpedThisFrame = false;

            // Retried before the mounted check, so a frame with a successful dismount continues
            // into normal movement.
            if (dismountPending)
                TryDismount();
            // Mounted or stabbing: only look input is read, into StabDelta, and nothing moves.
            if (mountedPose || IsStabbing)
            {
                bool pointer;
                if (inputActive && !externalInputLocked && look != null)
                    StabDelta = ReadLookInput(out pointer);
                else
                {
                    StabDelta = Vector2.zero;
                    pointer = false;
                }
                StabInputIsPointer = pointer;
                return;
            }
            // With input off or the controller disabled, no gravity or motion is applied and a
            // scheduled emote jump is dropped.
            if (!inputActive || !controller.enabled)
            {
                emoteJumpAt = float.NegativeInfinity;
                return;
            }

            if (movementMode == null)
                movementMode = GetComponent<IPlayerMovementMode>();
            if (!interactions)
                interactions = GetComponent<Interaction.InteractionController>();
            // Looking is allowed when input is unlocked or the current station takes control
            // input. When TryMove succeeds, that mode's velocity is recorded, the push still
            // applies, and vertical and platform state are cleared so returning to normal movement
            // starts clean.
            if (movementMode != null)
            {
                if (!externalInputLocked || interactions && interactions.CurrentStation is IStationControlInput)
                    Look();
                if (movementMode.TryMove(controller, move.ReadValue<Vector2>(), sprint.IsPressed(), jump.IsPressed(),
                    externalInputLocked, Time.deltaTime, out Vector3 athleticVelocity))
                {
                    planarVelocity = Vector3.ProjectOnPlane(athleticVelocity, Vector3.up);
                    PlanarSpeed = planarVelocity.magnitude;
                    if (externalPushVelocity.sqrMagnitude > 0.0001f)
                        controller.Move(ConsumeExternalPush(Time.deltaTime));
                    verticalSpeed = 0f;
                    platform = null;
                    platformVelocity = airbornePlatformVelocity = Vector3.zero;
                    return;
                }
            }
            // Reflects the controller's last Move.
            bool grounded = controller.isGrounded;
            // The carry from the platform happens before the input move of this frame.
            ApplyPlatformDelta(grounded);
            // A dwarf carried as a child of a grounding surface counts as grounded even when the
            // CharacterController reports no contact.
            if (platform && transform.IsChildOf(platform) && platform.GetComponent<IMovingSurfaceGrounding>() != null)
                grounded = true;
            if (!externalInputLocked && IsStabbing)
            {
                StabDelta = ReadLookInput(out bool pointer);
                StabInputIsPointer = pointer;
            }
            else if (!externalInputLocked)
            {
                // The open wheel takes the look input, so the camera only turns while it is
                // closed; with a movement mode Look has already run above.
                UpdateEmoteWheel();
                if (!IsEmoteWheelOpen && movementMode == null)
                    Look();
            }
            else
                CloseEmoteWheel(false);

            if (grounded)
                lastGroundedAt = Time.time;
            // Jumps are buffered as a timestamp; the jump itself fires later in this frame only if
            // the coyote window also holds.
            if (!externalInputLocked && !IsStabbing && externalJumpAllowed && jump.WasPressedThisFrame())
                jumpPressedAt = Time.time;
            // Fires only if a jump is still allowed and the avatar is still cheering; in either
            // case the schedule is cleared.
            if (emoteJumpAt > 0f && Time.time >= emoteJumpAt)
            {
                if (CanEmoteJump && GetComponent<NetworkPlayer>() is NetworkPlayer avatar &&
                    avatar.CurrentEmote == PlayerEmote.Cheer)
                {
                    jumpPressedAt = Time.time;
                }
                emoteJumpAt = float.NegativeInfinity;
            }
            // Crouch stays on after release while the capsule is still shorter than standing, with
            // 1 cm tolerance, and CanStand finds something overhead.
            crouchRequested = !externalInputLocked && crouch.IsPressed();
            IsCrouching = crouchRequested ||
                          controller.height < standingHeight - 0.01f && !CanStand();

            Vector2 input = externalInputLocked || IsStabbing ? Vector2.zero : move.ReadValue<Vector2>();

            // A squared threshold of 0.01 means a stick deflection above 0.1.
            HasMovementIntent = input.sqrMagnitude > 0.01f;
            MovementActionThisFrame = HasMovementIntent ||
                                      !externalInputLocked && (jump.WasPressedThisFrame() ||
                                                               crouch.WasPressedThisFrame() ||
                                                               sprint.WasPressedThisFrame());
            MarkWasPressedThisFrame = !externalInputLocked && !IsEmoteWheelOpen && mark.WasPressedThisFrame();
            // Crouch beats sprint, which beats walking, and the result is scaled: sprint 6 with a
            // 0.5 multiplier gives 3 m/s.
            float targetSpeed = (IsCrouching ? crouchingSpeed :
                externalSprintAllowed && sprint.IsPressed() ? sprintSpeed : walkSpeed) * externalSpeedMultiplier;
            // Relative to the dwarf's facing; a diagonal of magnitude 1.41 is normalized, while
            // partial stick input keeps its analogue size.
            Vector3 desired = transform.right * input.x + transform.forward * input.y;
            if (desired.sqrMagnitude > 1f)
                desired.Normalize();

            desired *= targetSpeed;
            // A dot below 0.25 means an angle of more than about 75.5 degrees between current and
            // desired motion.
            bool reversing = desired.sqrMagnitude > 0.001f &&
                             planarVelocity.sqrMagnitude > 0.001f &&
                             Vector3.Dot(planarVelocity.normalized, desired.normalized) < 0.25f;
            bool accelerating = desired.sqrMagnitude > planarVelocity.sqrMagnitude;
            float acceleration = !grounded ? airAcceleration :
                reversing ? reversalAcceleration :
                accelerating ? groundAcceleration :
                groundDeceleration;
            // Moves at most acceleration times the frame time toward the target: at 60 fps with 52
            // m/s² that is about 0.87 m/s per frame.
            planarVelocity = Vector3.MoveTowards(planarVelocity, desired,
                acceleration * Time.deltaTime);
            PlanarSpeed = planarVelocity.magnitude;

            // Both windows must hold together.
            bool jumpedThisFrame = Time.time - jumpPressedAt <= jumpBufferTime &&
                                   Time.time - lastGroundedAt <= coyoteTime;
            Vector3 jumpedPlatformVelocity = Vector3.zero;
            JumpedThisFrame = jumpedThisFrame;
            if (jumpedThisFrame)
            {
                // Both timestamps are cleared so the same press and grounding cannot trigger a
                // second jump.
                jumpedPlatformVelocity = platformVelocity;
                jumpPressedAt = float.NegativeInfinity;
                lastGroundedAt = float.NegativeInfinity;
                verticalSpeed = Mathf.Sqrt(2f * gravity * jumpHeight);
            }
            else if (grounded)
            {
                // Landing drops inherited velocity, and a small steady -2 m/s keeps the controller
                // pressed to the ground so its grounded check holds.
                airbornePlatformVelocity = Vector3.zero;
                if (verticalSpeed < 0f)
                    verticalSpeed = -2f;
            }
            // Cuts a rising jump short on release.
            if (!externalInputLocked && externalJumpAllowed && jump.WasReleasedThisFrame() && verticalSpeed > 0f)
                verticalSpeed *= jumpReleaseMultiplier;

            // Exact rise over the first frame under constant gravity, v·dt - ½·g·dt²: at 7.59 m/s
            // and 1/60 s that is about 0.1265 - 0.0033 = 0.123 m.
            float takeoffRise = jumpedThisFrame
                ? (verticalSpeed - .5f * gravity * Time.deltaTime) * Time.deltaTime
                : 0f;
            // Gravity is applied after the takeoff rise is taken, and is stronger while falling.
            verticalSpeed -= gravity * (verticalSpeed < 0f ? fallGravityMultiplier : 1f) * Time.deltaTime;
            // On the ground the platform delta already carried the dwarf; in the air the inherited
            // velocity stands in for it.
            Vector3 referencePlatformVelocity = grounded ? Vector3.zero : airbornePlatformVelocity;
            float platformVerticalDelta = jumpedThisFrame ? takeoffRise : verticalSpeed * Time.deltaTime;
            Vector3 desiredSlope = Vector3.up;
            bool followSlope = false;
            // Only when settling (not jumping, not rising) on a surface that is the dwarf's parent
            // and grounds it does the vertical step follow that surface's normal.
            if (!jumpedThisFrame && verticalSpeed <= 0f && platform && transform.IsChildOf(platform) &&
                platform.GetComponent<IMovingSurfaceGrounding>() is IMovingSurfaceGrounding support)
            {
                desiredSlope = support.GroundNormal;
                followSlope = true;
            }
            // Consumed exactly once per frame, whichever move path follows.
            Vector3 push = ConsumeExternalPush(Time.deltaTime);
            if (followSlope)
            {
                MoveOnSupportedSurface((planarVelocity + referencePlatformVelocity) * Time.deltaTime + push,
                    desiredSlope, platformVerticalDelta);
            }
            else
                controller.Move((planarVelocity + referencePlatformVelocity) * Time.deltaTime + push +
                    desiredSlope * platformVerticalDelta);
            // From here on the platform velocity at takeoff carries the airborne dwarf.
            if (jumpedThisFrame)
                airbornePlatformVelocity = jumpedPlatformVelocity;

            // Eases the height at 5 m/s; setting the centre to half the height keeps the capsule
            // bottom at the transform origin.
            controller.height = Mathf.MoveTowards(controller.height,
                IsCrouching ? crouchingHeight : standingHeight, Time.deltaTime * 5f);
            Vector3 center = controller.center;
            center.y = controller.height * 0.5f;
            controller.center = center;

            // The dwarf's crouch lowers his head far less than the capsule shrinks. The pivot drops
            // only as the capsule really shortens, by the configured eye travel, and stays exactly
            // put when standing.
            if (cameraPivot)
            {
                // The drop is negative when crouched: at height 1.45, halfway between 1.8 and 1.1,
                // it is -0.5 * 0.25 = -0.125 m. The 1 - e^(-14·dt) factor makes the smoothing
                // independent of frame rate.
                float span = Mathf.Max(0.0001f, standingHeight - crouchingHeight);
                float drop = (controller.height - standingHeight) / span * CrouchEyeDrop;
                Vector3 target = cameraPivotRest + Vector3.up * drop;
                cameraPivot.localPosition = Vector3.Lerp(cameraPivot.localPosition, target,
                    1f - Mathf.Exp(-14f * Time.deltaTime));
            }
        }

        /// <summary>
        /// A press opens and recentres the wheel. Pointer motion moves the selection in steps of
        /// 0.015 per normalized unit within the unit circle, while a stick sets it directly once
        /// deflected past 0.2. A release commits the choice.
        /// </summary>
        private void UpdateEmoteWheel()
        {
            if (emoteWheel.WasPressedThisFrame())
            {
                IsEmoteWheelOpen = true;
                emoteWheelDirection = Vector2.zero;
            }
            if (!IsEmoteWheelOpen)
                return;

            Vector2 offset = ReadLookInput(out bool pointer);
            if (pointer)
                emoteWheelDirection = Vector2.ClampMagnitude(emoteWheelDirection + offset * 0.015f, 1f);
            else if (offset.sqrMagnitude > 0.04f)
                emoteWheelDirection = Vector2.ClampMagnitude(offset, 1f);
            if (emoteWheel.WasReleasedThisFrame())
                CloseEmoteWheel(true);
        }

        /// <summary>
        /// Moves along the surface first, then along the normal by the vertical amount, which is
        /// negative when settling. Any tangential slide the settling step caused is measured from
        /// before it, or from the start when there was no displacement, and undone with a 1 mm
        /// nudge into the surface.
        /// </summary>
        private void MoveOnSupportedSurface(Vector3 displacement, Vector3 normal, float downward)
        {
            Vector3 start = transform.position;
            controller.Move(displacement);
            Vector3 beforeSupport = transform.position;
            controller.Move(normal * downward);
            // Undo any slide along the surface that the settling step caused.
            Vector3 blockedSlide = Vector3.ProjectOnPlane(
                transform.position - (displacement.sqrMagnitude < 1e-8f ? start : beforeSupport), normal);
            if (blockedSlide.sqrMagnitude > 1e-8f)
                controller.Move(-blockedSlide - normal * .001f);
        }

        /// <summary>
        /// Only a commit records an emote; a closed wheel is left alone.
        /// </summary>
        private void CloseEmoteWheel(bool commit)
        {
            if (!IsEmoteWheelOpen)
                return;
            if (commit)
                pendingEmote = PlayerEmotes.FromDirection(emoteWheelDirection);
            IsEmoteWheelOpen = false;
            emoteWheelDirection = Vector2.zero;
        }

        // Without inherited tangential motion the dwarf kept zero horizontal momentum and
        // appeared to slide astern.
        private const float MaximumInheritedPlatformSpeed = 10f;
        /// <summary>
        /// Caps the vertical speed taken over from a surface.
        /// </summary>
        private const float MaximumInheritedVerticalSpeed = 6f;

        /// <summary>
        /// The horizontal part becomes airborne velocity capped at 10 m/s and the vertical part
        /// replaces verticalSpeed within ±6 m/s; non-finite input is ignored.
        /// </summary>
        public void InheritSurfaceVelocity(Vector3 velocity)
        {
            if (!float.IsFinite(velocity.x) || !float.IsFinite(velocity.y) || !float.IsFinite(velocity.z))
                return;
            airbornePlatformVelocity = Vector3.ClampMagnitude(Vector3.ProjectOnPlane(velocity, Vector3.up),
                MaximumInheritedPlatformSpeed);
            verticalSpeed = Mathf.Clamp(velocity.y, -MaximumInheritedVerticalSpeed, MaximumInheritedVerticalSpeed);
        }

        /// <summary>
        /// A station with control input may filter the delta first. Yaw turns the whole body and
        /// pitch turns only the pivot; the yaw rate is smoothed with 1 - e^(-25·dt), about 0.34 per
        /// frame at 60 fps.
        /// </summary>
        private void Look()
        {
            Vector2 delta = ReadLookInput(out bool pointer);
            if (!interactions)
                interactions = GetComponent<Interaction.InteractionController>();
            if (interactions && interactions.CurrentStation is IStationControlInput gunnerInput)
                delta = gunnerInput.FilterLook(delta);
            // 10 normalized pointer units turn 1.2 degrees, and a full stick at 60 fps turns about
            // 2.33 degrees per frame.
            Vector2 aim = pointer ? delta * lookSensitivity : delta * gamepadLookDegreesPerSecond * Time.deltaTime;
            transform.Rotate(Vector3.up, aim.x);
            // Guards against a zero frame time.
            float yawRate = Time.deltaTime > 0f ? aim.x / Time.deltaTime : 0f;
            YawDegreesPerSecond = Mathf.Lerp(YawDegreesPerSecond, yawRate, 1f - Mathf.Exp(-25f * Time.deltaTime));
            LookPitch = Mathf.Clamp(LookPitch - aim.y, -85f, 85f);
            cameraPivot.localRotation = Quaternion.Euler(LookPitch, 0f, 0f);
        }

        private Vector2 ReadLookInput(out bool pointer)
        {
            // Mouse, pen and touch are all Pointer devices; the delta is only rescaled by screen
            // height for those.
            pointer = look?.activeControl?.device is Pointer;
            Vector2 delta = look?.ReadValue<Vector2>() ?? Vector2.zero;
            return pointer ? NormalizePointerDelta(delta, Screen.height) : delta;
        }

        /// <summary>
        /// Skips bodies without a rigidbody, the dwarf's own held item, hits with no horizontal
        /// movement, and hits where the movement does not face into the surface. The interaction
        /// controller gets the first chance; when it accepts the request, no local push is applied.
        /// </summary>
        private void PushHitBody(ControllerColliderHit hit)
        {
            Rigidbody body = hit.collider ? hit.collider.attachedRigidbody : null;
            if (!body)
                return;
            if (IsOwnHeldItem(hit.collider))
                return;
            Vector3 direction = new Vector3(hit.moveDirection.x, 0f, hit.moveDirection.z);
            if (direction.sqrMagnitude < 0.0001f)
                return;
            direction.Normalize();
            if (Vector3.Dot(direction,
                new Vector3(hit.normal.x, 0f, hit.normal.z)) > 0f)
                return;
            if (!interactions)
                interactions = GetComponent<Interaction.InteractionController>();
            if (interactions && interactions.TryRequestPush(body, hit.point))
                return;
            ServerPushBody(body, hit.point, direction);
        }

        /// <summary>
        /// Compares squared distances from the controller bounds to the point against the
        /// tolerance.
        /// </summary>
        internal bool IsPushPointReachable(Vector3 point, float maximumError) =>
            controller && controller.enabled &&
            (controller.bounds.ClosestPoint(point) - point).sqrMagnitude <= maximumError * maximumError;

        internal void ServerPushBody(Rigidbody body, Vector3 point, Vector3 direction,
            float sourceContactSpeed = -1f, float forceMultiplier = 1f, float speedMultiplier = 1f,
            Vector3 referenceVelocity = default)
        {
            if (!body || body.isKinematic)
                return;
            EntityId id = body.GetEntityId();
            // Throttles to one push per body per fixed step.
            if (lastPushFixedTime.TryGetValue(id, out float last) && last >= Time.fixedTime)
                return;
            lastPushFixedTime[id] = Time.fixedTime;
            if (lastPushFixedTime.Count > 64)
                PrunePushHistory();

            // A purely vertical direction flattens to zero and is rejected; any other direction
            // normalizes to length one.
            direction = Planar(direction).normalized;
            if (direction.sqrMagnitude < .5f)
                return;
            // A non-negative caller value is used as given; otherwise it is the dwarf's own planar
            // speed along the push, relative to the reference velocity.
            float contactSpeed = sourceContactSpeed >= 0f
                ? sourceContactSpeed
                : Mathf.Max(0f, Vector3.Dot(PlanarVelocity - referenceVelocity, direction));
            float targetSpeed = Mathf.Min(maximumPushSpeed, contactSpeed * Mathf.Max(0f, speedMultiplier));
            Vector3 currentPlanar = Planar(body.linearVelocity - referenceVelocity);
            float physicalSpeed = currentPlanar.magnitude;
            float currentAlongPush = Vector3.Dot(currentPlanar, direction);
            // A body already moving at least as fast along the push gets no force.
            if (targetSpeed <= currentAlongPush)
                return;

            // The pusher's useful response is the relative speed left to add, so the force never
            // asks for more than one fixed step can deliver toward the target speed.
            float velocityGap = targetSpeed - currentAlongPush;
            // Example: a 2 m/s gap on a 10 kg body with a 0.02 s fixed step needs 1000 N, so the
            // 140 N cap applies.
            float neededForce = velocityGap * Mathf.Max(.01f, body.mass) /
                                Mathf.Max(.0001f, Time.fixedDeltaTime);
            float magnitude = Mathf.Min(pushForce * Mathf.Max(0f, forceMultiplier), neededForce);
            body.AddForceAtPosition(direction * magnitude, point, ForceMode.Force);
            // On a still floor the world horizontal speed is capped at the larger of target and
            // existing speed, so a push never slows a faster body.
            if (referenceVelocity == Vector3.zero)
            {
                ClampPushedSpeed(body, Mathf.Max(targetSpeed, physicalSpeed));
                return;
            }
            // On a moving floor, limit the relative slide only.
            body.linearVelocity = ClampContactVelocity(body.linearVelocity, referenceVelocity,
                Mathf.Max(targetSpeed, physicalSpeed));
        }

        private static Vector3 Planar(Vector3 value) => new(value.x, 0f, value.z);

        /// <summary>Limit only the horizontal component of a shove. The vertical component is never
        /// disturbed. A non-positive ceiling leaves the body untouched.</summary>
        private static void ClampPushedSpeed(Rigidbody body, float ceiling)
        {
            // Example: (6,2,8) with a ceiling of 5 has planar speed 10 and becomes (3,2,4).
            if (ceiling <= 0f)
                return;
            Vector3 velocity = body.linearVelocity;
            Vector3 planar = Planar(velocity);
            if (planar.sqrMagnitude <= ceiling * ceiling)
                return;
            planar = planar.normalized * ceiling;
            body.linearVelocity = new Vector3(planar.x, velocity.y, planar.z);
        }

        /// <summary>Clamps only the planar velocity measured from <paramref name="referenceVelocity"/>.
        /// Leaves vertical world velocity untouched and never forces an unchanged platform-relative body
        /// onto a moving hull's conveyor.</summary>
        public static Vector3 ClampContactVelocity(Vector3 worldVelocity, Vector3 referenceVelocity, float ceiling)
        {
            // Example: world (7,1,0), reference (3,0,0), ceiling 2: relative (4,0,0) is cut to
            // (2,0,0), giving (5,1,0).
            Vector3 relative = Planar(worldVelocity - referenceVelocity);
            if (ceiling > 0f && relative.sqrMagnitude > ceiling * ceiling)
                relative = relative.normalized * ceiling;
            return new Vector3(relative.x + referenceVelocity.x, worldVelocity.y,
                relative.z + referenceVelocity.z);
        }

        /// <summary>
        /// Removes entries older than one second of fixed time; if every entry is recent the table
        /// can stay above 64.
        /// </summary>
        private void PrunePushHistory()
        {
            var expired = new List<EntityId>();
            foreach (var entry in lastPushFixedTime)
                if (entry.Value < Time.fixedTime - 1f)
                    expired.Add(entry.Key);
            foreach (EntityId id in expired)
                lastPushFixedTime.Remove(id);
        }

        /// <summary>
        /// Tests a full-height capsule at 95 percent radius, using the layer mask that
        /// StainSurface.WithoutStains derives from all layers and ignoring triggers, the dwarf's
        /// own hierarchy and its held item. Only the first eight hits fit in the buffer.
        /// </summary>
        private bool CanStand()
        {
            float radius = Mathf.Max(0.01f, controller.radius * 0.95f);
            Vector3 center = transform.TransformPoint(new Vector3(controller.center.x,
                standingHeight * 0.5f, controller.center.z));
            float cylinder = Mathf.Max(0f, standingHeight * 0.5f - radius);
            int count = Physics.OverlapCapsuleNonAlloc(
                center + Vector3.up * cylinder, center - Vector3.up * cylinder, radius,
                clearanceHits, StainSurface.WithoutStains(~0), QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                Collider hit = clearanceHits[i];
                if (hit && !hit.transform.IsChildOf(transform) && !IsOwnHeldItem(hit))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Reused buffer for CanStand's overlap query.
        /// </summary>
        private readonly Collider[] clearanceHits = new Collider[8];

        /// <summary>
        /// True only when the collider belongs to a PhysicalItem held by this dwarf's interaction
        /// controller.
        /// </summary>
        private bool IsOwnHeldItem(Collider candidate)
        {
            if (!interactions)
                interactions = GetComponent<Interaction.InteractionController>();
            if (!interactions)
                return false;
            PhysicalItem item = candidate.GetComponentInParent<PhysicalItem>();
            return item && item.IsHeldBy(interactions);
        }

        /// <summary>
        /// Pushing runs on every hit. Only surfaces with normal.y at least 0.5, slopes up to 60
        /// degrees, can become the platform. A new platform has its pose snapshotted so its first
        /// delta is zero, and every contact refreshes the grace frame.
        /// </summary>
        private void OnControllerColliderHit(ControllerColliderHit hit)
        {
            PushHitBody(hit);
            if (hit.normal.y < .5f)
                return;
            IMovingSurface surface = hit.collider.GetComponentInParent<IMovingSurface>();
            if (surface == null)
                return;
            if (platform != surface.SurfaceTransform)
            {
                platform = surface.SurfaceTransform;
                platform.GetPositionAndRotation(out platformPosition, out platformRotation);
            }
            platformContactFrame = Time.frameCount;
        }

        /// <summary>
        /// In the air the platform is kept only while not rising and a ray from 10 cm above the
        /// feet finds the same supporting surface within its ground gap. After the grace check, a
        /// child of the platform only records velocity; otherwise the offset from the platform is
        /// rotated by its rotation change, the dwarf is moved by the difference, and velocity is
        /// that difference over the frame time, so 0.05 m at 60 fps is 3 m/s.
        /// </summary>
        private void ApplyPlatformDelta(bool grounded)
        {
            if (!grounded)
            {
                IMovingSurfaceSupport support = platform ? platform.GetComponent<IMovingSurfaceSupport>() : null;
                Vector3 foot = controller.bounds.center - Vector3.up * controller.bounds.extents.y;
                bool settling = verticalSpeed <= 0f && support != null &&
                                Physics.Raycast(foot + Vector3.up * .1f, Vector3.down, out RaycastHit hit,
                                    support.MaximumGroundGap + .1f, ~0, QueryTriggerInteraction.Ignore) &&
                                hit.collider.GetComponentInParent<IMovingSurface>()?.SurfaceTransform == platform;
                if (!settling)
                { platform = null; return; }
                platformContactFrame = Time.frameCount;
            }
            if (!platform || Time.frameCount - platformContactFrame > platformContactGrace)
            {
                platform = null;
                platformVelocity = Vector3.zero;
                return;
            }
            platform.GetPositionAndRotation(out Vector3 position, out Quaternion rotation);

            // A child follows its physics parent identically. Applying the same parent delta here
            // again would double the dwarf's travel.
            if (transform.IsChildOf(platform))
            {
                platformVelocity = platform.GetComponent<IMovingSurfaceVelocity>()?.PointVelocity(transform.position)
                    ?? Vector3.zero;
                platformPosition = position;
                platformRotation = rotation;
                return;
            }

            Quaternion deltaRotation = rotation * Quaternion.Inverse(platformRotation);
            Vector3 desired = position + deltaRotation * (transform.position - platformPosition) - transform.position;
            platformVelocity = Time.deltaTime > 0f ?
                desired / Time.deltaTime :
                Vector3.zero;
            controller.Move(desired);

            // Only the yaw part of the platform's turn rotates the dwarf, so roll and pitch of the
            // surface never tilt the body.
            float yawDelta = deltaRotation.eulerAngles.y;
            if (!Mathf.Approximately(yawDelta, 0f))
                transform.Rotate(Vector3.up, yawDelta, Space.World);

            platformPosition = position;
            platformRotation = rotation;
        }

        /// <summary>
        /// Returns the committed emote once and resets it to None.
        /// </summary>
        public PlayerEmote ConsumeEmote()
        {
            PlayerEmote emote = pendingEmote;
            pendingEmote = PlayerEmote.None;
            return emote;
        }

        /// <summary>
        /// Mount state: whether a seat holds the dwarf, whether a dismount is waiting for room, and
        /// the controller state, pose and eye position to restore.
        /// </summary>
        private bool mountedPose;
        private bool dismountPending;
        private bool mountedControllerEnabled;
        private Vector3 mountEntryPosition;
        private Quaternion mountEntryRotation;
        private Vector3 mountEntryEye;
    }
}
