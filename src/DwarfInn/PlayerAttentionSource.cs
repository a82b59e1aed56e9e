using System.Collections.Generic;
using Perception;
using PurrNet;
using UnityEngine;
using UnityEngine.Scripting;

namespace DwarfInn
{
    /// <summary>
    /// Puts a player's own movements in front of the living.
    ///
    /// What was missing is the small stuff a player does every minute while actually running a room —
    /// walk into somebody, hop over a body rather than around it, yell across the room — none of which
    /// were a stimulus of anything.
    ///
    /// One component, deliberately, rather than three or four: jumping, emoting and bumping all resolve to
    /// "a player just did *that*, right *there*", and they differ only in which acts perceptible and how
    /// loud. A perception stimulus is broadcast for each of those acts, weaker than a fire, so a commotion
    /// still wins when one starts.
    /// </summary>
    [PreserveAttribute]
    public sealed class PlayerAttentionSource : NetworkBehaviour
    {
        [SerializeField] private Player.PlayerMotor motor;
        [SerializeField] private PlayerFootsteps potionSounds;

        [Tooltip("Emitted when this player jumps. Heard as a thump, seen as a jump.")]
        [SerializeField] private PerceptionEventType jumpType;

        [Tooltip("Emitted for expressive emotes. Like and Dislike are excluded — those are addressed to "
               + "somebody and are handled as an opinion, not as noise.")]
        [SerializeField] private PerceptionEventType emoteType;

        [SerializeField, Min(0f)] private float jumpLoudness = 8f;
        [SerializeField, Min(0f)] private float emoteLoudness = 7f;

        [Tooltip("Below this relative speed a touch is not a bump. Stops a crowd shuffling past each "
               + "other from reading as a shove.")]
        [SerializeField, Min(0f)] private float minimumBumpSpeed = 1f;

        [Tooltip("Seconds between bump stimuli, so leaning on somebody is one event and not a hundred.")]
        [SerializeField, Min(0f)] private float bumpInterval = 0.5f;

        [Tooltip("How close a moving player has to come to a guest to count as barging into them.")]
        [SerializeField, Min(0.1f)] private float bumpRadius = 0.75f;

        private float nextBumpAt;
        private Vector3 lastServerPosition;
        private bool hasServerPosition;

        /// <summary>
        /// Severity kept below Disturbance, so a player present in the room can never mask a fire or a
        /// body the guests have come to investigate. They are evidence; a fire is the thing being done
        /// about.
        /// </summary>
        public const float AttentionSeverity = 0.05f;

        void Awake()
        {
            if (!motor) motor = GetComponent<Player.PlayerMotor>();
            if (!potionSounds) potionSounds = GetComponent<PlayerFootsteps>();
        }

        void Update()
        {
            // Only the owner detects its own jump and plays it immediately; the server is told
            // through the RPC for the stimulus and the other clients.
            if (isOwner && motor && motor.JumpedThisFrame)
            {
                PlayJump();
                JumpedServerRpc();
            }

            // Bump detection runs on the server for every player object, owned or not.
            if (isServer) ServerCheckBumps();
        }

        /// <summary>
        /// Movement is a property of where a body *is*, not of any one event, so it is found by comparing
        /// positions between ticks. Done on the server alone; the first tick is skipped rather than
        /// guessed.
        /// </summary>
        private void ServerCheckBumps()
        {
            Vector3 now = transform.position;
            float dt = Time.deltaTime;
            // Horizontal distance moved since the last server tick divided by frame time; 0.1 m in
            // a 0.02 s frame reads as 5 m/s. The first tick and a zero delta time give 0, which
            // never passes a positive minimum.
            float speed = hasServerPosition && dt > 0f
                ? Vector3.ProjectOnPlane(now - lastServerPosition, Vector3.up).magnitude / dt
                : 0f;
            // The position is recorded before the cooldown and threshold returns, so the next tick
            // always measures from the previous frame rather than from an older point.
            lastServerPosition = now;
            hasServerPosition = true;

            // The cooldown is only set when a guest is actually bumped, so fast movement with
            // nobody near costs no cooldown.
            if (Time.time < nextBumpAt) return;
            if (!IsBump(speed, minimumBumpSpeed)) return;

            IReadOnlyList<GuestAttention> guests = GuestAttention.Active;
            for (int i = 0; i < guests.Count; i++)
            {
                GuestAttention guest = guests[i];
                if (!guest) continue;
                if (!IsWithinBump(now, guest.transform.position, bumpRadius)) continue;

                // Only the first guest in range is noticed per bump, and the interval applies to
                // all guests, not per guest.
                nextBumpAt = Time.time + bumpInterval;
                guest.ServerNotice(AttentionKind.Bump, now);
                // Returning here keeps one bump to one stimulus even in a crowd.
                return;
            }
        }

        /// <summary>
        /// Close horizontally but not vertically: running past a guest's head on a staircase is still
        /// barging into them, while passing under a shelf above them is not.
        /// </summary>
        public static bool IsWithinBump(Vector3 player, Vector3 guest, float radius)
        {
            Vector3 delta = guest - player;
            // Guests 1.5 m or more above or below never count, whatever the horizontal distance.
            if (Mathf.Abs(delta.y) >= 1.5f) return false;
            // Squared comparison with the radius floored at 0.1; with radius 0.75 a guest 0.7 m
            // away horizontally (0.49 <= 0.5625) is a bump.
            return new Vector2(delta.x, delta.z).sqrMagnitude <= Mathf.Max(0.1f, radius) * Mathf.Max(0.1f, radius);
        }

        // --- jumping ---

        [ServerRpc(requireOwnership: true)]
        private void JumpedServerRpc(RPCInfo info = default)
        {
            // Rejects a jump reported for a player the sender does not own.
            if (info.sender != owner) return;
            // Crouching halves and silent shoes scale the jump's loudness, so a crouched jump at 8
            // is heard at 4.
            Emit(jumpType, jumpLoudness * MovementVolume);
            JumpedObserversRpc();
        }

        [ObserversRpc(runLocally: true)]
        private void JumpedObserversRpc()
        {
            // The owner already played the sound locally when it jumped; this stops a second copy
            // with runLocally on.
            if (!isOwner) PlayJump();
        }

        private float MovementVolume
        {
            get
            {
                // Looked up each time rather than cached, so shoes added or removed later still
                // apply.
                SilentShoesState shoes = GetComponent<SilentShoesState>();
                float shoesVolume = shoes ? shoes.Multiplier : 1f;
                float crouchVolume = motor && motor.IsCrouching ? 0.5f : 1f;
                return shoesVolume * crouchVolume;
            }
        }

        private void PlayJump()
        {
            InnSounds.PlayAt(InnSounds.Variant("Jump/Jump", 3), transform.position + Vector3.up * 1.4f,
                0.35f * MovementVolume, 0.08f);
            if (potionSounds) potionSounds.PlayPotionJumpSound();
        }

        // --- emoting ---

        /// <summary>
        /// Called on the server by EmoteChannel for emotes that are actually about something. Not
        /// RPC-driven: the channel is already server-authoritative, so adding a second routing path to
        /// reach the same place would only make them disagree.
        /// </summary>
        public void ServerEmoted(Player.PlayerEmote emote)
        {
            if (!isServer) return;
            // Directed emotes and attention gestures are excluded here, so only expressive emotes
            // become noise.
            if (Player.PlayerEmotes.IsDirected(emote)) return;
            if (Player.PlayerEmotes.IsAttentionGesture(emote)) return;
            if (emote == Player.PlayerEmote.None) return;
            Emit(emoteType, emoteLoudness);
        }

        private void Emit(PerceptionEventType type, float loudness)
        {
            // Without a configured event type nothing is broadcast; on clients this is a no-op.
            if (!isServer || !type) return;
            PerceptionStimulus.Broadcast(new StimulusEmission(
                type, gameObject, transform.position, AttentionSeverity, loudness));
        }

        // --- bumping ---

        /// <summary>Pure, so the speed threshold can be reasoned about without a player in the scene.</summary>
        public static bool IsBump(float relativeSpeed, float minimumSpeed) =>
            relativeSpeed >= Mathf.Max(0f, minimumSpeed);
    }
}
