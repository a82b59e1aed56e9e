/*
 * Drives the Animator from a PlayableGraph that is built in OnEnable and destroyed in OnDisable,
 * feeding clips into a two-input mixer and crossfading from the old input to the new one. Each
 * Update first stops the graph while the character is dead or ragdolled. Otherwise it runs a timed
 * sleep or knockout sequence. Outside that sequence it picks a clip: actions, emotes, crouch
 * transitions, jumps, walking or idle for a networked player, and seating, walking or idle for
 * other actors. Every clip change goes through Select, which builds the new clip in the spare
 * mixer input, while Update's blend fades it in and then destroys the old input.
 */
using Actors;
using Player;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Animations;

namespace DwarfInn
{
    /// <summary>
    /// Plays rig clips straight through a PlayableGraph, crossfading between two clip slots,
    /// with root motion off.
    /// </summary>
    [RequireComponent(typeof(Animator))]
    public sealed class RigClipAnimator : MonoBehaviour
    {
        [SerializeField, Min(0f)] private float joyfulJumpTakeoffTime = 0.6f;
        /// <summary>
        /// Converts the takeoff moment from clip time to seconds after the emote starts, because
        /// playback begins at the start offset and runs at the emote's speed. For example, a
        /// takeoff of 0.6, an offset of 0.2 and a speed of 2 give (0.6 - 0.2) / 2 = 0.2 seconds.
        /// </summary>
        public float JoyfulJumpTakeoffSeconds =>
            Mathf.Max(0f, joyfulJumpTakeoffTime - EmoteStartOffset(PlayerEmote.Cheer)) /
            PlayerEmotes.PlaybackSpeed(PlayerEmote.Cheer);
        /// <summary>
        /// Falls back to PlayerEmotes.Duration when no clip is assigned for the emote.
        /// </summary>
        public float EmoteClipDuration(PlayerEmote emote) => ClipFor(emote) ? ClipFor(emote).length : PlayerEmotes.Duration(emote);
        /// <summary>
        /// The inspector offset is indexed by the emote's enum value, and emotes past the end of
        /// the array, or a null array, pass 0.
        /// </summary>
        public float EmoteStartOffset(PlayerEmote emote) => PlayerEmotes.StartOffset(emote, EmoteClipDuration(emote),
            emoteStartOffsets != null && emote < (PlayerEmote)emoteStartOffsets.Length ? emoteStartOffsets[(int)emote] : 0f);
        [SerializeField, Min(0.1f)] private float walkSpeed = 4f;
        [SerializeField, Min(0.1f)] private float crouchSpeed = 2.5f;
        public bool HasKnockout => knockedOut;

        private NetworkPlayer player;
        private BasicActor actor;
        private GuestActor guest;
        private Animator animator;
        private Physical.NetworkHealth health;
        private Physical.NetworkRagdoll ragdoll;
        private Interaction.InteractionController interactions;
        private PlayableGraph graph;
        private AnimationMixerPlayable mixer;
        /// <summary>
        /// The two mixer inputs alternate: activeSlot is the one fading in, and the other fades out
        /// until it is destroyed.
        /// </summary>
        private AnimationClipPlayable[] slots = new AnimationClipPlayable[2];
        /// <summary>
        /// The selected fields remember the last Select request, so that repeating the same request
        /// does not restart the clip.
        /// </summary>
        private AnimationClip selectedClip;
        private float selectedSpeed;
        private bool selectedReverse, selectedLoop;
        private int activeSlot;
        /// <summary>
        /// blend is the active slot's mixer weight, from 0 to 1, and blendSeconds is the length of
        /// a full crossfade.
        /// </summary>
        private float blend, blendSeconds = 0.12f;
        private bool wasSleeping, wasCollapse, wasCrouching;
        private float crouchTransitionEndsAt;
        private bool wasSeated;
        private float seatTransitionEndsAt;
        public bool IsPlayingAction => Time.time < actionEndsAt;

        [SerializeField] private AnimationClip idle, walk, crouchedWalk, crouchToStand, jump;
        [SerializeField] private AnimationClip joyfulJump, twerk, like, dislike, wave, point;
        [SerializeField] private AnimationClip knockedOut, throwObject, stabbing;
        [SerializeField] private AnimationClip standToSit, lieDown;
        [SerializeField] private float[] emoteStartOffsets = new float[7];
        private PlayerEmote observedEmote;
        /// <summary>
        /// These counters are only compared for inequality, so a change is still detected when they
        /// wrap around.
        /// </summary>
        private ushort observedEmoteRevision;
        private ushort observedActionSequence;
        private float actionEndsAt;
        private SleepPhase sleepPhase;
        private float phaseEndsAt;

        /// <summary>
        /// The phases run Sit, Lie, Sleeping, WakeLie, WakeSit, None for normal sleep, and
        /// Knockout, Sleeping, WakeKnockout, None for a collapse.
        /// </summary>
        public enum SleepPhase
        {
            None, Sit, Lie, Sleeping, WakeLie, WakeSit, Knockout, WakeKnockout
        }
        public AnimationClip ClipFor(PlayerEmote emote) => emote switch
        {
            PlayerEmote.Wave => wave,
            PlayerEmote.Cheer => joyfulJump,
            PlayerEmote.Point => point,
            PlayerEmote.Dance => twerk,
            PlayerEmote.Like => like,
            PlayerEmote.Dislike => dislike,
            _ => null
        };

        private void Awake()
        {
            player = GetComponentInParent<NetworkPlayer>();
            actor = GetComponentInParent<BasicActor>();
            guest = GetComponentInParent<GuestActor>();
            animator = GetComponent<Animator>();
            health = GetComponentInParent<Physical.NetworkHealth>();
            ragdoll = GetComponentInParent<Physical.NetworkRagdoll>();
            interactions = GetComponentInParent<Interaction.InteractionController>();
            // The clips never move the transform, and updates are culled while the character is
            // off screen.
            animator.applyRootMotion = false;
            animator.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
        }

        private void OnEnable()
        {
            // Outside play mode no graph exists, so Update returns early at its validity check.
            if (!Application.isPlaying) return;
            graph = PlayableGraph.Create(name + " Rig Clips");
            graph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);
            mixer = AnimationMixerPlayable.Create(graph, 2);
            AnimationPlayableOutput.Create(graph, "Rig", animator).SetSourcePlayable(mixer);
            graph.Play();
        }
        private void OnDisable()
        {
            if (graph.IsValid()) graph.Destroy();
            // The destroyed graph took these playables with it, and clearing selectedClip makes
            // the next Select build a new slot instead of treating the request as unchanged.
            slots = new AnimationClipPlayable[2];
            selectedClip = null;
            sleepPhase = SleepPhase.None;
        }
        public void SuspendForRagdoll()
        {
            // Only stops the graph, and Update plays it again once the character is neither dead
            // nor ragdolled.
            if (graph.IsValid()) graph.Stop();
        }

        private void Update()
        {
            using var __ = Actors.InnProfiling.Animation.Auto();
            if (!graph.IsValid()) return;
            if ((health && health.IsDead) || (ragdoll && ragdoll.IsRagdolled)) { graph.Stop(); return; }
            if (!graph.IsPlaying()) graph.Play();
            // Non-player characters can only sleep when both a GuestActor and a BasicActor are
            // found.
            bool sleeping = player ? player.IsSleeping && !player.IsWakingFromBed && !player.IsWakingFromCollapse
                : guest && actor && actor.IsSleepPoseActive && !actor.IsWakingFromSleep;
            // Sleep starts and ends only on a change of state, not on every frame that the state
            // holds.
            if (sleeping != wasSleeping) { wasSleeping = sleeping; StartSleep(sleeping); }
            // With the phase at None, the switch has no matching case, so this call does nothing.
            AdvanceSleep();

            if (sleepPhase == SleepPhase.None)
            {
                // A held item with its own grip self-animates; stepping without this would clobber
                // its swing and stab, which are the same procedural 3-DOF clips as an emote.
                if (player && interactions && interactions.HeldItem && interactions.HeldItem.HasStabGrip)
                    Select(idle, 0f, false, false);
                else if (player) SelectPlayerClip();
                else if (actor) SelectActorClip();
            }
            else if (sleepPhase == SleepPhase.Sleeping)
            {
                // Holds the last frame of the lying clip: speed 0, with time set to the clip's
                // length.
                var lying = wasCollapse ? knockedOut : lieDown;
                Select(lying, 0f, false, false, lying ? lying.length : 0f);
            }
            // Smooth crossfade before the old slot is destroyed (a hard cut would pop on complex rigs).
            if (blend < 1f)
            {
                // With blendSeconds at 0.12 and 60 frames a second, a full crossfade takes about 7
                // to 8 frames.
                blend = Mathf.Min(1f, blend + Time.deltaTime / blendSeconds);
                mixer.SetInputWeight(activeSlot, blend);
                mixer.SetInputWeight(1 - activeSlot, 1f - blend);
                if (blend >= 1f && slots[1 - activeSlot].IsValid())
                {
                    graph.Disconnect(mixer, 1 - activeSlot);
                    graph.DestroyPlayable(slots[1 - activeSlot]);
                    slots[1 - activeSlot] = default;
                }
            }
            // Loop by hand so playback speed can safely change direction while the actor moves.
            if (selectedLoop && slots[activeSlot].IsValid() && selectedClip &&
                slots[activeSlot].GetTime() >= selectedClip.length)
                slots[activeSlot].SetTime(slots[activeSlot].GetTime() % selectedClip.length);
        }
        private void StartSleep(bool sleeping)
        {
            if (sleeping)
            {
                // Whether the sleep was a collapse is decided when sleep starts and is kept, so
                // that waking reverses the same clip.
                wasCollapse = player ? player.IsCollapseSleeping : actor && actor.SleepPose == SleepPoseKind.Collapse;
                if (wasCollapse)
                {
                    sleepPhase = SleepPhase.Knockout;
                    phaseEndsAt = Time.time + (knockedOut ? knockedOut.length : 0f);
                    Select(knockedOut, 1f, false, false);
                    return;
                }
                sleepPhase = SleepPhase.Sit;
                phaseEndsAt = Time.time + (standToSit ? standToSit.length : 0f);
                Select(standToSit, 1f, false, false);
                return;
            }
            if (wasCollapse)
            {
                wasCollapse = false;
                sleepPhase = SleepPhase.WakeKnockout;
                phaseEndsAt = Time.time + (knockedOut ? knockedOut.length : 0f);
                // Waking replays the falling clip in reverse, starting from its end.
                Select(knockedOut, 1f, true, false);
                return;
            }
            sleepPhase = SleepPhase.WakeLie;
            phaseEndsAt = Time.time + (lieDown ? lieDown.length : 0f);
            Select(lieDown, 1f, true, false);
        }
        private void AdvanceSleep()
        {
            // A missing clip gives a zero-length phase, which advances on the next frame.
            if (Time.time < phaseEndsAt) return;
            switch (sleepPhase)
            {
                case SleepPhase.Sit:
                    sleepPhase = SleepPhase.Lie;
                    phaseEndsAt = Time.time + (lieDown ? lieDown.length : 0f);
                    Select(lieDown, 1f, false, false);
                    break;
                case SleepPhase.Lie:
                case SleepPhase.Knockout:
                    sleepPhase = SleepPhase.Sleeping;
                    break;
                case SleepPhase.WakeLie:
                    sleepPhase = SleepPhase.WakeSit;
                    phaseEndsAt = Time.time + (standToSit ? standToSit.length : 0f);
                    Select(standToSit, 1f, true, false);
                    break;
                case SleepPhase.WakeSit:
                case SleepPhase.WakeKnockout: sleepPhase = SleepPhase.None; break;
            }
        }

        /// <summary>
        /// Priority order is: timed action, emote, crouch transition, airborne, moving, standing
        /// still.
        /// </summary>
        private void SelectPlayerClip()
        {
            // A new action sequence number starts an action only when it is a throw or a stab that
            // has a clip.
            if (observedActionSequence != player.VisualActionSequence)
            {
                observedActionSequence = player.VisualActionSequence;
                var action = player.CurrentVisualAction == PlayerVisualAction.Throw ? throwObject
                    : player.CurrentVisualAction == PlayerVisualAction.Stab ? stabbing : null;
                if (action)
                {
                    actionEndsAt = Time.time + (player.CurrentVisualAction == PlayerVisualAction.Stab ? 0.5f : 0.7f);
                    // Clearing the selection forces Select to rebuild the slot, so the same clip
                    // restarts from time 0.
                    selectedClip = null; // A repeated throw within the action window starts again.
                }
            }
            if (Time.time < actionEndsAt)
            {
                var action = player.CurrentVisualAction == PlayerVisualAction.Throw ? throwObject
                    : player.CurrentVisualAction == PlayerVisualAction.Stab ? stabbing : null;
                if (action)
                {
                    // The speed fits the whole clip into the action window, so a 1.4-second throw
                    // clip in the 0.7-second window plays at 2x.
                    Select(action, action.length /
                        (player.CurrentVisualAction == PlayerVisualAction.Stab ? 0.5f : 0.7f), false, false);
                    return;
                }
            }
            var emote = player.CurrentEmote;
            // An emote with no assigned clip falls through to locomotion.
            if (emote != PlayerEmote.None && ClipFor(emote) is var emoteClip && emoteClip)
            {
                if (observedEmote != emote || observedEmoteRevision != player.VisualEmoteRevision)
                {
                    // Each activation starts at its own offset instead of inheriting another clip's clock.
                    observedEmote = emote;
                    observedEmoteRevision = player.VisualEmoteRevision;
                    selectedClip = null;
                }
                // Emotes use a quicker blend so the transition doesn't dominate the clip.
                blendSeconds = 0.05f;
                Select(emoteClip, PlayerEmotes.PlaybackSpeed(emote), false, false, EmoteStartOffset(emote));
                // The time is set again on every frame from player.EmoteElapsed, so playback
                // follows the player's emote clock rather than the graph's own time.
                if (slots[activeSlot].IsValid())
                    slots[activeSlot].SetTime(EmoteStartOffset(emote) +
                        player.EmoteElapsed * PlayerEmotes.PlaybackSpeed(emote));
                return;
            }
            observedEmote = PlayerEmote.None;
            blendSeconds = 0.12f;
            float speed = player.VisualSpeed;
            bool crouched = player.VisualCrouching;
            // A change in crouching is only tracked while crouchToStand exists, and locomotion
            // waits until the transition ends.
            if (crouched != wasCrouching && crouchToStand)
            {
                wasCrouching = crouched;
                crouchTransitionEndsAt = Time.time + crouchToStand.length;
                // Crouching plays the stand-up clip in reverse.
                Select(crouchToStand, 1f, crouched, false);
                return;
            }
            if (Time.time < crouchTransitionEndsAt) return;

            // Walk speed is the speed ratio clamped to the range 0.35 to 2.5, so 6 against a
            // walkSpeed of 4 gives 1.5. Standing still freezes crouchedWalk at its first frame, or
            // idle at its last frame.
            if (!player.VisualGrounded && jump)
                Select(jump, 1f, false, false);
            else if (speed > 0.12f)
                Select(crouched && crouchedWalk ? crouchedWalk : walk,
                    Mathf.Clamp(speed / (crouched ? crouchSpeed : walkSpeed), 0.35f, 2.5f), false, true);
            else if (crouched && crouchedWalk) Select(crouchedWalk, 0f, false, false);
            else Select(idle, 0f, false, false, idle ? idle.length : 0f);
        }
        private void SelectActorClip()
        {
            if (actor.IsSeated != wasSeated && standToSit)
            {
                wasSeated = actor.IsSeated;
                // The fixed duration sets the playback speed, so the seating clip takes exactly
                // this many seconds in either direction, and it plays in reverse when the actor
                // stands up.
                const float standToSitSeconds = 1.4886667f;
                float speed = standToSit.length / standToSitSeconds;
                seatTransitionEndsAt = Time.time + standToSitSeconds;
                Select(standToSit, speed, !wasSeated, false);
            }
            else if (Time.time < seatTransitionEndsAt) return;
            else if (actor.IsSeated && standToSit) Select(standToSit, 0f, false, false, standToSit.length);
            else if (actor.Speed > 0.1f)
                Select(walk, Mathf.Clamp(actor.Speed / walkSpeed, 0.35f, 2.5f), false, true);
            else Select(idle, 1f, false, true, 0f);
        }
        private void Select(AnimationClip clip, float speed, bool reverse, bool loop, float startTime = 0f)
        {
            if (!clip) return;
            // A request for the same clip, direction and loop setting only retunes the speed, and
            // only when the change exceeds 0.02, so small changes in movement speed don't reset
            // the playable each frame.
            if (selectedClip == clip && selectedReverse == reverse && selectedLoop == loop)
            {
                if (slots[activeSlot].IsValid() && Mathf.Abs(selectedSpeed - speed) > 0.02f)
                {
                    selectedSpeed = speed;
                    slots[activeSlot].SetSpeed(reverse ? -speed : speed);
                }
                return;
            }
            selectedClip = clip;
            selectedSpeed = speed;
            selectedReverse = reverse;
            selectedLoop = loop;
            int target = 1 - activeSlot;
            // If the last crossfade has not finished, the slot still fading out is destroyed here
            // at once.
            if (slots[target].IsValid()) { graph.Disconnect(mixer, target); graph.DestroyPlayable(slots[target]); }
            slots[target] = AnimationClipPlayable.Create(graph, clip);
            slots[target].SetApplyFootIK(false);
            slots[target].SetApplyPlayableIK(false);
            // A reversed clip starts from its end and plays backwards.
            slots[target].SetTime(reverse ? clip.length : startTime);
            slots[target].SetSpeed(reverse ? -speed : speed);
            graph.Connect(slots[target], 0, mixer, target);
            // The new slot starts at zero weight, and Update's blend step raises it while lowering
            // the other slot.
            mixer.SetInputWeight(target, 0f);
            activeSlot = target; blend = 0f;
        }
    }
}
