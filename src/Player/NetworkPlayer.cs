/*
 * Represents one networked player: it keeps a static registry of spawned players and replicates
 * identity, role, sleep and lock state, motion, emotes and visual actions through sync variables.
 * Owner requests reach the server through RPCs that the server checks and clamps. On spawn it
 * finds missing components and subscribes to sync variable changes and health events.
 * ApplyOwnership then decides which components are active from the player's ownership, scene,
 * role, life, lock and sleep state. Each frame the owner predicts emotes locally and sends
 * throttled motion reports, and every copy plays emotes when the server's emote sequence changes.
 * Spectators have their colliders and rigidbody collisions turned off, and the saved states are
 * restored when they become players again.
 */
using System.Collections.Generic;
using System.Linq;
using PurrNet;
using PurrNet.Transports;
using Mosaic.Feather.Runtime.DependencyInjection.Attributes.Injection;
using Mosaic.Feather.Runtime.DependencyInjection.Extensions;
using Creator;
using Physical;
using Interaction;
using Session;
using UnityEngine;
using UnityEngine.Scripting;
using Voice;

namespace Player
{
    /// <summary>
    /// Preserve keeps Unity's managed code stripping from removing this class, which is only
    /// reached through the networking and scene systems.
    /// </summary>
    [Preserve]
    public sealed class NetworkPlayer : NetworkBehaviour
    {
        /// <summary>
        /// A static registry shared by every instance. OnSpawned adds to it, and OnDespawned and
        /// OnDestroy remove from it. A destroyed Unity object tests as false, so the getters prune
        /// entries with RemoveAll(!player) before reading.
        /// </summary>
        private static readonly List<NetworkPlayer> livePlayers = new();

        [SerializeField] private PlayerMotor motor;
        [SerializeField] private Camera playerCamera;
        [Tooltip("Gameplay HUD. It lives under the player camera, which a spectator reuses as its own view, so it has to be switched off by role rather than by camera.")]
        [SerializeField] private GameObject interactionHud;
        [SerializeField] private PlayerPresentation presentation;
        [SerializeField] private InteractionController interactions;
        [SerializeField] private NetworkSpectator spectator;
        /// <summary>
        /// Server-only flag. It stays false until ResolveHost can decide the host bit, and Update
        /// calls ResolveHost again each frame while it is false.
        /// </summary>
        private bool hostResolved;

        [SerializeField] private SyncVar<string> username = new();
        /// <summary>
        /// The colour and username are written by the server in SetIdentityServerRpc, and later
        /// colour changes go through SetColorServerRpc. The client only requests them.
        /// </summary>
        [SerializeField] private SyncVar<byte> colorId = new((byte)PlayerColorId.Teal);
        /// <summary>
        /// Set only after the server accepts a username. The uniqueness and colour checks compare
        /// only against other players whose flag is true.
        /// </summary>
        [SerializeField] private SyncVar<bool> identityReady = new();
        /// <summary>
        /// The owner sets this through InnArrivalReadyServerRpc. The shown code only ever sets it
        /// to true.
        /// </summary>
        [SerializeField] private SyncVar<bool> innArrivalReady = new();
        /// <summary>
        /// Stored as a byte and always read through Role, which clamps it into the SessionRole
        /// range.
        /// </summary>
        [SerializeField] private SyncVar<byte> role = new((byte)SessionRole.Player);
        [SerializeField] private SyncVar<bool> host = new();
        /// <summary>
        /// The host's instance mirrors session.SelectedScene here in Update, so clients can read
        /// the lobby's chosen scene.
        /// </summary>
        [SerializeField] private SyncVar<string> lobbyGameScene = new();
        [Tooltip("Replicated cutscene/run-end lock. Keeps the view active while gameplay input is disabled.")]
        [SerializeField] private SyncVar<bool> gameplayLocked = new();
        [Tooltip("Server-authored nightly sleep. Separate from ragdoll so ordinary knockdowns are not beds.")]
        [SerializeField] private SyncVar<bool> sleeping = new();
        /// <summary>
        /// These flags are set only through the ServerSet methods below. Of the sleep flags, only
        /// sleeping feeds ApplyOwnership.
        /// </summary>
        [SerializeField] private SyncVar<bool> collapseSleeping = new();
        [SerializeField] private SyncVar<bool> wakingFromBed = new();
        [SerializeField] private SyncVar<bool> wakingFromCollapse = new();
        [SerializeField] private CharacterController characterController;
        [SerializeField] private NetworkRagdoll ragdoll;
        [SerializeField] private NetworkDismemberment dismemberment;
        [SerializeField] private RagdollHandle ragdollHandle;
        [SerializeField] private NetworkHealth health;
        /// <summary>
        /// The server writes these replicated copies of the owner's motor state from
        /// SetPresentationServerRpc. The owner reads its own motor instead.
        /// </summary>
        [SerializeField] private SyncVar<float> lookPitch = new();
        [SerializeField] private SyncVar<float> locomotionSpeed = new();
        [SerializeField] private SyncVar<bool> grounded = new();
        [SerializeField] private SyncVar<bool> crouching = new();
        [SerializeField] private SyncVar<byte> emoteId = new();
        /// <summary>
        /// This is in PresentationClock time, not Time.time, so remote copies can tell how long ago
        /// the emote started.
        /// </summary>
        [SerializeField] private SyncVar<double> emoteStartedClock = new();
        /// <summary>
        /// The server increments this on every emote change. Observers therefore replay an emote
        /// even when the same id is set again.
        /// </summary>
        [SerializeField] private SyncVar<ushort> emoteSequence = new();
        [SerializeField] private SyncVar<byte> visualAction = new();
        /// <summary>
        /// Incremented per visual action, so repeating the same action is still seen as new.
        /// </summary>
        [SerializeField] private SyncVar<ushort> visualActionSequence = new();
        [SerializeField] private SyncVar<double> visualActionStarted = new();
        [SerializeField] private SyncVar<Vector3> visualActionAim = new();
        [SerializeField] private Animator emoteAnimator;
        [Tooltip("Optional. Lets nearby actors notice this player showing off.")]
        [SerializeField] private DwarfInn.PlayerAttentionSource attention;
        [Inject] private GameSession session;
        /// <summary>
        /// The last emote sequence this copy has played. A mismatch with emoteSequence triggers a
        /// replay in UpdateEmoteAnimation.
        /// </summary>
        private ushort observedEmoteSequence;
        private float emoteStartedAt;
        /// <summary>
        /// Server only. It is the Time.time at which Update clears the current emote.
        /// </summary>
        private float emoteEndsAt;
        [SerializeField] private SyncVar<bool> heldItem = new();
        /// <summary>
        /// Stops the owner from sending a cancel RPC every frame while movement continues. It is
        /// cleared when a new sequence is observed.
        /// </summary>
        private bool emoteCancelPending;
        /// <summary>
        /// Owner-side prediction state. It runs from PredictEmote until the server confirms the
        /// emote, refuses it, or the 0.75 s expiry passes.
        /// </summary>
        private bool predictingEmote;
        private bool predictedEmoteAccepted;
        private PlayerEmote predictedEmote;
        private float predictionExpiresAt;
        /// <summary>
        /// Incremented for every prediction. Replies carrying an older id are ignored.
        /// </summary>
        private uint emoteRequestId;
        /// <summary>
        /// The server's emote sequence that the owner waits for before it drops the prediction.
        /// </summary>
        private ushort expectedEmoteSequence;
        /// <summary>
        /// Incremented on every change to the emote this copy shows, including predictions and
        /// rollbacks, so presentation code can detect restarts.
        /// </summary>
        private ushort visualEmoteRevision;
        private DwarfInn.RigClipAnimator rigAnimator;
        private bool locallyCancelledEmote;
        /// <summary>
        /// Ensures SetIdentityServerRpc is sent once per instance.
        /// </summary>
        private bool usernameSent;
        /// <summary>
        /// ApplyOwnership does nothing until OnSpawned has found its components.
        /// </summary>
        private bool initialized;
        private float nextPresentationSend;
        /// <summary>
        /// The server's last motion report from the owner. The timestamp starts at negative
        /// infinity, so the values read as stale until the first report arrives.
        /// </summary>
        private Vector3 remotePlanarVelocity;
        private float remoteYawDegreesPerSecond;
        private float remoteMotionReceivedAt = float.NegativeInfinity;
        /// <summary>
        /// With 0.05 s between reports, the owner sends at most 20 motion reports per second.
        /// </summary>
        private const float PresentationInterval = 0.05f;
        private const float RemoteMotionTimeout = 0.15f;
        private const float MaximumReportedSpeed = 12f;
        private const float MaximumReportedYaw = 1080f;
        public const float StandingEyeHeight = 1.33f;
        private WorldMarkerView worldMarker;
        private Creator.CursorController.Lease cursorCapture;
        private const float DirectedEmoteRange = 8f;
        /// <summary>
        /// Reusable buffers for GetComponentsInChildren. They prevent a new list from being
        /// allocated each call.
        /// </summary>
        private readonly List<Collider> spectatorColliders = new();
        private readonly List<Rigidbody> spectatorBodies = new();
        /// <summary>
        /// The enabled or detectCollisions state of each component from before spectator mode
        /// turned it off. EnforceSpectatorPhysics puts these states back.
        /// </summary>
        private readonly Dictionary<Collider, bool> spectatorColliderStates = new();
        private readonly Dictionary<Rigidbody, bool> spectatorBodyStates = new();

        /// <summary>The active camera of the locally owned player, if any.</summary>
        public static Camera LocalViewCamera
        {
            // Returns the first owned player whose camera is active and enabled. It returns null
            // when the local player is a spectator using another view or has no camera.
            get
            {
                livePlayers.RemoveAll(player => !player);
                foreach (var player in livePlayers)
                    if (player.isOwner && player.playerCamera &&
                        player.playerCamera.isActiveAndEnabled) return player.playerCamera;
                return null;
            }
        }

        public static IReadOnlyList<NetworkPlayer> LivePlayers
        {
            // Returns the registry list itself after pruning, not a copy. Callers should not keep
            // it across spawns.
            get
            {
                livePlayers.RemoveAll(player => !player);
                return livePlayers;
            }
        }

        public static NetworkPlayer Local
        {
            // Returns the first owned entry in the registry. Each client normally owns a single
            // player.
            get
            {
                foreach (var player in LivePlayers)
                    if (player.isOwner) return player;
                return null;
            }
        }

        /// <summary>
        /// Raised on spawn and despawn, and when the username, colour or host flag changes.
        /// </summary>
        public static event System.Action LivePlayersChanged;
        public bool InnArrivalReady => innArrivalReady.value;

        public void ReportInnArrivalReady()
        {
            // Only the owner can report. The server then sets the replicated flag for all copies.
            if (isOwner) InnArrivalReadyServerRpc();
        }

        [ServerRpc(Channel.ReliableOrdered)]
        private void InnArrivalReadyServerRpc() => innArrivalReady.value = true;
        public string LobbyGameScene => lobbyGameScene.value;
        public ushort VisualEmoteRevision => visualEmoteRevision;

        private float EmoteDuration(PlayerEmote emote)
        {
            // Prefers the rig animator's clip length and start offset and falls back to the
            // PlayerEmotes table. Both values go to RemainingDuration.
            return PlayerEmotes.RemainingDuration(emote,
                rigAnimator ? rigAnimator.EmoteClipDuration(emote) : PlayerEmotes.Duration(emote),
                rigAnimator ? rigAnimator.EmoteStartOffset(emote) : PlayerEmotes.StartOffset(emote, PlayerEmotes.Duration(emote)));
        }

        private void PlayFallbackEmote(PlayerEmote emote)
        {
            // Plays only when there is a plain Animator and no rig animator, so the two never
            // drive the same emote.
            if (!emoteAnimator || rigAnimator) return;
            float duration = PlayerEmotes.Duration(emote);
            emoteAnimator.speed = PlayerEmotes.PlaybackSpeed(emote);
            // Returning to None blends over 0.12 s, and other emotes blend over 0.05 s. The start
            // offset is passed as a fixed-time offset in seconds.
            emoteAnimator.CrossFadeInFixedTime(PlayerEmotes.StateName(emote),
                emote == PlayerEmote.None ? 0.12f : PresentationInterval, 0,
                PlayerEmotes.StartOffset(emote, duration));
        }

        /// <summary>
        /// The id falls back to the object id when there is no owner. The speaking state is looked
        /// up in children, including inactive ones, on each read.
        /// </summary>
        public SessionPlayer SessionPlayer => new(
            owner?.ToString() ?? objectId.ToString(),
            username.value ?? "Player",
            host.value,
            isOwner,
            GetComponentInChildren<PurrNetVoiceProvider>(true) is { IsSpeaking: true },
            ColorId,
            Role);

        public string Username => username.value ?? "Player";
        public bool IsLocalPlayer => isOwner;
        public bool IsPlayableRole => Role == SessionRole.Player;
        public bool IsDead => health && health.IsDead;
        public bool IsGameplayLocked => gameplayLocked.value;
        public bool IsSleeping => sleeping.value;
        public bool IsCollapseSleeping => collapseSleeping.value;
        public bool IsWakingFromBed => wakingFromBed.value;
        public bool IsWakingFromCollapse => wakingFromCollapse.value;
        /// <summary>
        /// The owner reads its own motor directly, and remote copies read the replicated values.
        /// This avoids a round trip delay on the local player.
        /// </summary>
        public float VisualSpeed => isOwner && motor ? motor.PlanarSpeed : locomotionSpeed.value;
        public bool VisualCrouching => isOwner && motor ? motor.IsCrouching : crouching.value;
        public bool VisualGrounded => isOwner && motor ? motor.IsGrounded : grounded.value;
        public bool IdentityReady => identityReady.value;
        /// <summary>
        /// Out-of-range bytes map to the nearest role. For example, 200 clamps to Spectator.
        /// </summary>
        public SessionRole Role => (SessionRole)Mathf.Clamp(role.value, (byte)SessionRole.Player, (byte)SessionRole.Spectator);
        public bool IsGameplayPresentation => gameObject.scene.name != "Menu";
        /// <summary>
        /// Always false on copies that are not owned. For the owner, a player needs an active
        /// camera and a spectator needs a ready spectator view.
        /// </summary>
        public bool IsPresentationReady => isOwner
            ? Role != SessionRole.Spectator
                ? playerCamera && playerCamera.gameObject.activeInHierarchy
                : spectator && spectator.IsViewReady
            : false;
        public float LookPitch => isOwner && motor ? motor.LookPitch : lookPitch.value;
        public Vector3 LookDirection => transform.rotation
                                        * Quaternion.Euler(LookPitch, 0f, 0f) * Vector3.forward;

        public Vector3 EyePosition
        {
            get
            {
                // Without a motor or camera pivot, the eye is placed at StandingEyeHeight, 1.33 m
                // above the transform.
                if (!motor || !motor.CameraPivot)
                    return transform.position + Vector3.up * StandingEyeHeight;
                var eye = motor.CameraPivot.position;
                // Remote copies only receive the crouch bit, so the crouch
                // eye drop is applied here rather than by their motor.
                return !isOwner && crouching.value
                    ? eye + Vector3.down * motor.CrouchEyeDrop
                    : eye;
            }
        }

        public Quaternion EyeRotation => transform.rotation * Quaternion.Euler(LookPitch, 0f, 0f);
        public PlayerPresentation Presentation => presentation;

        /// <summary>
        /// The owner uses its motor. The server uses a non-owner's report only if it arrived within
        /// 0.15 s. For example, a report 0.2 s old gives zero, and clients that do not own the
        /// player always get zero.
        /// </summary>
        public Vector3 AuthoritativePlanarVelocity => isOwner && motor
            ? motor.PlanarVelocity
            : isServer && (Time.unscaledTime - remoteMotionReceivedAt) <= RemoteMotionTimeout
                ? remotePlanarVelocity
                : Vector3.zero;

        public float AuthoritativeYawDegreesPerSecond => isOwner && motor
            ? motor.YawDegreesPerSecond
            : isServer && (Time.unscaledTime - remoteMotionReceivedAt) <= RemoteMotionTimeout
                ? remoteYawDegreesPerSecond
                : 0f;

        /// <summary>
        /// A local cancel takes precedence over a prediction, and a prediction takes precedence
        /// over the replicated id. The owner therefore sees its own input before the server
        /// answers.
        /// </summary>
        public PlayerEmote CurrentEmote => isOwner && locallyCancelledEmote
            ? PlayerEmote.None
            : isOwner && predictingEmote
                ? predictedEmote
                : (PlayerEmote)emoteId.value;

        public PlayerVisualAction CurrentVisualAction => (PlayerVisualAction)visualAction.value;
        public ushort VisualActionRevision => visualActionSequence.value;
        public ushort VisualActionSequence => visualActionSequence.value;
        /// <summary>
        /// Synced tick times tick delta gives a timebase shared by the server and clients. Without
        /// a tick module, it falls back to local Time.timeAsDouble.
        /// </summary>
        public double PresentationClock => networkManager && networkManager.tickModule is not null
            ? networkManager.tickModule.syncedPreciseTick * networkManager.tickModule.tickDeltaDouble
            : Time.timeAsDouble;

        /// <summary>
        /// Clamped at zero so a start stamp slightly ahead of this client's clock does not give a
        /// negative age.
        /// </summary>
        public float VisualActionAge => Mathf.Max(0, (float)(PresentationClock - visualActionStarted.value));
        public Vector3 VisualActionAim => visualActionAim.value.sqrMagnitude > .001f
            ? visualActionAim.value
            : LookDirection;

        public float EmoteElapsed => Mathf.Max(0, Time.time - emoteStartedAt);

        /// <summary>
        /// For example, a 2 s emote that started 0.5 s ago gives a progress of 0.25.
        /// </summary>
        public float EmoteProgress => CurrentEmote == PlayerEmote.None
            ? 0f
            : Mathf.Clamp01((Time.time - emoteStartedAt) / EmoteDuration(CurrentEmote));

        /// <summary>
        /// Clamped into Teal..Rose so an out-of-range byte still maps to a palette entry.
        /// </summary>
        public PlayerColorId ColorId => (PlayerColorId)Mathf.Clamp(colorId.value,
            (byte)PlayerColorId.Teal, (byte)PlayerColorId.Rose);
        public Color PlayerColor => PlayerColorPalette.GetColor(ColorId);

        /// <summary>
        /// The order matters. Components are found before initialized is set, and ApplyOwnership
        /// runs only after that. The health check at 286 runs while initialized is still false, so
        /// its ApplyOwnership returns early and only the server ragdoll takes effect.
        /// </summary>
        protected override void OnSpawned()
        {
            this.Inject();
            Creator.SceneFlow.GameplayInputChanged += OnLocalLoadingChanged;
            if (!livePlayers.Contains(this)) livePlayers.Add(this);
            username.onChanged += OnPresentationChanged;
            colorId.onChanged += OnColorChanged;
            role.onChanged += OnRoleChanged;
            host.onChanged += OnHostChanged;
            gameplayLocked.onChanged += OnGameplayLockedChanged;
            sleeping.onChanged += OnSleepingChanged;
            if (!presentation)
                presentation = GetComponent<PlayerPresentation>();
            if (!interactions)
                interactions = GetComponent<InteractionController>();
            if (!spectator)
                spectator = GetComponent<NetworkSpectator>();
            if (!characterController)
                characterController = GetComponent<CharacterController>();
            if (!ragdoll)
                ragdoll = GetComponent<NetworkRagdoll>();
            if (!dismemberment)
                dismemberment = GetComponent<NetworkDismemberment>();
            if (!ragdollHandle)
                ragdollHandle = GetComponent<RagdollHandle>();
            if (!health)
                health = GetComponent<NetworkHealth>();
            if (health)
            {
                health.Died += OnDied;
                health.Revived += OnRevived;
                if (health.IsDead) OnDied();
            }
            if (!emoteAnimator)
                emoteAnimator = GetComponentInChildren<Animator>(true);
            // Always fetched again, unlike the serialized fields. Its presence switches emote
            // timing and playback away from the plain Animator.
            rigAnimator = GetComponentInChildren<DwarfInn.RigClipAnimator>(true);
            initialized = true;
            if (presentation)
                presentation.SetPlayerColor(PlayerColor);
            ApplyOwnership(owner, isServer);
            // Listeners learn about the new player only after its ownership state has been
            // applied.
            LivePlayersChanged?.Invoke();
        }

        protected override void OnOwnerChanged(PlayerID? oldOwner, PlayerID? newOwner, bool asServer)
            => ApplyOwnership(newOwner, asServer);

        private void OnDied()
        {
            // Only the server switches the ragdoll on. Every copy then recomputes its components
            // for the dead state.
            if (isServer && ragdoll)
                ragdoll.SetRagdolled(true);
            ApplyOwnership(owner, isServer);
        }

        private void OnRevived() => ApplyOwnership(owner, isServer);

        public void ServerSetGameplayLocked(bool value)
        {
            if (isServer) gameplayLocked.value = value;
        }

        public void ServerSetSleeping(bool value)
        {
            if (isServer) sleeping.value = value;
        }

        public void ServerSetCollapseSleeping(bool value)
        {
            if (isServer) collapseSleeping.value = value;
        }

        public void ServerSetWakingFromBed(bool value)
        {
            if (isServer) wakingFromBed.value = value;
        }

        public void ServerSetWakingFromCollapse(bool value)
        {
            if (isServer) wakingFromCollapse.value = value;
        }

        public void ServerRevive()
        {
            // Does nothing unless this is the server and the player is actually dead. The ragdoll
            // is turned off before health is reset.
            if (!isServer || !health || !health.IsDead) return;
            if (ragdoll)
                ragdoll.SetRagdolled(false);
            health.ServerResetHealth();
        }

        /// <summary>
        /// Decides whether this player's owner is the host. With no owner or manager, or while the
        /// server's local player id is still default, the result stays unresolved so Update
        /// retries. A server-only process has no host.
        /// </summary>
        private void ResolveHost(PlayerID? player)
        {
            if (!isServer) return;
            if (!player.HasValue || !networkManager)
            {
                hostResolved = false;
                return;
            }
            if (networkManager.isServerOnly)
            {
                host.value = false;
                hostResolved = true;
                return;
            }
            var local = networkManager.localPlayer;
            if (local.id == default)
            {
                hostResolved = false;
                return;
            }
            host.value = player.Value == local;
            hostResolved = true;
        }

        /// <summary>
        /// Central recomputation of what this copy enables. It runs after spawn, owner change,
        /// death, revive, and changes to role, lock, sleep or loading. For example, a living local
        /// player in a gameplay scene who is not locked or asleep gets motor input unless SceneFlow
        /// blocks it.
        /// </summary>
        private void ApplyOwnership(PlayerID? player, bool asServer)
        {
            if (!initialized) return;
            if (asServer) ResolveHost(player);
            bool localOwner = player.HasValue && player.Value == localPlayer;
            bool gameplayScene = gameObject.scene.name != "Menu";
            bool playerRole = Role == SessionRole.Player;
            bool alive = !IsDead;
            bool gameplayEnabled = playerRole && alive && !gameplayLocked.value && !sleeping.value;
            // Input also requires that scene loading does not block it. The motor itself stays
            // enabled while input is blocked.
            motor.SetInputActive(localOwner && gameplayScene && gameplayEnabled &&
                !Creator.SceneFlow.BlocksGameplayInput);
            motor.enabled = localOwner && gameplayScene && gameplayEnabled;
            if (interactions)
            {
                interactions.enabled = gameplayEnabled;
                interactions.SetAlive(alive && !gameplayLocked.value);
            }
            EnforceSpectatorPhysics();
            // The character controller is off while ragdolled or recovering, so it does not fight
            // the ragdoll bodies.
            if (characterController)
                characterController.enabled = playerRole && alive &&
                    (!ragdoll || (!ragdoll.IsRagdolled && !ragdoll.IsRecovering));
            // Only the server tells the ragdoll whether it may activate. Spectators are never
            // allowed to ragdoll.
            if (ragdoll && isServer) ragdoll.ServerSetRagdollAllowed(playerRole);
            if (playerCamera)
                playerCamera.gameObject.SetActive(localOwner && gameplayScene && playerRole && alive);
            if (presentation)
                presentation.SetLocalPlayer(localOwner, gameplayScene && playerRole && alive);
            // The spectator view is used for the spectator role and for dead players, and the dead
            // flag is passed on separately.
            spectator?.ApplyRole(localOwner, gameplayScene,
                Role == SessionRole.Spectator || !alive, !alive);
            // The HUD lives under the player camera, which a spectator reuses
            // as its own view, so deactivating the camera does not clear it.
            // HUD visibility is therefore gated by role on its own.
            if (interactionHud)
                interactionHud.SetActive(localOwner && gameplayScene);
            if (interactionHud)
            {
                // Prompts and the inventory stay under the visible HUD but go quiet for spectators
                // and dead players. The inventory is given a null controller in that case.
                foreach (var prompt in interactionHud.GetComponentsInChildren<InteractionPromptView>(true))
                    prompt.enabled = playerRole && alive;
                foreach (var inventory in interactionHud.GetComponentsInChildren<InventoryHudView>(true))
                    inventory.Observe(playerRole && alive ? interactions : null,
                        !playerRole || !alive);
            }
            // The identity is sent once, only by the owner and only after spawning. Later
            // ownership recomputations skip this.
            if (!localOwner || usernameSent || !isSpawned) return;
            usernameSent = true;
            var request = session ? session.Username : "Player";
            // Without a session this sends the default colour byte. The server replaces invalid
            // ids with Teal.
            var requestedColor = session ? (byte)session.PreferredColor : (byte)default;
            SetIdentityServerRpc(request, requestedColor);
        }

        /// <summary>
        /// Applied again every physics step and in LateUpdate, so colliders and bodies added or
        /// re-enabled later are also turned off for spectators.
        /// </summary>
        private void FixedUpdate()
        {
            EnforceSpectatorPhysics();
        }

        [ServerRpc(Channel.ReliableOrdered, requireOwnership: true)]
        private void SetIdentityServerRpc(string value, byte requestedColor, RPCInfo info = default)
        {
            // Drops calls from anyone but the current owner, in addition to the attribute's
            // ownership requirement.
            if (info.sender != owner) return;
            SessionJoinRequest admission = default;
            // A join request stored by the session overrides the client's username and colour and
            // also sets the role. Without one, the player joins with the Player role.
            if (owner is { } authenticatedPlayer && session &&
                session.TryGetJoinRequest(authenticatedPlayer, out admission))
            {
                value = admission.username;
                requestedColor = admission.preferredColor;
                role.value = (byte)admission.role;
            }
            else role.value = (byte)SessionRole.Player;

            // Only other players that already have an accepted identity count toward the
            // uniqueness and colour checks.
            var existing = LivePlayers
                .Where(x => x != this && x.identityReady.value)
                .Select(x => x.SessionPlayer).ToArray();
            if (SessionRules.TryNormalizeUsername(value, out var accepted, out _))
            {
                // A valid name is made unique against existing players before it is stored.
                username.value = SessionRules.ResolveUniqueUsername(accepted, existing);
                var requested = System.Enum.IsDefined(typeof(PlayerColorId), (PlayerColorId)requestedColor)
                    ? (PlayerColorId)requestedColor
                    : PlayerColorId.Teal;
                // Only the Player role takes a colour slot. Spectators keep their current colour
                // byte.
                if (Role == SessionRole.Player)
                    colorId.value = (byte)SessionRules.ResolveAvailableColor(requested,
                        existing.Where(x => x.Role == SessionRole.Player));
                identityReady.value = true;
            }
            else if (owner is { } rejected)
                networkManager.playerModule.KickPlayer(rejected);
        }

        private void OnRoleChanged(byte previous) => ApplyOwnership(owner, isServer);
        private void OnGameplayLockedChanged(bool previous) => ApplyOwnership(owner, isServer);
        private void OnSleepingChanged(bool previous) => ApplyOwnership(owner, isServer);

        public void RequestColorChange(PlayerColorId requested)
        {
            if (isOwner) SetColorServerRpc((byte)requested);
        }

        [ServerRpc(Channel.ReliableOrdered, requireOwnership: true)]
        private void SetColorServerRpc(byte requested, RPCInfo info = default)
        {
            // A colour change is accepted only from the owner, after identity is set, for the
            // Player role, for a defined colour, and while the session is in the Lobby state.
            if (info.sender != owner || !identityReady.value || Role != SessionRole.Player ||
                !System.Enum.IsDefined(typeof(PlayerColorId), (PlayerColorId)requested) ||
                !session || session.State != SessionState.Lobby || !owner.HasValue) return;
            var existing = LivePlayers.Where(x => x != this && x.identityReady.value &&
                x.Role == SessionRole.Player).Select(x => x.SessionPlayer);
            // The owner gets a targeted reply either way, so the session can keep or roll back its
            // preferred colour.
            if (!SessionRules.IsColorAvailable((PlayerColorId)requested, existing))
            {
                ColorRejectedTargetRpc(owner.Value, "Color already in use.");
                return;
            }
            colorId.value = requested;
            ColorAcceptedTargetRpc(owner.Value, requested);
        }

        [TargetRpc(Channel.ReliableOrdered)]
        private void ColorAcceptedTargetRpc(PlayerID player, byte accepted)
        {
            if (isOwner && session)
                session.AcceptPreferredColor((PlayerColorId)accepted);
        }

        /// <summary>Server sends a camera shake to the owning client.</summary>
        public void ServerShake(float amount)
        {
            // A zero or negative shake, or a player without an owner, sends nothing.
            if (!isServer || amount <= 0 || !owner.HasValue) return;
            ShakeTargetRpc(owner.Value, amount);
        }

        /// <summary>Server confirms the shooter's own bullet actually landed.</summary>
        public void ServerHitConfirm()
        {
            if (!isServer || !owner.HasValue) return;
            HitConfirmTargetRpc(owner.Value);
        }

        [TargetRpc(Channel.ReliableOrdered)]
        private void HitConfirmTargetRpc(PlayerID player)
        {
            if (isOwner && presentation) presentation.ConfirmHit();
        }

        [TargetRpc(Channel.ReliableOrdered)]
        private void ShakeTargetRpc(PlayerID player, float amount)
        {
            if (isOwner && presentation) presentation.AddTrauma(amount);
        }

        [TargetRpc(Channel.ReliableOrdered)]
        private void ColorRejectedTargetRpc(PlayerID player, string error)
        {
            if (isOwner && session) session.RejectPreferredColor(error);
        }

        [ServerRpc(Channel.ReliableSequenced, requireOwnership: true)]
        private void SetPresentationServerRpc(float pitch, float speed, bool isGrounded,
            bool isCrouching, bool hasHeldItem, Vector3 planarVelocity,
            float yawDegreesPerSecond, RPCInfo info = default)
        {
            if (info.sender != owner || !float.IsFinite(pitch) || !float.IsFinite(speed) ||
                !float.IsFinite(planarVelocity.x) || !float.IsFinite(planarVelocity.y) ||
                !float.IsFinite(planarVelocity.z) || !float.IsFinite(yawDegreesPerSecond)) return;
            // Pitch is clamped to ±85°. Speed and planar velocity are capped at 12, so a reported
            // speed of 20 is stored as 12. Vertical velocity is discarded and yaw is capped at
            // ±1080°/s.
            lookPitch.value = Mathf.Clamp(pitch, -85f, 85f);
            locomotionSpeed.value = Mathf.Clamp(speed, 0f, MaximumReportedSpeed);
            grounded.value = isGrounded;
            crouching.value = isCrouching;
            heldItem.value = hasHeldItem;
            remotePlanarVelocity = Vector3.ClampMagnitude(
                new Vector3(planarVelocity.x, 0f, planarVelocity.z), MaximumReportedSpeed);
            remoteYawDegreesPerSecond = Mathf.Clamp(
                yawDegreesPerSecond, -MaximumReportedYaw, MaximumReportedYaw);
            remoteMotionReceivedAt = Time.unscaledTime;
        }

        [ServerRpc(Channel.ReliableOrdered, requireOwnership: true)]
        private void SetEmoteServerRpc(byte value, uint requestId = 0, RPCInfo info = default)
        {
            if (info.sender != owner || !PlayerEmotes.IsValid(value)) return;
            if (value != 0 && (locomotionSpeed.value > .1f ||
                               (interactions && (!interactions.CanStartInteraction ||
                                                 interactions.HasAuthoritativeInteraction))))
            {
                CompleteEmoteRequest(requestId, false);
                return;
            }
            SetServerEmote((PlayerEmote)value);
            CompleteEmoteRequest(requestId, true);
        }

        private void PredictEmote(PlayerEmote value)
        {
            // Each prediction clears any local cancel, restarts the local timer and takes a new
            // request id. The prediction gives up after 0.75 s without confirmation.
            locallyCancelledEmote = false;
            predictedEmote = value;
            predictingEmote = true;
            predictedEmoteAccepted = false;
            emoteStartedAt = Time.time;
            predictionExpiresAt = Time.time + .75f;
            emoteRequestId++;
            visualEmoteRevision++;
            PlayFallbackEmote(value);
        }

        private void CompleteEmoteRequest(uint requestId, bool accepted)
        {
            // Request id 0 means the caller wants no reply. The cancels sent from Update use it.
            if (requestId != 0 && owner is { } requester)
                EmoteResultTargetRpc(requester, requestId, accepted, emoteSequence.value);
        }

        [TargetRpc(Channel.ReliableOrdered)]
        private void EmoteResultTargetRpc(PlayerID player, uint requestId, bool accepted,
            ushort sequence)
        {
            // Replies for older requests, or replies arriving after the prediction ended, are
            // ignored.
            if (!isOwner || requestId != emoteRequestId || !predictingEmote) return;
            if (!accepted)
            {
                // On refusal the prediction is dropped and the revision is bumped, so the visuals
                // snap back to the replicated emote.
                predictingEmote = false;
                visualEmoteRevision++;
                return;
            }
            // On acceptance the prediction continues until the replicated sequence reaches this
            // value. This avoids a flicker back to the old emote.
            expectedEmoteSequence = sequence;
            predictedEmoteAccepted = true;
        }

        private void SetServerEmote(PlayerEmote value)
        {
            // Cancelling when nothing is playing does nothing, so the sequence does not advance
            // needlessly.
            if (!isServer || (value == PlayerEmote.None && emoteId.value == 0)) return;
            emoteStartedClock.value = PresentationClock;
            emoteId.value = (byte)value;
            // A ushort that wraps after 65535. Observers compare it only for equality, so wrapping
            // still registers as a change.
            emoteSequence.value++;
            // A cancel leaves no end time, and other emotes end after their remaining duration.
            emoteEndsAt = value == PlayerEmote.None ? 0f : Time.time + EmoteDuration(value);
            if (attention) attention.ServerEmoted(value);
        }

        internal void ServerCancelEmote()
        {
            if (isServer) SetServerEmote(PlayerEmote.None);
        }

        // Unlike emotes, a visual action is not gated on standing still or a
        // free interaction context, so it does not go through SetEmoteServerRpc.
        public void ServerPlayVisualAction(PlayerVisualAction action,
            Vector3 aimDirection = default)
        {
            // Requires the server and a real action. The aim is normalised, and a near-zero aim
            // falls back to the current look direction.
            if (!isServer || action == PlayerVisualAction.None) return;
            visualActionStarted.value = PresentationClock;
            visualActionAim.value = aimDirection.sqrMagnitude > .001f
                ? aimDirection.normalized
                : LookDirection;
            visualAction.value = (byte)action;
            visualActionSequence.value++;
        }

        /// <summary>
        /// While predicting, the owner waits for the server's confirmed sequence and adopts it
        /// without replaying, because the predicted emote is already playing. Other copies replay
        /// on each new sequence.
        /// </summary>
        private void UpdateEmoteAnimation()
        {
            if (isOwner && predictingEmote)
            {
                if (!predictedEmoteAccepted || emoteSequence.value != expectedEmoteSequence) return;
                observedEmoteSequence = emoteSequence.value;
                predictingEmote = false;
                return;
            }
            if (observedEmoteSequence == emoteSequence.value) return;
            observedEmoteSequence = emoteSequence.value;
            visualEmoteRevision++;
            // Back-dates the local start by the network age. For example, a start clock of 10.0
            // seen at 10.3 places the start 0.3 s in the past.
            emoteStartedAt = Time.time - Mathf.Max(0, (float)(PresentationClock - emoteStartedClock.value));
            emoteCancelPending = false;
            PlayFallbackEmote((PlayerEmote)emoteId.value);
        }

        private void UpdateBlockoutPresentation()
        {
            if (!presentation) return;
            // The owner feeds its motor values and remote copies feed the replicated ones. Either
            // a local held item or the replicated flag counts as holding.
            presentation.SetMotionState(LookPitch,
                isOwner && motor ? motor.PlanarSpeed : locomotionSpeed.value,
                isOwner && motor ? motor.IsGrounded : grounded.value,
                isOwner && motor ? motor.IsCrouching : crouching.value,
                CurrentEmote, EmoteProgress,
                interactions && interactions.HeldItem || heldItem.value);
        }

        [ServerRpc(Channel.ReliableOrdered, requireOwnership: true)]
        private void PlaceMarkerServerRpc(Vector3 requestedOrigin, Vector3 requestedDirection, RPCInfo info = default)
        {
            // The aim is checked and corrected by the interaction controller before any raycast.
            if (info.sender != owner || !interactions || !interactions.CanStartInteraction) return;
            if (!interactions.TryValidateActionAim(requestedOrigin, requestedDirection,
                out var origin, out var direction)) return;
            // With no hit, the marker sits 20 m along the aim and faces back toward the player.
            var position = origin + direction * 20f;
            var normal = -direction;
            if (TryMarkerHit(origin, direction, transform,
                    interactions.HeldItem ? interactions.HeldItem.transform : null, out var hit))
            {
                position = hit.point;
                normal = hit.normal;
            }
            ShowMarkerObserversRpc(position, normal, PlayerColor, username.value);
            // A marker also plays the Point emote, but only when the player is still and has no
            // interaction running.
            if (locomotionSpeed.value <= .1f && !interactions.HasAuthoritativeInteraction)
                SetServerEmote(PlayerEmote.Point);
        }

        /// <summary>
        /// Picks the nearest non-trigger hit within 20 m, skipping the sender's own hierarchy and
        /// the held item. It returns false when nothing qualifies.
        /// </summary>
        public static bool TryMarkerHit(Vector3 origin, Vector3 direction, Transform sender,
            Transform heldItem, out RaycastHit hit)
        {
            hit = default;
            var nearest = Mathf.Infinity;
            foreach (var candidate in Physics.RaycastAll(origin, direction, 20f, ~0,
                QueryTriggerInteraction.Ignore))
            {
                var transform = candidate.collider.transform;
                if (sender && transform.IsChildOf(sender)) continue;
                if (heldItem && transform.IsChildOf(heldItem)) continue;
                if (candidate.distance >= nearest) continue;
                nearest = candidate.distance;
                hit = candidate;
            }
            return !float.IsPositiveInfinity(nearest);
        }

        /// <summary>
        /// bufferLast replays the latest marker to players who join later. Each player's previous
        /// marker is destroyed, so a player has at most one marker at a time.
        /// </summary>
        [ObserversRpc(Channel.ReliableOrdered, bufferLast: true)]
        private void ShowMarkerObserversRpc(Vector3 position, Vector3 normal, Color color, string label)
        {
            if (worldMarker) Destroy(worldMarker.gameObject);
            worldMarker = WorldMarkerView.Create(position, normal, color, label);
            DwarfInn.ObjectiveMarkersView.ShowPing(this, position, normal, color, label);
        }

        internal void ServerRequestDirectedEmote(PlayerEmote emote, Vector3 origin,
            Vector3 direction, uint requestId = 0)
        {
            if (isOwner)
                DirectedEmoteServerRpc((byte)emote, origin, direction, requestId);
        }

        [ServerRpc(Channel.ReliableOrdered, requireOwnership: true)]
        private void DirectedEmoteServerRpc(byte value, Vector3 requestedOrigin,
            Vector3 requestedDirection, uint requestId = 0, RPCInfo info = default)
        {
            // Invalid emote bytes are dropped without a reply.
            if (info.sender != owner || !PlayerEmotes.IsValid(value)) return;
            if (!interactions || !interactions.CanStartInteraction)
            {
                CompleteEmoteRequest(requestId, false);
                return;
            }
            var emote = (PlayerEmote)value;
            // Emotes that are neither directed nor attention gestures return without a reply, so
            // the owner's prediction ends by its 0.75 s expiry.
            if (!PlayerEmotes.IsDirected(emote) && !PlayerEmotes.IsAttentionGesture(emote)) return;
            if (!interactions.TryValidateActionAim(requestedOrigin, requestedDirection,
                out var origin, out var direction))
            {
                CompleteEmoteRequest(requestId, false);
                return;
            }

            // The emote is set and confirmed before the raycast, so it plays even when nothing is
            // hit.
            SetServerEmote(emote);
            CompleteEmoteRequest(requestId, true);
            // Attention gestures reach 3 m and other directed emotes reach 8 m. Attention gestures
            // alert a guest, and other emotes trigger a guest reaction.
            var range = PlayerEmotes.IsAttentionGesture(emote) ? 3f : DirectedEmoteRange;
            if (!Physics.Raycast(origin, direction, out var hit, range, ~0, QueryTriggerInteraction.Ignore))
                return;
            var guest = hit.transform.GetComponentInParent<DwarfInn.GuestActor>();
            if (guest && PlayerEmotes.IsAttentionGesture(emote))
                guest.GetComponent<DwarfInn.GuestAttention>()?.ServerNotice(DwarfInn.AttentionKind.Jump, transform.position);
            else if (guest)
                DwarfInn.GuestReactions.ServerReceive(guest, emote, interactions);
        }

        private void OnPresentationChanged(string previous) => LivePlayersChanged?.Invoke();
        private void OnColorChanged(byte previous)
        {
            if (presentation) presentation.SetPlayerColor(PlayerColor);
            LivePlayersChanged?.Invoke();
        }
        private void OnHostChanged(bool previous) => LivePlayersChanged?.Invoke();

        /// <summary>
        /// Spectators get every child collider disabled and every body's collision detection turned
        /// off. Players get back the states saved on first sight, and then the saved maps are
        /// cleared.
        /// </summary>
        internal void EnforceSpectatorPhysics()
        {
            if (IsPlayableRole)
            {
                foreach (var state in spectatorColliderStates)
                    if (state.Key) state.Key.enabled = state.Value;
                foreach (var state in spectatorBodyStates)
                    if (state.Key) state.Key.detectCollisions = state.Value;
                spectatorColliderStates.Clear();
                spectatorBodyStates.Clear();
                return;
            }
            GetComponentsInChildren(true, spectatorColliders);
            foreach (var collider in spectatorColliders)
            {
                // Only the first state seen is saved, so later calls do not overwrite the original
                // with the disabled value.
                if (!spectatorColliderStates.ContainsKey(collider))
                    spectatorColliderStates.Add(collider, collider.enabled);
                if (collider.enabled) collider.enabled = false;
            }
            GetComponentsInChildren(true, spectatorBodies);
            foreach (var body in spectatorBodies)
            {
                if (!spectatorBodyStates.ContainsKey(body))
                    spectatorBodyStates.Add(body, body.detectCollisions);
                if (body.detectCollisions) body.detectCollisions = false;
            }
        }

        private void LateUpdate()
        {
            // Holds a cursor capture only while this is the local player in a gameplay scene with
            // an active view camera. Otherwise the capture is released.
            EnforceSpectatorPhysics();
            var viewCamera = LocalViewCamera;
            if (!IsLocalPlayer || !IsGameplayPresentation
                || !viewCamera || !viewCamera.isActiveAndEnabled)
            {
                cursorCapture?.Dispose();
                cursorCapture = null;
                return;
            }
            // A new capture is requested only if there is none or the current one was disposed
            // elsewhere.
            if (cursorCapture == null || cursorCapture.IsDisposed)
                cursorCapture = Creator.CursorController.RequestCapture(this);
        }

        private void OnLocalLoadingChanged()
        {
            // Scene loading changes whether motor input is allowed, which only matters on the
            // owned copy.
            if (isOwner) ApplyOwnership(owner, isServer);
        }

        protected override void OnDespawned()
        {
            // Unsubscribes from every event subscribed in OnSpawned, so a despawned object gets no
            // further callbacks.
            cursorCapture?.Dispose();
            cursorCapture = null;
            Creator.SceneFlow.GameplayInputChanged -= OnLocalLoadingChanged;
            username.onChanged -= OnPresentationChanged;
            colorId.onChanged -= OnColorChanged;
            role.onChanged -= OnRoleChanged;
            host.onChanged -= OnHostChanged;
            gameplayLocked.onChanged -= OnGameplayLockedChanged;
            sleeping.onChanged -= OnSleepingChanged;
            if (health)
            {
                health.Died -= OnDied;
                health.Revived -= OnRevived;
            }
            // Also prunes destroyed entries while removing itself.
            livePlayers.RemoveAll(player => !player || player == this);
            LivePlayersChanged?.Invoke();
        }

        protected override void OnDestroy()
        {
            // Release the cursor capture immediately instead of waiting for
            // OnDespawned, which may run later or not at all.
            cursorCapture?.Dispose();
            cursorCapture = null;
            // The finally block removes this player from the registry even if base cleanup throws.
            // The event is raised only when something was actually removed.
            try { base.OnDestroy(); }
            finally
            {
                if (livePlayers.RemoveAll(player => !player || player == this) > 0)
                    LivePlayersChanged?.Invoke();
            }
        }

        private void Update()
        {
            // Server duties come first: retrying host resolution, mirroring the selected scene for
            // the host, and ending emotes whose time has run out.
            if (isServer && !hostResolved)
                ResolveHost(owner);
            if (isServer && host.value && session && lobbyGameScene.value != session.SelectedScene)
                lobbyGameScene.value = session.SelectedScene;
            if (isServer && emoteId.value != 0 && Time.time >= emoteEndsAt)
                SetServerEmote(PlayerEmote.None);
            if (isOwner)
            {
                // The local cancel override lasts until the server also shows no emote.
                if (emoteId.value == 0)
                    locallyCancelledEmote = false;
                // A prediction is abandoned on expiry, movement, death, sleep, lock or an
                // interaction becoming busy. The abandoned emote is cancelled locally and on the
                // server.
                if (predictingEmote && (Time.time >= predictionExpiresAt || (motor && motor.MovementActionThisFrame) ||
                                        IsDead || IsSleeping || IsGameplayLocked || interactions && !interactions.CanStartInteraction))
                {
                    predictingEmote = false;
                    locallyCancelledEmote = true;
                    visualEmoteRevision++;
                    SetEmoteServerRpc((byte)PlayerEmote.None);
                }
                // Emotes are predicted locally; a denied request just snaps
                // back, and the server revalidates every request.
                var emote = motor.ConsumeEmote();
                // A new emote is started only when input is not externally locked and no
                // interaction is active. Directed emotes also need an interaction controller to
                // aim with.
                if (emote != PlayerEmote.None && !motor.ExternalInputLocked
                    && (!interactions || !interactions.ActiveInteraction))
                {
                    bool directed = PlayerEmotes.IsDirected(emote) || PlayerEmotes.IsAttentionGesture(emote);
                    if (directed && interactions && !motor.HasMovementIntent)
                    {
                        PredictEmote(emote);
                        var aim = interactions.AimRay;
                        ServerRequestDirectedEmote(emote, aim.origin,
                            aim.direction, emoteRequestId);
                    }
                    else if (!motor.HasMovementIntent
                             && (emote != PlayerEmote.Cheer || motor.CanEmoteJump))
                    {
                        PredictEmote(emote);
                        // Cheer is accepted only if the motor can jump, and the jump request
                        // carries the same request id as the emote.
                        if (emote == PlayerEmote.Cheer)
                            motor.RequestEmoteJump(emoteRequestId);
                        SetEmoteServerRpc((byte)emote, emoteRequestId);
                    }
                }
                // Moving during a server-confirmed emote sends a single cancel until a new
                // sequence arrives.
                if (emoteId.value != 0 && motor.MovementActionThisFrame && !emoteCancelPending)
                {
                    emoteCancelPending = true;
                    SetEmoteServerRpc((byte)PlayerEmote.None);
                }
                if (motor.MarkWasPressedThisFrame && interactions)
                {
                    var ray = interactions.AimRay;
                    PlaceMarkerServerRpc(ray.origin, ray.direction);
                }
                bool hasHeldItem = interactions && interactions.HeldItem;
                // Motion reports are throttled to one per PresentationInterval in unscaled time,
                // so pausing or time scaling does not stop them.
                if (Time.unscaledTime >= nextPresentationSend)
                {
                    nextPresentationSend = Time.unscaledTime + PresentationInterval;
                    SetPresentationServerRpc(motor.LookPitch, motor.PlanarSpeed, motor.IsGrounded,
                        motor.IsCrouching, hasHeldItem, motor.PlanarVelocity, motor.YawDegreesPerSecond);
                }
            }
            // Every copy, owned or not, updates emote playback and presentation each frame.
            UpdateEmoteAnimation();
            UpdateBlockoutPresentation();
        }
    }
}
