/*
 * Drives a player's visuals once per frame in LateUpdate, using state pushed in through setters
 * such as SetMotionState, SetRagdolled, SetLocalPlayer and AddTrauma. LateUpdate measures the
 * frame's actual transform motion and turns it into footstep and landing events, procedural limb
 * swing and lean for bodies without an Animator, and, for the local player only, camera bob,
 * impulse dip, trauma shake, recoil spring, sprint field-of-view kick and hit-stop. Awake records
 * rest poses, and each frame ResetAnimatedPose and OffsetRotation re-pose bones from that rest, so
 * offsets never pile up across frames. Body visibility, eye-part shadow modes and player color
 * change only when their setters run. The static helpers hold the bob, shake, spring and
 * field-of-view maths and read no instance state.
 */
using Physical;
using PurrNet;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Player
{
    public sealed class PlayerPresentation : MonoBehaviour
    {
        [Header("View")]
        [SerializeField] private Transform cameraMotion;
        /// <summary>
        /// Space that ragdoll and head-follow camera targets are converted into with
        /// InverseTransformPoint; when null, those two camera modes are skipped.
        /// </summary>
        [SerializeField] private Transform cameraPivot;
        /// <summary>
        /// Multiplier applied to nearly every procedural offset below; at 0, bob and emote offsets
        /// return zero.
        /// </summary>
        [SerializeField, Range(0f, 1f)] private float motionIntensity = 0.8f;
        [SerializeField, Min(0f)] private float headBobAmplitude = 0.026f;
        /// <summary>
        /// Scales how fast the step phase advances: step grows by gait * speed * frequency per
        /// second, so at 4 m/s and full gait it gains 8.2 per second.
        /// </summary>
        [SerializeField, Min(0f)] private float headBobFrequency = 2.05f;
        /// <summary>
        /// Exponential rate toward the station anchor; at 14 and 60 fps each frame closes about 21%
        /// of the remaining gap.
        /// </summary>
        [SerializeField, Min(0f)] private float stationCameraSharpness = 14f;

        [Header("Impact")]
        [SerializeField, Min(0f)] private float cameraImpulseDip = 0.05f;
        [SerializeField, Min(0f)] private float cameraImpulsePitch = 2.4f;
        /// <summary>
        /// Decay is also scaled by max(0.2, impulse), so a large impulse falls faster than a small
        /// one.
        /// </summary>
        [SerializeField, Min(0.1f)] private float cameraImpulseDecay = 7f;
        [SerializeField, Min(0.1f)] private float maximumCameraImpulse = 2f;

        [Header("Impact shake")]
        // Trauma lost per second. Shake must always be transient: a shake that
        // never decays stops reading as feedback and just becomes the new normal.
        [Tooltip("Trauma lost per second. Shake must always be transient: "
            + "a shake that never decays stops reading as feedback and just "
            + "becomes the new normal.")]
        [SerializeField, Min(0.1f)] private float traumaDecay = 1.6f;
        [SerializeField, Min(0f)] private float maximumShakeOffset = 0.055f;
        [SerializeField, Min(0f)] private float maximumShakeRoll = 2.5f;

        [Header("Feel")]
        [Tooltip("Degrees the view widens while sprinting. Applied at runtime "
            + "only; the camera's authored FOV is untouched.")]
        [SerializeField, Min(0f)] private float sprintFovKick = 6f;
        [Tooltip("Speed, in m/s, at or above which the player counts as sprinting.")]
        [SerializeField, Min(0f)] private float sprintSpeedThreshold = 5f;
        [SerializeField, Min(0.1f)] private float fovSharpness = 6f;
        [Tooltip("Seconds the view holds still when this player's blow lands.")]
        [SerializeField, Min(0f)] private float hitStopSeconds = 0.06f;

        [Header("Bodies")]
        [SerializeField] private GameObject animatedBody;
        [SerializeField] private GameObject ragdollBody;
        [SerializeField] private Renderer headRenderer;
        /// <summary>
        /// Switched to shadows-only while eye parts are hidden, and used as the sources for the
        /// first-person mesh copies on rigged bodies.
        /// </summary>
        [SerializeField] private Renderer[] localHiddenRenderers;
        [SerializeField] private Transform ragdollPelvis;

        [Header("Animated bones")]
        [SerializeField] private Transform pelvis;
        [SerializeField] private Transform torso;
        [SerializeField] private Transform head;
        [SerializeField] private Transform leftArm;
        [SerializeField] private Transform leftLowerArm;
        [SerializeField] private Transform rightArm;
        [SerializeField] private Transform rightLowerArm;
        [SerializeField] private Transform leftLeg;
        [SerializeField] private Transform leftLowerLeg;
        [SerializeField] private Transform rightLeg;
        [SerializeField] private Transform rightLowerLeg;
        /// <summary>
        /// Index-aligned with restPositions and restRotations; null entries are skipped everywhere.
        /// </summary>
        private Transform[] animatedBones;
        private Vector3[] restPositions;
        private Quaternion[] restRotations;

        // Exact authored transform of the whole animated body instance.
        private Vector3 animatedBodyRestPosition;
        private Quaternion animatedBodyRestRotation;
        private Vector3 animatedBodyRestScale;
        private bool concealed;

        private Vector3 cameraRest;
        /// <summary>
        /// Previous frame's pose, from which LateUpdate derives this frame's velocity and yaw rate.
        /// </summary>
        private Vector3 previousPosition;
        private Quaternion previousRotation;
        private Vector3 previousLocalVelocity;
        private Vector3 smoothedLean;
        private float lookPitch;
        private float reportedSpeed;
        /// <summary>
        /// Stride phase that drives both limb swing and camera bob.
        /// </summary>
        private float step;
        /// <summary>
        /// Downward camera dip in metres, subtracted from the bob height and eased to zero at 0.24
        /// per second.
        /// </summary>
        private float landing;
        /// <summary>
        /// Smoothed turn response from yaw rate, used as torso yaw and camera roll.
        /// </summary>
        private float turnLag;

        // Completion snap (0..1, decays) for the interaction-completion feel cues.
        private float interactionCompletion;

        // Decaying camera impulse in [0, maximum], added as a brief downward
        // dip + pitch kick so impacts and damage read as feedback.
        private float impulse;

        // Decaying trauma in 0..1, squared before it moves the camera so small
        // hits whisper and large ones shout. Scaled by motionIntensity like
        // every other offset here.
        private float trauma;

        // Eased drag tension in 0..1. While fresh it holds a floor under the
        // camera shake; once it goes stale it eases back to zero.
        private float dragTension;
        /// <summary>
        /// Starting at negative infinity makes the staleness check treat tension as stale until
        /// SetDragTension first runs.
        /// </summary>
        private float dragTensionReceivedAt = float.NegativeInfinity;

        // Sampled camera recoil above the look pitch: a snapping spring.
        private float punchLookUp;
        /// <summary>
        /// Velocity of the recoil spring in degrees per second, stepped together with punchLookUp.
        /// </summary>
        private float punchLookVelocity;

        // Phase accumulator for the procedural shake; trauma scales its
        // amplitude, so at rest the offset and roll are exactly zero.
        private float shakeTime;
        private PlayerEmote currentEmote;
        private float emoteProgress;
        private bool heldItem;
        private bool grounded;
        private bool crouching;
        /// <summary>
        /// 0..1 blend toward the crouched squash, moving at 8 per second.
        /// </summary>
        private float crouchBlend;
        private bool wasGrounded;
        private bool local;
        private bool mountedView;
        private bool mountedAxeBrace;
        /// <summary>
        /// True while the seated limb pose is applied over the body; mountedBones and mountedRest
        /// are only valid while it is set.
        /// </summary>
        private bool mountedBody;
        private Transform[] mountedBones;
        private Quaternion[] mountedRest;
        /// <summary>
        /// Set by SetLocalPlayer; when false neither body is shown.
        /// </summary>
        private bool gameplayPresentation;
        private bool ragdolled;
        /// <summary>
        /// While set, the camera eases to this anchor, and gait and the sprint kick are forced off.
        /// </summary>
        private Transform stationCameraAnchor;
        private Transform emotePointArm;
        private Renderer leftArmRenderer;
        private Renderer rightArmRenderer;
        private Renderer[] colorRenderers;
        /// <summary>
        /// One block is reused for every renderer: it is read, edited and written back per
        /// renderer.
        /// </summary>
        private MaterialPropertyBlock colorBlock;
        private Color currentColor = Color.white;
        private DismembermentRegion severedRegions;

        // Whether the active body is bone-driven by a live Animator. Cached
        // because this runs every frame.
        private bool rigDriven;

        // Whether a co-located viewer hides this body's first-person parts.
        private bool hiddenForViewer;

        // Second SkinnedMeshRenderer views sharing the first-person meshes'
        // bone references, created lazily once rigged bodies hide their eye part.
        private (Renderer Source, SkinnedMeshRenderer View)[] firstPersonBody;

        // Planar distance travelled since the last step; never height, else a
        // step per jump arc.
        private float stepDistance;
        /// <summary>
        /// Largest downward local speed seen while airborne, reported on landing and cleared once
        /// grounded.
        /// </summary>
        private float airborneFall;
        private Camera viewCamera;
        private IPlayerViewPolicy viewPolicy;
        private bool viewPolicyResolved;
        /// <summary>
        /// Negative means not yet captured; the camera's first field of view becomes the base for
        /// the sprint kick.
        /// </summary>
        private float baseFieldOfView = -1f;

        // Hit-stop: while it runs the camera holds still, so the moment a blow
        // lands reads as impact. Damage is unchanged — this is purely visual.
        private float hitStopUntil;
        /// <summary>
        /// Both lookups are cached once found, for FollowsHead.
        /// </summary>
        private NetworkPlayer sleeperPlayer;
        private Transform headBone;

        /// <summary>
        /// Raised with the reported speed and whether the player is crouching.
        /// </summary>
        public event Action<float, bool> Stepped;
        /// <summary>
        /// Raised with the landing impact speed in metres per second.
        /// </summary>
        public event Action<float> Landed;
        public event Action HitConfirmed;

        public bool IsRigDriven => rigDriven;

        /// <summary>
        /// Returns the ragdoll's pelvis while ragdolled if one is assigned, otherwise the animated
        /// pelvis, which may be null.
        /// </summary>
        public Transform Pelvis => ragdolled && ragdollPelvis != null ? ragdollPelvis : pelvis;

        public bool IsRagdolled => ragdolled;

        /// <summary>
        /// Height above the ragdoll pelvis, the head, or as a fallback the root, in that order of
        /// preference.
        /// </summary>
        public Vector3 NameplatePosition
        {
            get
            {
                if (ragdolled && ragdollPelvis != null)
                    return ragdollPelvis.position + Vector3.up * 1.15f;
                if (head != null)
                    return head.position + Vector3.up * 0.42f;
                return transform.position + Vector3.up * 2.15f;
            }
        }

        public float MotionIntensity
        {
            get => motionIntensity;
            // Clamped on set; AddCameraImpulse multiplies this in at the time of the call, so
            // later changes do not rescale impulse already stored.
            set => motionIntensity = Mathf.Clamp01(value);
        }

        public DismembermentRegion SeveredRegions => severedRegions;

        public float Trauma => trauma;

        /// <summary>
        /// Current offset of the camera from its rest position, which is zero when cameraMotion is
        /// missing.
        /// </summary>
        public Vector3 ViewMotionOffset =>
            cameraMotion != null ? cameraMotion.localPosition - cameraRest : Vector3.zero;

        public Quaternion ViewMotionRotation =>
            cameraMotion != null ? cameraMotion.localRotation : Quaternion.identity;

        /// <summary>
        /// Records rest data before any frame runs; a null bone leaves a default entry that later
        /// code never reads because it skips nulls.
        /// </summary>
        private void Awake()
        {
            animatedBones = new[]
            {
                pelvis, torso, head, leftArm, leftLowerArm, rightArm, rightLowerArm,
                leftLeg, leftLowerLeg, rightLeg, rightLowerLeg
            };
            restPositions = new Vector3[animatedBones.Length];
            restRotations = new Quaternion[animatedBones.Length];
            for (int index = 0; index < animatedBones.Length; index++)
            {
                if (animatedBones[index] == null)
                    continue;
                restPositions[index] = animatedBones[index].localPosition;
                restRotations[index] = animatedBones[index].localRotation;
            }

            if (animatedBody != null)
            {
                animatedBodyRestPosition = animatedBody.transform.localPosition;
                animatedBodyRestRotation = animatedBody.transform.localRotation;
                animatedBodyRestScale = animatedBody.transform.localScale;
            }

            cameraRest = cameraMotion != null ? cameraMotion.localPosition : Vector3.zero;
            if (animatedBody != null)
                emotePointArm = animatedBody.transform.Find("EmoteLeftArm");
            if (leftArm != null)
                leftArmRenderer = leftArm.GetComponent<Renderer>();
            if (rightArm != null)
                rightArmRenderer = rightArm.GetComponent<Renderer>();

            // Renderers whose names contain "Cap" are left out of painting; inactive children are
            // included.
            var animatedRenderers = animatedBody != null
                ? Array.FindAll(animatedBody.GetComponentsInChildren<Renderer>(true), renderer => !renderer.name.Contains("Cap"))
                : Array.Empty<Renderer>();
            var ragdollRenderers = ragdollBody != null
                ? Array.FindAll(ragdollBody.GetComponentsInChildren<Renderer>(true), renderer => !renderer.name.Contains("Cap"))
                : Array.Empty<Renderer>();
            // Animated renderers come first, then ragdoll ones, in a single array.
            colorRenderers = new Renderer[animatedRenderers.Length + ragdollRenderers.Length];
            animatedRenderers.CopyTo(colorRenderers, 0);
            ragdollRenderers.CopyTo(colorRenderers, animatedRenderers.Length);
            colorBlock = new MaterialPropertyBlock();

            // Computed once here; inactive Animators count, so a body switched off at startup
            // still reads as rig-driven.
            rigDriven = animatedBody != null
                && animatedBody.GetComponentInChildren<Animator>(true) != null;
            previousPosition = transform.position;
            previousRotation = transform.rotation;
        }

        /// <summary>
        /// Maps strain to tension so 0.5 and below gives 0, 0.75 gives 0.5 and 1 or more gives 1;
        /// the unscaled timestamp keeps the shake floor alive for 0.25 s after each call.
        /// </summary>
        public void SetDragTension(float strain)
        {
            dragTension = Mathf.Clamp01((strain - 0.5f) * 2f);
            dragTensionReceivedAt = Time.unscaledTime;
        }

        // While true the camera holds the mount's stance (no bob, turn lag, or
        // stride lean) instead of the free-look eye.
        public void SetMountedView(bool value) { SetMountedView(value, false); }

        public void SetMountedView(bool value, bool axeBrace)
        {
            // Compares the effective brace (value & axeBrace), so a brace request while
            // dismounting counts as no brace and does not force a refresh.
            if (mountedView == value && mountedAxeBrace == (value & axeBrace)) return;
            mountedView = value;
            mountedAxeBrace = value & axeBrace;
            SyncFirstPersonBody();
        }

        /// <summary>
        /// Mounting looks up skeleton bones by name suffix, falls back to the serialized bones, and
        /// captures their rotations at that moment as the rest; unmounting writes those captured
        /// rotations back.
        /// </summary>
        public void SetMountedBody(bool value)
        {
            if (mountedBody == value)
                return;

            if (value)
            {
                var animator = animatedBody != null
                    ? animatedBody.GetComponentInChildren<Animator>(true)
                    : null;

                // Returns the first transform under the Animator whose name ends with ":" plus the
                // suffix, else the fallback, which may itself be null.
                Transform Find(string suffix, Transform fallback)
                {
                    if (animator != null)
                        foreach (var transform in animator.GetComponentsInChildren<Transform>(true))
                            if (transform.name.EndsWith(":" + suffix))
                                return transform;
                    return fallback;
                }

                // Order must match MountedOffsets entry for entry.
                mountedBones = new[]
                {
                    Find("LeftUpLeg", leftLeg),
                    Find("RightUpLeg", rightLeg),
                    Find("LeftLeg", leftLowerLeg),
                    Find("RightLeg", rightLowerLeg),
                    Find("Spine", torso),
                    Find("LeftArm", leftArm),
                    Find("RightArm", rightArm),
                    Find("LeftForeArm", leftLowerArm),
                    Find("RightForeArm", rightLowerArm)
                };
                mountedRest = new Quaternion[mountedBones.Length];
                for (int index = 0; index < mountedBones.Length; index++)
                    if (mountedBones[index] != null)
                        mountedRest[index] = mountedBones[index].localRotation;
            }
            else if (mountedBones != null)
            {
                // Tear-down snaps straight back to the clip.
                for (int index = 0; index < mountedBones.Length; index++)
                    if (mountedBones[index] != null)
                        mountedBones[index].localRotation = mountedRest[index];
            }

            mountedBody = value;
        }

        // Seated pose on top of the animated clip, applied after the
        // locomotion sample.
        private void ApplyMountedBody()
        {
            if (!mountedBody || ragdolled || mountedBones == null)
                return;

            for (int i = 0; i < mountedBones.Length; i++)
            {
                if (mountedBones[i] == null)
                    continue;
                // Assigns rather than accumulates: each frame the bone is set to its captured rest
                // composed with the fixed offset, whatever the clip wrote.
                mountedBones[i].localRotation = mountedRest[i] * Quaternion.Euler(MountedOffsets[i]);
            }
        }

        // Display-only knee/elbow bends (degrees) for the seated pose.
        private static readonly Vector3[] MountedOffsets =
        {
            new Vector3(-75f, 0f, -25f),   // Left thigh
            new Vector3(-75f, 0f, 25f),    // Right thigh
            new Vector3(100f, 0f, 0f),     // Left shin
            new Vector3(100f, 0f, 0f),     // Right shin
            new Vector3(15f, 0f, 0f),      // Spine
            new Vector3(-35f, 0f, -55f),   // Left arm
            new Vector3(-35f, 0f, 55f),    // Right arm
            new Vector3(-75f, 0f, 0f),     // Left forearm
            new Vector3(-75f, 0f, 0f)      // Right forearm
        };

        /// <summary>
        /// Both flags feed the body-visibility rules and the eye-part hiding, so both are refreshed
        /// here.
        /// </summary>
        public void SetLocalPlayer(bool value, bool visible)
        {
            local = value;
            gameplayPresentation = visible;
            RefreshBodyVisibility();
            ApplyEyeHiding();
        }

        public void SetHiddenForViewer(bool value)
        {
            if (hiddenForViewer == value) return;
            hiddenForViewer = value;
            ApplyEyeHiding();
        }

        /// <summary>
        /// Eye parts are hidden for the local player and for anyone marked hidden by a co-located
        /// viewer.
        /// </summary>
        private bool HidesEyeParts => local || hiddenForViewer;

        /// <summary>
        /// Shadows-only keeps the hidden parts' shadows while removing them from view; first-person
        /// copies are built once, only for rigged bodies, the first time hiding is needed.
        /// </summary>
        private void ApplyEyeHiding()
        {
            var mode = HidesEyeParts ? ShadowCastingMode.ShadowsOnly
                : ShadowCastingMode.On;
            if (headRenderer != null) headRenderer.shadowCastingMode = mode;
            if (localHiddenRenderers == null) return;
            foreach (var renderer in localHiddenRenderers)
                if (renderer != null) renderer.shadowCastingMode = mode;
            if (!rigDriven) return;
            if (HidesEyeParts && firstPersonBody == null)
            {
                firstPersonBody = BuildFirstPersonBody(localHiddenRenderers);
                // Re-collects renderers so the freshly created copies are picked up for player
                // color.
                RefreshColorRenderers();
            }
            SyncFirstPersonBody();
        }

        /// <summary>
        /// Runs every LateUpdate, so each copy follows its source's enabled state; copies show only
        /// while eye parts are hidden outside the mounted view.
        /// </summary>
        private void SyncFirstPersonBody()
        {
            if (firstPersonBody == null) return;
            foreach (var (source, view) in firstPersonBody)
                if (view != null)
                    view.enabled = HidesEyeParts && !mountedView
                        && source != null && source.enabled;
        }

        // First-person copies of rigged bodies' eye-part renderers: the full
        // mesh with every vertex the head bone dominates compacted away.
        private static (Renderer Source, SkinnedMeshRenderer View)[] BuildFirstPersonBody(Renderer[] sources)
        {
            var pairs = new List<(Renderer, SkinnedMeshRenderer)>();
            foreach (var source in sources)
            {
                if (source is not SkinnedMeshRenderer s || s.sharedMesh == null) continue;
                var mesh = HeadlessMesh(s.sharedMesh, s.bones);
                if (mesh == null) continue;
                var anchor = new GameObject(source.name + " (First Person)");
                anchor.transform.SetParent(s.transform.parent, false);
                anchor.transform.SetLocalPositionAndRotation(
                    s.transform.localPosition, s.transform.localRotation);
                anchor.transform.localScale = s.transform.localScale;
                anchor.layer = s.gameObject.layer;
                var view = anchor.AddComponent<SkinnedMeshRenderer>();
                view.sharedMesh = mesh;
                view.bones = s.bones;
                view.rootBone = s.rootBone;
                view.sharedMaterials = s.sharedMaterials;
                view.localBounds = s.localBounds;
                // The shared bounds are copied, so updating offscreen keeps the copy from being
                // culled by stale bounds.
                view.updateWhenOffscreen = true;
                // No shadows here because the source still casts them in shadows-only mode.
                view.shadowCastingMode = ShadowCastingMode.Off;
                pairs.Add((source, view));
            }
            return pairs.ToArray();
        }

        // The mesh minus every triangle touching a vertex weighted at least
        // half to a head bone (or a descendant of one), or null when nothing
        // survives or the weights do not line up.
        public static Mesh HeadlessMesh(Mesh mesh, Transform[] bones)
        {
            // A bone counts as head if it or any ancestor has a name ending in "Head".
            var headBones = new bool[bones.Length];
            for (int i = 0; i < bones.Length; i++)
                for (var bone = bones[i]; bone != null; bone = bone.parent)
                    if (bone.name.EndsWith("Head"))
                    {
                        headBones[i] = true;
                        break;
                    }

            var weights = mesh.boneWeights;
            // Returns null when the weight array does not match the vertex count, as for a mesh
            // with no skin weights.
            if (weights.Length != mesh.vertexCount) return null;
            var remove = new bool[weights.Length];
            for (int v = 0; v < weights.Length; v++)
            {
                // Sums only the weights on head bones: 0.6 on the head plus 0.4 on the neck gives
                // 0.6, so that vertex is removed; exactly 0.5 is removed too.
                float head = (headBones[weights[v].boneIndex0] ? weights[v].weight0 : 0)
                    + (headBones[weights[v].boneIndex1] ? weights[v].weight1 : 0)
                    + (headBones[weights[v].boneIndex2] ? weights[v].weight2 : 0)
                    + (headBones[weights[v].boneIndex3] ? weights[v].weight3 : 0);
                remove[v] = head >= 0.5f;
            }

            // Only triangle lists change on the instantiated mesh; vertices stay, so indices and
            // bone weights still line up.
            var result = UnityProxy.Instantiate(mesh);
            result.name = mesh.name + " Headless";
            int kept = 0;
            for (int m = 0; m < result.subMeshCount; m++)
            {
                var triangles = result.GetTriangles(m);
                var survivors = new List<int>(triangles.Length);
                // A triangle is dropped if any one of its three corners is flagged.
                for (int t = 0; t < triangles.Length; t += 3)
                    if (!remove[triangles[t]] && !remove[triangles[t + 1]]
                        && !remove[triangles[t + 2]])
                        survivors.AddRange(new[] { triangles[t], triangles[t + 1], triangles[t + 2] });
                result.SetTriangles(survivors, m);
                kept += survivors.Count;
            }

            // kept counts surviving indices across all submeshes; with none left the copy is
            // destroyed, immediately outside play mode.
            if (kept > 0) return result;
            if (Application.isPlaying) UnityProxy.Destroy(result);
            else UnityEngine.Object.DestroyImmediate(result);
            return null;
        }

        // Ragdoll state arrives after the presentation exists, so this must
        // refresh body visibility immediately.
        public void SetRagdolled(bool value)
        {
            // Entering ragdoll sets the landing dip to its 0.045 maximum and adds a 1.2 impulse,
            // scaled by motionIntensity and capped.
            ragdolled = value;
            if (value)
            {
                landing = 0.045f;
                AddCameraImpulse(1.2f);
            }
            RefreshBodyVisibility();
        }

        public void SetPlayerColor(Color color)
        {
            currentColor = color;
            RefreshColorRenderers();
        }

        public void SetDismembermentState(DismembermentRegion value)
        {
            severedRegions = value;
            RefreshColorRenderers();
        }

        // Painted renderers only: visual children such as eyes and caps keep
        // their authored local colors even while following their parent bodies.
        private void RefreshColorRenderers()
        {
            // Renderers are re-collected on each call, so renderers created after Awake, such as
            // first-person copies under a body, are painted as well.
            var animatedRenderers = animatedBody != null
                ? Array.FindAll(animatedBody.GetComponentsInChildren<Renderer>(true), renderer => !renderer.name.Contains("Cap"))
                : Array.Empty<Renderer>();
            var ragdollRenderers = ragdollBody != null
                ? Array.FindAll(ragdollBody.GetComponentsInChildren<Renderer>(true), renderer => !renderer.name.Contains("Cap"))
                : Array.Empty<Renderer>();
            colorRenderers = new Renderer[animatedRenderers.Length + ragdollRenderers.Length];
            animatedRenderers.CopyTo(colorRenderers, 0);
            ragdollRenderers.CopyTo(colorRenderers, animatedRenderers.Length);

            if (colorRenderers == null) return;
            foreach (var renderer in colorRenderers)
                if (renderer != null && TakesPlayerColor(renderer))
                {
                    // Reading the existing block first keeps other per-renderer properties; both
                    // color names are set so either shader convention takes the color.
                    renderer.GetPropertyBlock(colorBlock);
                    colorBlock.SetColor("_BaseColor", currentColor);
                    colorBlock.SetColor("_Color", currentColor);
                    renderer.SetPropertyBlock(colorBlock);
                }
        }

        // Only renderers that actually draw a character's own player color
        // (by material asset name). Anything else is left untouched rather
        // than guessed at.
        public static bool TakesPlayerColor(Renderer renderer)
        {
            // Matches exact material names; a renderer with any matching material is painted.
            foreach (var material in renderer.sharedMaterials)
                if (material != null
                    && (material.name == "DwarfCloth" || material.name == "PlayerBlockout"))
                    return true;
            return false;
        }

        public void SetStationCameraAnchor(Transform value)
        {
            stationCameraAnchor = value;
        }

        internal void PlayInteractionCompletion()
        {
            PlayInteractionCompletion(Interaction.InteractionMode.Instant);
        }

        internal void PlayInteractionCompletion(Interaction.InteractionMode mode)
        {
            // The completion snap starts at 1 and decays at 5 per second, so it lasts 0.2 s; the
            // impulse is 1 for Hold, 0.45 for Continuous and 0.6 otherwise.
            interactionCompletion = 1f;
            float strength = mode switch
            {
                Interaction.InteractionMode.Hold => 1f,
                Interaction.InteractionMode.Continuous => 0.45f,
                _ => 0.6f
            };
            AddCameraImpulse(strength);
        }

        public void AddCameraImpulse(float strength)
        {
            // Non-positive strength is ignored. With strength 1.2 and intensity 0.8 this adds
            // 0.96, and the total is capped at maximumCameraImpulse.
            if (strength <= 0f) return;
            impulse += strength * motionIntensity;
            impulse = Mathf.Min(impulse, maximumCameraImpulse);
        }

        public void AddTrauma(float amount)
        {
            // Non-positive amounts are ignored and the total is clamped to 1.
            if (amount <= 0f) return;
            trauma = Mathf.Clamp01(trauma + amount);
        }

        /// <summary>
        /// Negative input counts as no kick. A 4° kick adds 6° of recoil and 36°/s of spring
        /// velocity, clamped to [-2, 12] degrees and ±70°/s, and also adds a little trauma and
        /// impulse.
        /// </summary>
        public void AddPunchLookUp(float degrees)
        {
            float kick = Mathf.Max(0f, degrees);
            punchLookUp = Mathf.Clamp(punchLookUp + kick * 1.5f, -2f, 12f);
            punchLookVelocity = Mathf.Clamp(punchLookVelocity + kick * 9f, -70f, 70f);
            AddTrauma(0.22f);
            AddCameraImpulse(0.12f);
        }

        // Closed-form damped spring step for the recoil angle and its velocity.
        public static void SamplePunchRecovery(ref float angle, ref float velocity, float dt)
        {
            float elapsed = Mathf.Max(0f, dt);
            float decay = Mathf.Exp(-9f * elapsed);
            float cosine = Mathf.Cos(15f * elapsed);
            float sine = Mathf.Sin(15f * elapsed);
            float start = angle;
            float phase = (velocity + 9f * start) / 15f;
            angle = Mathf.Clamp(decay * (start * cosine + phase * sine), -2f, 12f);
            velocity = decay * ((-9f * start + 15f * phase) * cosine
                + (-9f * phase - 15f * start) * sine);
            if (Mathf.Abs(angle) < 0.01f && Mathf.Abs(velocity) < 0.1f)
                angle = velocity = 0f;
        }

        /// <summary>
        /// Squaring makes trauma 0.5 give a quarter of the maximum offset; the two axes use
        /// different frequencies so their motion does not line up, and depth is never shaken.
        /// </summary>
        public static Vector3 ShakeOffset(float trauma, float time, float maximumOffset)
        {
            float strength = trauma * trauma;
            return new Vector3(
                maximumOffset * strength * Mathf.Sin(time * 1.7f),
                maximumOffset * strength * Mathf.Sin(time * 2.3f),
                0f);
        }

        /// <summary>
        /// Same squared trauma as ShakeOffset, on its own frequency.
        /// </summary>
        public static float ShakeRoll(float trauma, float time, float maximumRoll)
        {
            return maximumRoll * trauma * trauma * Mathf.Sin(time * 1.1f);
        }

        /// <summary>
        /// World pose of the camera transform, or of the root when there is none; pairs with
        /// RestoreCameraWorldPose.
        /// </summary>
        public Pose CaptureCameraWorldPose()
        {
            if (cameraMotion == null)
                return new Pose(transform.position, transform.rotation);
            return new Pose(cameraMotion.position, cameraMotion.rotation);
        }

        /// <summary>
        /// Resets the velocity history and the transient offsets so the next LateUpdate does not
        /// read the restored pose as a sudden movement; trauma, recoil and drag tension are left as
        /// they are.
        /// </summary>
        public void RestoreCameraWorldPose(Pose pose)
        {
            previousPosition = transform.position;
            previousRotation = transform.rotation;
            previousLocalVelocity = Vector3.zero;
            impulse = 0f;
            smoothedLean = Vector3.zero;
            landing = 0f;
            turnLag = 0f;
            interactionCompletion = 0f;
            if (cameraMotion != null)
                cameraMotion.SetPositionAndRotation(pose.position, pose.rotation);
        }

        /// <summary>
        /// Only stores values for the next LateUpdate; negative speed becomes 0 and emote progress
        /// is clamped to 0..1.
        /// </summary>
        public void SetMotionState(float pitch, float speed, bool isGrounded, bool isCrouching,
            PlayerEmote emote, float normalizedEmoteProgress, bool hasHeldItem)
        {
            lookPitch = pitch;
            reportedSpeed = Mathf.Max(0f, speed);
            grounded = isGrounded;
            crouching = isCrouching;
            currentEmote = emote;
            emoteProgress = Mathf.Clamp01(normalizedEmoteProgress);
            heldItem = hasHeldItem;
        }

        private void LateUpdate()
        {
            SyncFirstPersonBody();
            // The floor avoids division by zero when the frame has no elapsed time.
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            Vector3 displacement = transform.position - previousPosition;
            // Velocity comes from the measured transform motion in local space; planar speed is
            // then capped by the reported speed, so a teleport does not read as fast walking.
            Vector3 localVelocity = transform.InverseTransformDirection(displacement / dt);
            float planarSpeed = Mathf.Min(new Vector2(localVelocity.x, localVelocity.z).magnitude, reportedSpeed);
            // Gait is zero when airborne, ragdolled or at a station; otherwise 2 m/s gives 0.5 and
            // 4 m/s or more gives 1.
            float gait = grounded && !ragdolled && stationCameraAnchor == null
                ? Mathf.Clamp01(planarSpeed / 4f)
                : 0f;

            if (!grounded)
                airborneFall = Mathf.Max(airborneFall, -localVelocity.y);
            // On the landing frame the dip is |vy| * 0.008 clamped to 0.018..0.045, so 4 m/s gives
            // 0.032 m. The event reports the largest of the tracked fall and this and last frame's
            // vertical speeds, so an impact already absorbed a frame earlier still registers.
            if (!wasGrounded && grounded)
            {
                landing = Mathf.Clamp(Mathf.Abs(localVelocity.y) * 0.008f, 0.018f, 0.045f);
                Landed?.Invoke(Mathf.Max(airborneFall, Mathf.Abs(localVelocity.y),
                    Mathf.Abs(previousLocalVelocity.y)));
            }
            if (grounded)
                airborneFall = 0f;
            wasGrounded = grounded;
            // Eases the dip to zero at 0.24 m/s, so the full 0.045 clears in under 0.2 s.
            landing = Mathf.MoveTowards(landing, 0f, dt * 0.24f);

            // DeltaAngle handles the 359-to-0 wrap. Turning at 180°/s targets a lag of -2.16, and
            // the target is clamped to ±2.5 and smoothed at rate 9.
            float yawRate = Mathf.DeltaAngle(previousRotation.eulerAngles.y, transform.eulerAngles.y) / dt;
            turnLag = Mathf.Lerp(turnLag, Mathf.Clamp(-yawRate * 0.012f, -2.5f, 2.5f),
                1f - Mathf.Exp(-9f * dt));
            previousPosition = transform.position;
            previousRotation = transform.rotation;

            // Order matters: procedural pose first, then the seated override, then the camera;
            // previousLocalVelocity is updated last because ApplyBodyMotion derives acceleration
            // from it.
            if (!ragdolled)
                ApplyBodyMotion(localVelocity, gait, dt);
            ApplyMountedBody();
            ApplyCameraMotion(gait, dt);
            previousLocalVelocity = localVelocity;
        }

        /// <summary>
        /// Rises linearly from 1.6 steps/s at 2.5 m/s or slower to 2.8 at 6 m/s or faster; 4 m/s
        /// gives about 2.11.
        /// </summary>
        public static float StepsPerSecond(float speed)
        {
            return Mathf.Lerp(1.6f, 2.8f, Mathf.InverseLerp(2.5f, 6f, speed));
        }

        /// <summary>
        /// Never shorter than 0.8 m: 4 m/s gives about 1.89 m, while 1 m/s would give 0.625 and is
        /// raised to 0.8.
        /// </summary>
        public static float StepLength(float speed)
        {
            return Mathf.Max(0.8f, speed / StepsPerSecond(speed));
        }

        /// <summary>
        /// Non-rigged bodies are reset to rest first so every offset below is applied from rest;
        /// crouching squashes their height to 72%.
        /// </summary>
        private void ApplyBodyMotion(Vector3 localVelocity, float gait, float dt)
        {
            if (!rigDriven)
                ResetAnimatedPose();
            crouchBlend = Mathf.MoveTowards(crouchBlend, crouching ? 1f : 0f, dt * 8f);
            if (animatedBody != null && !rigDriven)
            {
                var scale = animatedBodyRestScale;
                scale.y *= Mathf.Lerp(1f, 0.72f, crouchBlend);
                animatedBody.transform.localScale = scale;
            }

            step += gait * reportedSpeed * headBobFrequency * dt;
            float stepLength = StepLength(reportedSpeed);
            // A footstep fires each time planar distance passes a stride, and the remainder
            // carries over. Below walking gait the counter is primed to 60% of a stride, so the
            // first step after starting comes sooner: at 4 m/s after about 0.76 m.
            if (gait > 0.05f)
            {
                stepDistance += Mathf.Min(new Vector2(localVelocity.x, localVelocity.z).magnitude, reportedSpeed) * dt;
                if (stepDistance >= stepLength)
                {
                    stepDistance %= stepLength;
                    Stepped?.Invoke(reportedSpeed, crouching);
                }
            }
            else
            {
                stepDistance = stepLength * 0.6f;
            }

            // Rig-driven bodies get footsteps but no procedural limb motion; the Animator poses
            // them.
            if (rigDriven)
                return;

            // Peak swing is 26° at full gait and intensity.
            float swing = Mathf.Sin(step * Mathf.PI) * gait * 26f * motionIntensity;
            // XOR: the limp applies only when exactly one leg is severed.
            bool limping = IsMissing(DismembermentRegion.LeftLeg) ^ IsMissing(DismembermentRegion.RightLeg);
            if (limping)
                swing *= 0.45f;

            // Forward acceleration pitches the torso and sideways acceleration rolls it, clamped
            // to ±7° and ±8° and then smoothed at rate 11.
            Vector3 acceleration = (localVelocity - previousLocalVelocity) / dt;
            Vector3 lean = new Vector3(
                Mathf.Clamp(-acceleration.z * 0.09f, -7f, 7f),
                0f,
                Mathf.Clamp(-acceleration.x * 0.11f, -8f, 8f)) * motionIntensity;
            smoothedLean = Vector3.Lerp(smoothedLean, lean, 1f - Mathf.Exp(-11f * dt));

            OffsetRotation(pelvis, Quaternion.Euler(0f, 0f, -smoothedLean.z * 0.35f));
            // The limp tilts the pelvis 5° to one side or the other depending on which leg is
            // gone, scaled by intensity.
            if (limping)
                OffsetRotation(pelvis, Quaternion.Euler(0f, 0f,
                    (IsMissing(DismembermentRegion.LeftLeg) ? -5f : 5f) * motionIntensity));
            OffsetRotation(torso, Quaternion.Euler(smoothedLean.x + lookPitch * 0.08f,
                turnLag * motionIntensity, smoothedLean.z));
            // The legs swing in opposite phase, and each shin bends only while its leg is swung
            // back.
            OffsetRotation(leftLeg, Quaternion.Euler(swing, 0f, 0f));
            OffsetRotation(leftLowerLeg, Quaternion.Euler(Mathf.Max(0f, -swing) * 0.35f, 0f, 0f));
            OffsetRotation(rightLeg, Quaternion.Euler(-swing, 0f, 0f));
            OffsetRotation(rightLowerLeg, Quaternion.Euler(Mathf.Max(0f, swing) * 0.35f, 0f, 0f));
            // Arms counter-swing at 65% of the leg swing and splay ±18° outward while holding an
            // item.
            OffsetRotation(leftArm, Quaternion.Euler(-swing * 0.65f, 0f, heldItem ? -18f : 0f));
            OffsetRotation(leftLowerArm, Quaternion.Euler(-8f * gait, 0f, 0f));
            OffsetRotation(rightArm, Quaternion.Euler(swing * 0.65f, 0f, heldItem ? 18f : 0f));
            OffsetRotation(rightLowerArm, Quaternion.Euler(-8f * gait, 0f, 0f));

            // The pointing arm pitches with the view, so looking at -20° adds 13°, clamped to
            // ±38°.
            if (currentEmote == PlayerEmote.Point && emotePointArm != null)
                emotePointArm.localRotation *= Quaternion.Euler(
                    Mathf.Clamp(-lookPitch * 0.65f, -38f, 38f), 0f, 0f);

            // Arms only cast shadows while the eye parts are hidden outside the mounted view.
            var armShadows = HidesEyeParts && !mountedView
                ? ShadowCastingMode.ShadowsOnly
                : ShadowCastingMode.On;
            if (leftArmRenderer != null)
                leftArmRenderer.shadowCastingMode = armShadows;
            if (rightArmRenderer != null)
                rightArmRenderer.shadowCastingMode = armShadows;
        }

        /// <summary>
        /// Uses unscaled time and only ever extends the hold, so overlapping hits never shorten it.
        /// </summary>
        public void ConfirmHit()
        {
            hitStopUntil = Mathf.Max(hitStopUntil, Time.unscaledTime + hitStopSeconds);
            AddTrauma(0.2f);
            HitConfirmed?.Invoke();
        }

        /// <summary>
        /// The camera, base field of view and view policy are each looked up once; the policy may
        /// replace the sprint target, which is then clamped to 10..120° and eased at fovSharpness.
        /// </summary>
        private void UpdateFieldOfView(float dt)
        {
            if (viewCamera == null && cameraMotion != null)
                viewCamera = cameraMotion.GetComponentInChildren<Camera>(true);
            if (viewCamera == null)
                return;
            if (baseFieldOfView < 0f)
                baseFieldOfView = viewCamera.fieldOfView;

            float target = SprintFieldOfView(baseFieldOfView, reportedSpeed, sprintSpeedThreshold,
                grounded && !crouching && !ragdolled && stationCameraAnchor == null, sprintFovKick);
            if (!viewPolicyResolved)
            {
                viewPolicy = GetComponent<IPlayerViewPolicy>();
                viewPolicyResolved = true;
            }
            if (viewPolicy != null)
                target = Mathf.Clamp(viewPolicy.FieldOfView(target), 10f, 120f);
            viewCamera.fieldOfView = Mathf.Lerp(viewCamera.fieldOfView, target,
                1f - Mathf.Exp(-fovSharpness * dt));
        }

        /// <summary>
        /// Written as !(speed &gt;= threshold) so a NaN speed counts as not sprinting; a negative
        /// kick counts as none.
        /// </summary>
        public static float SprintFieldOfView(float baseFieldOfView, float speed, float sprintThreshold, bool canKick, float kick)
        {
            if (!canKick || !(speed >= sprintThreshold))
                return baseFieldOfView;
            return baseFieldOfView + Mathf.Max(0f, kick);
        }

        /// <summary>
        /// The recoil spring steps for every player, but decays, shake and all camera writes happen
        /// only for the local player with a camera transform.
        /// </summary>
        private void ApplyCameraMotion(float gait, float dt)
        {
            SamplePunchRecovery(ref punchLookUp, ref punchLookVelocity, dt);
            if (!local || cameraMotion == null)
                return;

            interactionCompletion = Mathf.MoveTowards(interactionCompletion, 0f, dt * 5f);
            // The rate scales with impulse: at 2 it drains at 14 per second, and near zero at the
            // 1.4 floor.
            impulse = Mathf.MoveTowards(impulse, 0f, dt * cameraImpulseDecay * Mathf.Max(0.2f, impulse));
            trauma = Mathf.Max(0f, trauma - traumaDecay * dt);
            // Tension holds while updates keep arriving within 0.25 s, then eases out at 5 per
            // second.
            if (Time.unscaledTime - dragTensionReceivedAt > 0.25f)
                dragTension = Mathf.MoveTowards(dragTension, 0f, dt * 5f);
            // Drag keeps a shake floor: tension 0.5 gives 0.21 even with no trauma.
            float shake = Mathf.Max(trauma,
                dragTension > 0f ? Mathf.Lerp(0.12f, 0.3f, dragTension) : 0f);
            if (shake > 0f)
                shakeTime += dt * 26f;

            UpdateFieldOfView(dt);
            // Hit-stop returns after the decays and field-of-view update, so timers keep running
            // while the camera transform stays frozen.
            if (Time.unscaledTime < hitStopUntil)
                return;

            if (stationCameraAnchor != null)
            {
                float blend = 1f - Mathf.Exp(-stationCameraSharpness * dt);
                cameraMotion.SetPositionAndRotation(
                    Vector3.Lerp(cameraMotion.position, stationCameraAnchor.position, blend),
                    Quaternion.Slerp(cameraMotion.rotation, stationCameraAnchor.rotation, blend));
                return;
            }

            Vector3 targetPosition;
            Quaternion targetRotation;
            // The axe brace pulls the eye 0.1 m back and 0.035 m up and pitches it up by 10°.
            if (mountedView)
            {
                targetPosition = cameraRest + (mountedAxeBrace
                    ? Vector3.back * 0.1f + Vector3.up * 0.035f
                    : Vector3.zero);
                targetRotation = mountedAxeBrace ? Quaternion.Euler(-10f, 0f, 0f) : Quaternion.identity;
            }
            else if (FollowsHead(out var headPosition, out var headRotation))
            {
                targetPosition = headPosition;
                targetRotation = headRotation;
            }
            else if (ragdolled && ragdollPelvis != null && cameraPivot != null)
            {
                targetPosition = cameraPivot.InverseTransformPoint(
                    ragdollPelvis.position + Vector3.up * (rigDriven ? 0.28f : 0.35f));
                targetRotation = Quaternion.Euler(
                    Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(impulse)) * cameraImpulsePitch, 0f, 0f);
            }
            else
            {
                Pose emoteOffset = CalculateEmoteCameraOffset(currentEmote, emoteProgress, motionIntensity);
                float completion = Mathf.SmoothStep(0f, 1f, interactionCompletion) * motionIntensity;
                targetPosition = cameraRest
                    + CalculateBob(step, gait, headBobAmplitude, landing, motionIntensity)
                    + emoteOffset.position
                    + Vector3.down * (completion * 0.006f);
                float kick = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(impulse));
                targetPosition += Vector3.down * (kick * cameraImpulseDip);
                targetRotation = Quaternion.Euler(emoteOffset.rotation.eulerAngles + new Vector3(
                    completion * 0.35f + kick * cameraImpulsePitch,
                    turnLag * 0.35f * motionIntensity,
                    (Mathf.Cos(step * Mathf.PI * 0.5f) * gait * 0.65f + turnLag) * motionIntensity));
            }

            // At 60 fps each frame covers about 26% of the gap to the target.
            float follow = 1f - Mathf.Exp(-18f * dt);
            cameraMotion.localPosition = Vector3.Lerp(cameraMotion.localPosition, targetPosition, follow);
            // Recoil goes into the target before smoothing, and its negative pitch tilts the view
            // upward.
            targetRotation *= Quaternion.Euler(-punchLookUp, 0f, 0f);
            cameraMotion.localRotation = Quaternion.Slerp(cameraMotion.localRotation, targetRotation, follow);

            // Shake is added after smoothing so it is not filtered out.
            if (shake <= 0f)
                return;
            cameraMotion.localPosition += ShakeOffset(shake, shakeTime, maximumShakeOffset) * motionIntensity;
            cameraMotion.localRotation *= Quaternion.Euler(0f, 0f,
                ShakeRoll(shake, shakeTime, maximumShakeRoll) * motionIntensity);
        }

        // While the player sleeps off a collapse (or is waking or recovering),
        // rigged bodies carry the camera on the head bone.
        private bool FollowsHead(out Vector3 localTarget, out Quaternion localRotation)
        {
            localTarget = default;
            localRotation = Quaternion.identity;
            if (!rigDriven || cameraPivot == null)
                return false;

            if (sleeperPlayer == null)
                sleeperPlayer = GetComponent<NetworkPlayer>();
            var ragdoll = GetComponent<NetworkRagdoll>();
            if (sleeperPlayer == null
                || !sleeperPlayer.IsCollapseSleeping && !sleeperPlayer.IsWakingFromCollapse
                    && (ragdoll == null || !ragdoll.IsRecovering))
                return false;

            if (headBone == null && animatedBody != null)
            {
                foreach (var bone in animatedBody.GetComponentsInChildren<Transform>(true))
                {
                    if (bone.name == "mixamorig:Head")
                    {
                        headBone = bone;
                        break;
                    }
                }
            }
            if (headBone == null)
                return false;

            Vector3 up = headBone.rotation * Vector3.up;
            Vector3 forward = headBone.rotation * Vector3.forward;
            Vector3 eye = headBone.position + up * 0.12f + forward * 0.08f;
            localTarget = cameraPivot.InverseTransformPoint(eye);
            Quaternion look = Quaternion.LookRotation(forward, up);
            localRotation = Quaternion.Slerp(Quaternion.identity,
                Quaternion.Inverse(cameraPivot.rotation) * look, 0.6f);
            return true;
        }

        /// <summary>
        /// The vertical bounce repeats every phase unit and the sideways sway every four, at 38% of
        /// the amplitude. The landing dip ignores gait. Phase 0.5 at full gait, amplitude 0.026 and
        /// intensity 0.8 gives about (0.0056, 0.0208).
        /// </summary>
        public static Vector3 CalculateBob(float phase, float gait, float amplitude, float landingDip, float intensity)
        {
            intensity = Mathf.Clamp01(intensity);
            gait = Mathf.Clamp01(gait);
            if (intensity <= 0f)
                return Vector3.zero;
            var bob = new Vector3(
                Mathf.Cos(phase * Mathf.PI * 0.5f) * amplitude * 0.38f,
                Mathf.Abs(Mathf.Sin(phase * Mathf.PI)) * amplitude,
                0f) * gait;
            bob.y -= landingDip;
            return bob * intensity;
        }

        /// <summary>
        /// Zero for no emote, zero intensity, or progress at either end. The envelope eases in over
        /// the first 15% and out over the last 20%: progress 0.05 gives 0.26.
        /// </summary>
        public static Pose CalculateEmoteCameraOffset(PlayerEmote emote, float progress, float intensity)
        {
            intensity = Mathf.Clamp01(intensity);
            progress = Mathf.Clamp01(progress);
            if (emote == PlayerEmote.None || intensity <= 0f || progress <= 0f || progress >= 1f)
                return new Pose(Vector3.zero, Quaternion.identity);

            float envelope = Mathf.SmoothStep(0f, 1f, Mathf.Min(progress / 0.15f, (1f - progress) / 0.2f));
            Vector3 position;
            Vector3 euler;
            switch (emote)
            {
                case PlayerEmote.Wave:
                {
                    float sway = Mathf.Sin(progress * Mathf.PI * 4f) * envelope;
                    position = new Vector3(sway * 0.012f, 0f, 0f);
                    euler = new Vector3(0f, 0f, -sway * 0.7f);
                    break;
                }
                case PlayerEmote.Cheer:
                {
                    float lift = Mathf.Sin(progress * Mathf.PI) * envelope;
                    position = new Vector3(0f, lift * 0.018f, 0f);
                    euler = new Vector3(-lift * 0.45f, 0f, 0f);
                    break;
                }
                case PlayerEmote.Point:
                    position = new Vector3(0.01f, 0f, 0.018f) * envelope;
                    euler = new Vector3(-0.35f, 0.45f, -0.45f) * envelope;
                    break;
                case PlayerEmote.Dance:
                {
                    float groove = Mathf.Sin(progress * Mathf.PI * 6f) * envelope;
                    position = new Vector3(groove * 0.014f, Mathf.Abs(groove) * 0.004f, 0f);
                    euler = new Vector3(0f, groove * 0.35f, -groove * 0.9f);
                    break;
                }
                default:
                    return new Pose(Vector3.zero, Quaternion.identity);
            }
            return new Pose(position * intensity, Quaternion.Euler(euler * intensity));
        }

        /// <summary>
        /// Restores the body root and every animated bone to the values captured in Awake.
        /// </summary>
        private void ResetAnimatedPose()
        {
            if (animatedBody != null)
            {
                animatedBody.transform.localPosition = animatedBodyRestPosition;
                animatedBody.transform.localRotation = animatedBodyRestRotation;
                animatedBody.transform.localScale = animatedBodyRestScale;
            }
            for (int index = 0; index < animatedBones.Length; index++)
            {
                if (animatedBones[index] == null)
                    continue;
                animatedBones[index].localPosition = restPositions[index];
                animatedBones[index].localRotation = restRotations[index];
            }
        }

        /// <summary>
        /// Sets the bone absolutely to its rest rotation times the offset, so a second call on the
        /// same bone replaces the first; transforms not among animatedBones are ignored.
        /// </summary>
        private void OffsetRotation(Transform target, Quaternion offset)
        {
            if (target == null)
                return;
            for (int index = 0; index < animatedBones.Length; index++)
            {
                if (animatedBones[index] == target)
                {
                    target.localRotation = restRotations[index] * offset;
                    return;
                }
            }
        }

        public void SetConcealed(bool value)
        {
            if (concealed == value)
                return;
            concealed = value;
            RefreshBodyVisibility();
        }

        /// <summary>
        /// The animated body treats a rig-driven body as not ragdolled, so it stays shown during
        /// ragdoll alongside the ragdoll body.
        /// </summary>
        private void RefreshBodyVisibility()
        {
            if (animatedBody != null)
                animatedBody.SetActive(ShowsBody(gameplayPresentation, ragdolled && !rigDriven, concealed, false));
            if (ragdollBody != null)
                ragdollBody.SetActive(ShowsBody(gameplayPresentation, ragdolled, concealed, true));
        }

        /// <summary>
        /// A body shows only in gameplay, when not concealed, and when its kind matches the ragdoll
        /// state.
        /// </summary>
        public static bool ShowsBody(bool gameplayPresentation, bool ragdolled, bool concealed, bool isRagdollBody)
        {
            return gameplayPresentation && !concealed && ragdolled == isRagdollBody;
        }

        /// <summary>
        /// True if any bit of the given region is among the severed flags.
        /// </summary>
        private bool IsMissing(DismembermentRegion region)
        {
            return (severedRegions & region) != 0;
        }
    }
}
