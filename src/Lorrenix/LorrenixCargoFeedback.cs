/*
 * Drives the local presentation of one piece of cargo. Each LateUpdate checks that the cargo is
 * active (accepted, intact, undelivered, session not transitioning) and within 64 units of the
 * local view camera. It then animates an ostrich rig, draws ropes to the hands dragging it, and
 * runs sparks and a looping sound for a burning fuse. AnimateBird offsets from the rest pose
 * captured in Awake, and OnDisable restores that pose. Ropes and the spark system are created the
 * first time they are needed and reused afterwards.
 */
using Interaction;
using Mosaic.Audios.Runtime.Core.Handles.Abstractions;
using Mosaic.Audios.Runtime.Core.Requests.Abstractions;
using Mosaic.Audios.Runtime;
using Physical;
using Player;
using PurrNet;
using UnityEngine;

namespace Lorrenix
{
    public sealed class LorrenixCargoFeedback : MonoBehaviour
    {
        public Transform bodyVisual;
        public Transform headVisual;
        public Transform leftLeg;
        public Transform rightLeg;
        public Material sparkMaterial;
        public AudioClip fuseClip;
        /// <summary>
        /// Each of these is fetched from the same GameObject in Awake and may be absent, so
        /// LateUpdate runs only the effects whose component exists.
        /// </summary>
        LorrenixCargo cargo; PhysicalItem item; LorrenixOstrich animal; LorrenixExplosiveCargo explosive;
        /// <summary>
        /// The rest pose is the base that the animation offsets from. previousPoint, previousShip
        /// and tracked hold last frame's position so a speed can be estimated.
        /// </summary>
        Vector3 bodyRest, previousPoint; Quaternion headRest, leftRest, rightRest; bool tracked; LorrenixShip previousShip;
        /// <summary>
        /// There are only two rope slots, so at most two holders get a rope. gait is a running
        /// phase in radians and walk is a 0..1 blend between idle and full stride.
        /// </summary>
        readonly LineRenderer[] leashes = new LineRenderer[2]; float gait, walk; ParticleSystem sparks; IAudioHandle fuseAudio;

        /// <summary>
        /// Only true when all four rig transforms are assigned. Otherwise AnimateBird returns at
        /// once.
        /// </summary>
        public bool BirdBindingsValid => bodyVisual && headVisual && leftLeg && rightLeg;
        public bool LeashVisible => leashes[0] && leashes[0].enabled;
        public bool FuseVisible => sparks && sparks.isPlaying;

        void Awake()
        {
            cargo = GetComponent<LorrenixCargo>(); item = GetComponent<PhysicalItem>(); animal = GetComponent<LorrenixOstrich>(); explosive = GetComponent<LorrenixExplosiveCargo>();
            if (bodyVisual) bodyRest = bodyVisual.localPosition; if (headVisual) headRest = headVisual.localRotation;
            if (leftLeg) leftRest = leftLeg.localRotation; if (rightLeg) rightRest = rightLeg.localRotation;
        }
        void LateUpdate()
        {
            LorrenixSessionState session = LorrenixSessionState.Current; bool active = session && cargo && cargo.accepted.value && cargo.integrity.value > 0f && !cargo.Delivered && !session.IsTransitioning;
            // Squared distance is compared with 64*64 = 4096, so no square root is taken. Beyond
            // 64 units everything eases back to rest and ropes and fuse switch off.
            Camera camera = NetworkPlayer.LocalViewCamera; bool visible = active && camera && (camera.transform.position - transform.position).sqrMagnitude < 64f * 64f;
            if (animal) { AnimateBird(visible, session ? session.ship : null); DrawLeashes(visible); }
            if (explosive) UpdateFuse(visible && explosive.fuseEnds.value > 0d);
        }
        void AnimateBird(bool visible, LorrenixShip ship)
        {
            if (!BirdBindingsValid) return;
            // Inside a ship the position is taken in ship space, so the ship's own motion does not
            // read as walking.
            Vector3 local = ship && ship.Contains(transform.position) ? ship.transform.InverseTransformPoint(transform.position) : transform.position;
            LorrenixShip frame = ship && ship.Contains(transform.position) ? ship : null;
            // Speed counts only if the previous frame was tracked in the same frame of reference.
            // Otherwise it is 0, which avoids a jump when switching between world and ship space.
            // Delta time is floored at 0.001 so it never divides by zero.
            float horizontal = tracked && previousShip == frame ? (local - previousPoint).magnitude / Mathf.Max(.001f, Time.deltaTime) : 0;
            // tracked follows visible, so the first visible frame after a hidden one always yields
            // zero speed.
            previousPoint = local; previousShip = frame; tracked = visible;
            // Speed of 0.75 per second gives a target of 0.5, and 1.5 or more gives 1. The blend
            // moves 5 per second, so going from 0 to 1 takes 0.2 s.
            walk = Mathf.MoveTowards(walk, visible ? Mathf.Clamp01(horizontal / 1.5f) : 0, Time.deltaTime * 5);
            // The phase advances at 3 rad/s when idle and at 10 rad/s at full walk.
            gait += Time.deltaTime * (3 + walk * 7);
            // The legs get opposite signs, so they swing against each other by up to 28 degrees.
            float step = Mathf.Sin(gait) * walk * 28;
            leftLeg.localRotation = leftRest * Quaternion.Euler(step, 0, 0);
            rightLeg.localRotation = rightRest * Quaternion.Euler(-step, 0, 0);
            // Abs of the sine makes the body only rise, peaking at 0.035 at full walk, twice per
            // gait cycle.
            bodyVisual.localPosition = bodyRest + Vector3.up * (visible ? Mathf.Abs(Mathf.Sin(gait)) * .035f * walk : 0);
            // The head nods by ±10 degrees only while the cleat value is non-negative, and it nods
            // faster as agitation rises.
            float leash = visible && cargo.cleat.value >= 0 ? Mathf.Sin(Time.time * (5 + animal.agitation.value * 3)) * 10 : 0;
            headVisual.localRotation = headRest * Quaternion.Euler(leash, visible ? Mathf.Sin(Time.time * 1.7f) * animal.agitation.value * 14 : 0, 0);
        }
        void DrawLeashes(bool visible)
        {
            int count = 0;
            if (visible && item && item.State == PhysicalItemState.Dragged)
                foreach (NetworkPlayer player in NetworkPlayer.LivePlayers)
                {
                    if (count >= leashes.Length) break;
                    InteractionController controller = player ? player.GetComponent<InteractionController>() : null;
                    if (!controller || !item.IsHeldBy(controller)) continue;
                    // The rope is created on first use as a child of the cargo, with 8 world-space
                    // points.
                    LineRenderer line = leashes[count]; if (!line) { var leash = new GameObject("Ostrich leash"); leash.transform.SetParent(transform, false); line = leash.AddComponent<LineRenderer>(); line.sharedMaterial = LorrenixPresentation.RopeMaterial; line.useWorldSpace = true; line.positionCount = 8; line.widthMultiplier = .025f; line.startColor = line.endColor = new Color(.73f, .55f, .32f); line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; line.receiveShadows = false; leashes[count] = line; }
                    line.enabled = true;
                    Vector3 start = controller.HandHoldPosition, end = transform.TransformPoint(new Vector3(0, .65f, .2f));
                    // Sag is 8% of the span, capped at 0.18. A 1-unit span gives 0.08, and spans
                    // past 2.25 units hit the cap.
                    float droop = Mathf.Min(.18f, Vector3.Distance(start, end) * .08f);
                    // sin(t·π) is zero at both ends, so the rope stays attached to hand and cargo
                    // and sags most near the middle.
                    for (int i = 0; i < 8; i++) { float t = i / 7f; line.SetPosition(i, Vector3.Lerp(start, end, t) + Vector3.down * (Mathf.Sin(t * Mathf.PI) * droop)); }
                    count++;
                }
            // Any slot not used this frame is hidden, including when nobody holds the cargo.
            for (; count < leashes.Length; count++) if (leashes[count]) leashes[count].enabled = false;
        }
        void UpdateFuse(bool burning)
        {
            if (burning && !sparks)
            {
                var fire = new GameObject("Gunpowder fuse sparks"); fire.transform.SetParent(transform, false); fire.transform.localPosition = new Vector3(0, .4f, 0);
                // The system is stopped right after creation, so playback is decided only by the
                // toggle below.
                sparks = fire.AddComponent<ParticleSystem>(); sparks.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = sparks.main; main.loop = true; main.playOnAwake = false; main.maxParticles = 32; main.startLifetime = .25f; main.startSpeed = .45f; main.startSize = .035f; main.startColor = new Color(1, .7f, .16f); main.gravityModifier = .5f;
                var emission = sparks.emission; emission.rateOverTime = 24;
                ParticleSystemRenderer renderer = fire.GetComponent<ParticleSystemRenderer>(); renderer.sharedMaterial = sparkMaterial; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            if (sparks) { if (burning && !sparks.isPlaying) sparks.Play(); else if (!burning && sparks.isPlaying) sparks.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); }
            // A new looping sound starts whenever there is no active handle. 10^-1.2 is about
            // 0.063.
            if (burning && (fuseAudio == null || !fuseAudio.IsActive) && fuseClip && AudioSystem.Service != null)
                fuseAudio = AudioSystem.Service.Play(new AudioRequest { Key = "Lorrenix/CargoFuse", ChannelKey = "SFX", Clip = fuseClip, SourceData = new AudioSourceData { Loop = true, Position = transform.position, SpatialBlend = 1, MinDistance = 1, MaxDistance = 15, DopplerLevel = 0, BaseVolume = Mathf.Pow(10, -1.2f) } });
            // The sound's position is set only when it starts, so while burning the source is
            // moved to follow the cargo each frame.
            if (fuseAudio != null && fuseAudio.IsActive) { if (!burning) fuseAudio.Stop(); else if (fuseAudio.Emitter?.AudioSource) fuseAudio.Emitter.AudioSource.transform.position = transform.position; }
        }
        void OnDisable()
        {
            // Turns off every effect and clears tracked, so no speed is computed across the
            // disabled gap. It then puts the rig back in its rest pose.
            if (fuseAudio != null && fuseAudio.IsActive) fuseAudio.Stop(); if (sparks) sparks.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            for (int i = 0; i < leashes.Length; i++) if (leashes[i]) leashes[i].enabled = false; tracked = false;
            if (bodyVisual) bodyVisual.localPosition = bodyRest; if (headVisual) headVisual.localRotation = headRest;
            if (leftLeg) leftLeg.localRotation = leftRest; if (rightLeg) rightLeg.localRotation = rightRest;
        }
    }
}
