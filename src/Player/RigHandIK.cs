using System.Collections.Generic;
using DwarfInn;
using Interaction;
using Mosaic.Feather.Kit;
using Mosaic.Input;
using Physical;
using UnityEngine;

namespace Player
{
    /// <summary>
    /// Holds the right hand with two-bone IK so a held item is gripped rather than balanced on the
    /// fingers. Everything is solved against one point: where the palm is when the hand shuts.
    ///
    /// <para>The item's own axes are measured from its mesh bounds. The pose it declares picks
    /// the direction its length is aimed in, and its flat face is turned towards the palm.</para>
    ///
    /// <para><see cref="LateUpdate"/> runs after the animator has posed the body.</para>
    /// </summary>
    [DefaultExecutionOrder(10000)]
    public sealed class RigHandIK : MonoBehaviour
    {
        /// <summary>Seconds to reach for, or let go of, a held item.</summary>
        [Tooltip("Seconds to reach for, or let go of, a held item.")]
        [SerializeField, Min(0.01f)] float blendSeconds = 0.18f;

        /// <summary>Where the elbow falls, from the shoulder in the body's space: out, down and back.</summary>
        [Tooltip("Where the elbow falls, from the shoulder in the body's space: out, down and back.")]
        [SerializeField] Vector3 elbowHint = new Vector3(0.5f, -0.6f, -0.35f);

        /// <summary>Where the palm sits for everyone else watching, from the shoulder in the body's space.</summary>
        [Tooltip("Where the palm sits for everyone else watching, from the shoulder in the body's space.")]
        [SerializeField] Vector3 carryFromShoulder = new Vector3(0.08f, -0.26f, 0.28f);

        /// <summary>How much of the look pitch the carried item follows for everyone else, 0 to 1.</summary>
        [Tooltip("How much of the look pitch the carried item follows for everyone else, 0 to 1.")]
        [SerializeField, Range(0f, 1f)] float pitchFollow = 0.35f;

        /// <summary>
        /// Allowed range is 1 to 2; only the locally controlled first-person view is ever drawn
        /// stretched.
        /// </summary>
        [Tooltip("Longest your own first-person arm may be drawn, as a multiple of its real length.")]
        [SerializeField, Range(1f, 2f)] float maximumViewStretch = 1.6f;

        /// <summary>How far each finger joint closes around the grip.</summary>
        [Tooltip("How far each finger joint closes around the grip.")]
        [SerializeField, Range(0f, 90f)] float fingerCurl = 58f;

        /// <summary>
        /// Only matters on the locally controlled player, where it swaps the first-person hold for
        /// the third-person one.
        /// </summary>
        [Tooltip("Draw your own hold the way everyone else sees it, to check the third-person carry.")]
        [SerializeField] bool previewOthersView;

        public bool PreviewOthersView { get => previewOthersView; set => previewOthersView = value; }

        [SerializeField] Transform upperArm;
        [SerializeField] Transform lowerArm;
        [SerializeField] Transform hand;

        /// <summary>
        /// Looked up in parents at Awake; without an interaction controller LateUpdate never runs
        /// the hold.
        /// </summary>
        InteractionController interactions;
        NetworkPlayer player;
        PlayerPresentation presentation;
        RigClipAnimator clips;
        float weight;

        /// <summary>
        /// Bind-pose local offsets of the forearm and hand, captured once so stretching always
        /// scales from the rest length and never compounds.
        /// </summary>
        Vector3 restLowerArm;
        Vector3 restHand;

        /// <summary>
        /// Hand-bone-space directions measured once from the finger bones at Awake, so later
        /// animation does not change the frame.
        /// </summary>
        Vector3 fingersLocal;
        Vector3 palmLocal;
        float handLength;
        Transform thumb;

        /// <summary>
        /// Cache key for the measured item axes; they are re-measured only when a different item is
        /// seated.
        /// </summary>
        PhysicalItem axesFor;
        Vector3 itemLength;
        Vector3 itemFlat;
        Vector3 itemGrip;

        readonly List<Transform[]> fingerChains = new List<Transform[]>();

        void Awake()
        {
            interactions = GetComponentInParent<InteractionController>();
            player = GetComponentInParent<NetworkPlayer>();
            presentation = GetComponentInParent<PlayerPresentation>();
            clips = GetComponent<RigClipAnimator>();

            // Fields left empty in the inspector are found by their mixamo bone names, and the
            // component stays idle if any arm bone is missing.
            if (!upperArm) { upperArm = Bone("RightArm"); }
            if (!lowerArm) { lowerArm = Bone("RightForeArm"); }
            if (!hand) { hand = Bone("RightHand"); }
            // Returning here keeps the rest offsets and finger chains empty; LateUpdate checks the
            // same bones and does nothing.
            if (!upperArm || !lowerArm || !hand) { return; }

            restLowerArm = lowerArm.localPosition;
            restHand = hand.localPosition;

            string[] finger = { "Index", "Middle", "Ring", "Pinky" };
            for (int f = 0; f < finger.Length; f++)
            {
                Transform[] joint =
                {
                    Bone("RightHand" + finger[f] + "1"),
                    Bone("RightHand" + finger[f] + "2"),
                    Bone("RightHand" + finger[f] + "3")
                };
                // A finger is curled only when all three of its joints exist; a partial chain is
                // skipped.
                if (joint[0] && joint[1] && joint[2]) { fingerChains.Add(joint); }
            }

            thumb = Bone("RightHandThumb2");
            ResolveHandFrame();
        }

        Transform Bone(string name)
        {
            // Walks the whole hierarchy, inactive bones included, on every call; it runs only from
            // Awake.
            Transform[] found = GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < found.Length; i++)
            {
                if (found[i].name == "mixamorig:" + name) { return found[i]; }
            }
            return null;
        }

        void ResolveHandFrame()
        {
            Transform middle = Bone("RightHandMiddle1");
            Transform index = Bone("RightHandIndex1");
            Transform pinky = Bone("RightHandPinky1");
            if (!middle || !index || !pinky)
            {
                // Without the finger bones the hand frame falls back to fixed axes and a 0.08
                // length.
                fingersLocal = Vector3.up;
                palmLocal = Vector3.forward;
                handLength = 0.08f;
                return;
            }

            Quaternion toLocal = Quaternion.Inverse(hand.rotation);
            Vector3 fingers = middle.position - hand.position;
            handLength = fingers.magnitude;

            Vector3 across = index.position - pinky.position;
            // Palm normal from the finger direction crossed with the index-to-pinky line; its sign
            // depends on which hand and winding.
            Vector3 palm = Vector3.Cross(fingers, across).normalized;
            // The thumb sits on the palm side, so a normal pointing away from it is flipped.
            if (thumb && Vector3.Dot(thumb.position - hand.position, palm) < 0f) { palm = -palm; }

            fingersLocal = toLocal * fingers.normalized;
            palmLocal = toLocal * palm;
        }

        void LateUpdate()
        {
            if (!upperArm || !lowerArm || !hand || !interactions) { return; }

            PhysicalItem item = interactions.HeldItem;
            // During an emote the IK lets go at once rather than blending, and the arm keeps its
            // current stretch.
            if (player && player.CurrentEmote != PlayerEmote.None)
            {
                weight = 0f;
                return;
            }
            // Boxing gloves and stab grips keep the animated hand; the weight is dropped and the
            // arm reset to its real length.
            if (item && item.GetComponent<BoxingGloveInteraction>())
            {
                weight = 0f;
                ApplyStretch(1f);
                return;
            }
            if (item && item.HasStabGrip)
            {
                weight = 0f;
                ApplyStretch(1f);
                return;
            }

            bool holding = item
                && item.State == PhysicalItemState.Carried
                && interactions.HoldsInHand
                && (!clips || !clips.IsPlayingAction)
                && (!player || player.CurrentEmote == PlayerEmote.None)
                && (!presentation || !presentation.IsRagdolled);

            // Moves the weight by deltaTime / blendSeconds per frame, so a full reach or release
            // takes blendSeconds; at 0.18 s and 60 fps that is about 0.09 per frame.
            weight = Mathf.MoveTowards(weight, holding ? 1f : 0f, Time.deltaTime / blendSeconds);
            float stretch = 1f;
            // At zero weight the stretch is undone so the arm returns to its rest length.
            if (weight <= 0f || !item)
            {
                ApplyStretch(1f);
                return;
            }

            // The local player's own view uses the camera-driven carry; everyone else, or the
            // preview, sees a pose built from the body's facing.
            bool firstPerson = interactions.IsLocallyControlled && !previewOthersView;
            Quaternion lookFrame;
            Vector3 wristTarget;
            if (firstPerson)
            {
                lookFrame = interactions.CarryRotation;
                wristTarget = interactions.HandHoldPosition;
            }
            else
            {
                Transform facing = player ? player.transform : interactions.transform;
                // Only pitchFollow of the look pitch reaches others' view; at 0.35, looking down
                // 40 degrees tilts the carry 14 degrees.
                lookFrame = Quaternion.Euler(player ? player.LookPitch * pitchFollow : 0f, facing.eulerAngles.y, 0f);
                wristTarget = upperArm.position + lookFrame * carryFromShoulder;
            }

            // A resolved carry pose or melee pose supplies the world hold for the palm itself.
            if (item.UsesResolvedCarryPose || item.PolishedMeleePose) { wristTarget = item.HandGripPosition; }
            // Fixed grip direction in the look frame: mostly forward, somewhat down and slightly
            // right, normalised to unit length.
            Vector3 gripWorld = lookFrame * new Vector3(0.12f, -0.45f, 0.88f).normalized;
            Vector3 gripFlat = lookFrame * Vector3.left;

            Quaternion handRotation = item.MeleeWristRotation * HandRotation(fingersLocal, palmLocal, gripWorld, gripFlat);
            // The target is for the palm, so the solved wrist is placed this offset back from it.
            Vector3 palmLocalOffset = PalmOffset(handRotation);

            // Reset to rest length first so the arm length below is measured unstretched.
            ApplyStretch(1f);
            if (firstPerson)
            {
                float reach = Vector3.Distance(upperArm.position, wristTarget - palmLocalOffset);
                float arm = Vector3.Distance(upperArm.position, lowerArm.position)
                    + Vector3.Distance(lowerArm.position, hand.position);
                // Stretch eases in with the weight, so a blending-out hand shrinks back smoothly.
                stretch = Mathf.Lerp(1f, ViewStretch(reach, arm, maximumViewStretch), weight);
                ApplyStretch(stretch);
            }
            // The elbow falls down and out of the body, whatever way the camera points.
            Transform body = player ? player.transform : interactions.transform;
            // Only the body's yaw is used, so pitching the view never swings the elbow.
            Quaternion elbowFrame = Quaternion.Euler(0f, body.eulerAngles.y, 0f);
            RigHandIKMath.Solve(upperArm, lowerArm, hand, wristTarget - palmLocalOffset,
                upperArm.position + elbowFrame * elbowHint, weight);

            // Hand rotation is set after the solve, which moves the hand, and before the curl and
            // seat, which read it.
            hand.rotation = Quaternion.Slerp(hand.rotation, handRotation, weight);
            CurlFingers(hand.rotation * palmLocal, fingerCurl * weight);
            SeatItem(item, hand.rotation, lookFrame);
        }

        Vector3 PalmOffset(Quaternion handRotation)
        {
            // Palm centre as 55% of the hand length along the fingers and 30% towards the palm
            // side; with a 0.08 hand, 0.044 and 0.024.
            return handRotation * (fingersLocal * (handLength * 0.55f) + palmLocal * (handLength * 0.3f));
        }

        void ApplyStretch(float stretch)
        {
            // Scaling the child offsets lengthens both bones; a stretch of 1 restores the rest
            // pose exactly.
            lowerArm.localPosition = restLowerArm * stretch;
            hand.localPosition = restHand * stretch;
        }

        void CurlFingers(Vector3 palm, float degrees)
        {
            // Adds to the animated finger rotations each frame, so it relies on the animator
            // re-posing them.
            if (degrees <= 0f) { return; }

            // Each joint bends about the axis that runs from it towards its child and across the
            // palm.
            for (int f = 0; f < fingerChains.Count; f++)
            {
                Transform[] joint = fingerChains[f];
                for (int j = 0; j < joint.Length - 1; j++)
                {
                    // A bone lying along the palm normal has no defined bend axis and is skipped.
                    Vector3 across = Vector3.Cross(joint[j + 1].position - joint[j].position, palm);
                    if (across.sqrMagnitude < 1e-8f) { continue; }
                    // The knuckle joint bends 80% of the curl; the outer joints bend all of it.
                    joint[j].rotation = Quaternion.AngleAxis(degrees * (j == 0 ? 0.8f : 1f), across.normalized)
                        * joint[j].rotation;
                }
            }

            if (!thumb || !thumb.parent) { return; }
            Vector3 thumbAcross = Vector3.Cross(thumb.position - thumb.parent.position, palm);
            if (thumbAcross.sqrMagnitude > 1e-8f)
            {
                // The thumb closes less than half as far as the fingers.
                thumb.rotation = Quaternion.AngleAxis(degrees * 0.45f, thumbAcross.normalized) * thumb.rotation;
            }
        }

        /// <summary>
        /// Seats the item's visual about its grip point in the finished palm, its length aimed by
        /// the pose it declares and its flat face turned towards the palm.
        /// </summary>
        void SeatItem(PhysicalItem item, Quaternion handRotation, Quaternion frame)
        {
            Transform visual = item.Visual;
            if (!visual) { return; }

            // Items with a resolved or melee pose position themselves, so they are not seated
            // here.
            if (item.UsesResolvedCarryPose || item.PolishedMeleePose) { return; }

            if (axesFor != item) { ResolveItemAxes(item); }

            Vector3 palmWorld = handRotation * palmLocal;
            // Length direction for each declared pose, in the look frame; the fallback points
            // mostly up.
            Vector3 length = item.HandCarry switch
            {
                HandCarryPose.PointForward => frame * new Vector3(-0.15f, 0.72f, 0.68f),
                HandCarryPose.HangDown => frame * new Vector3(-0.05f, -0.85f, 0.5f),
                _ => frame * new Vector3(0f, 1f, 0.12f)
            };

            Quaternion rotation = RigHandIKMath.AlignAxes(itemLength, itemFlat, length.normalized, palmWorld);

            Vector3 palm = hand.position + PalmOffset(handRotation);

            // The grip is in the item's own space, so seating it means turning that offset through
            // the rotation being applied.
            Vector3 scaledOffset = rotation * Vector3.Scale(visual.lossyScale, itemGrip);
            visual.SetPositionAndRotation(
                Vector3.Lerp(visual.position, palm - scaledOffset, weight),
                Quaternion.Slerp(visual.rotation, rotation, weight));
        }

        /// <summary>
        /// Measures the item from the bounds of its visible meshes, in the visual's own space.
        /// </summary>
        void ResolveItemAxes(PhysicalItem item)
        {
            // Set first so a failed measure is not retried every frame.
            axesFor = item;

            Transform visual = item.Visual;
            Vector3 min = Vector3.positiveInfinity;
            Vector3 max = Vector3.negativeInfinity;

            MeshFilter[] meshes = visual.GetComponentsInChildren<MeshFilter>();
            for (int i = 0; i < meshes.Length; i++)
            {
                Renderer shown = meshes[i].GetComponent<Renderer>();
                // Hidden or mesh-less parts do not count towards the item's silhouette.
                if (!meshes[i].sharedMesh || !shown || !shown.enabled) { continue; }
                Matrix4x4 local = visual.worldToLocalMatrix * meshes[i].transform.localToWorldMatrix;

                Bounds box = meshes[i].sharedMesh.bounds;
                for (int corner = 0; corner < 8; corner++)
                {
                    // The three low bits of corner pick the minus or plus side on x, y and z,
                    // covering all 8 box corners.
                    Vector3 point = box.center + Vector3.Scale(box.extents,
                        new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
                    Vector3 mapped = local.MultiplyPoint3x4(point);
                    min = Vector3.Min(min, mapped);
                    max = Vector3.Max(max, mapped);
                }
            }

            // Still infinite when no visible mesh was found; fixed axes and the authored grip are
            // used.
            if (min.x > max.x)
            {
                itemLength = Vector3.up;
                itemFlat = Vector3.forward;
                itemGrip = item.HandGrip;
                return;
            }

            RigHandIKMath.ItemAxes(min, max, item.HandGrip, item.HandCarry, item.VisualUpLocal,
                out itemLength, out itemFlat);
            // An authored carry axis overrides the measured length but not the measured flat side.
            if (item.HasAuthoredCarryAxis) { itemLength = item.NormalCarryAxis.normalized; }

            // Balanced seats about the middle of the silhouette; every other pose about the
            // authored grip.
            itemGrip = item.HandCarry == HandCarryPose.Balanced ? (min + max) * 0.5f : item.HandGrip;
        }

        /// <summary>
        /// How far to draw the arm towards the target. A reach that already fell short of the arm's
        /// full length is left alone, so a near target never stretches.
        /// </summary>
        public static float ViewStretch(float reach, float armLength, float maximum)
        {
            // A zero-length arm is never stretched.
            if (armLength <= 0f) { return 1f; }
            // A little slack, so the elbow is never drawn fully straight.
            return Mathf.Clamp(reach / (armLength * 0.96f), 1f, maximum);
        }

        /// <summary>
        /// Rotation bringing one hand's frame onto another's, turning about their shared axis.
        /// </summary>
        public static Quaternion HandRotation(Vector3 fingersLocal, Vector3 palmLocal, Vector3 fingersWorld, Vector3 palmWorld)
        {
            return RigHandIKMath.AlignAxes(fingersLocal, palmLocal, fingersWorld, palmWorld);
        }

        /// <summary>
        /// The point the elbow falls at when the hand is held out at target: on the plane through
        /// both the hand and the hint, far enough below the shoulder-to-target line to hang.
        /// </summary>
        public static Vector3 ElbowPosition(Vector3 root, Vector3 target, Vector3 hint, float upperLength, float lowerLength, out Vector3 reached)
        {
            return RigHandIKMath.ElbowPosition(root, target, hint, upperLength, lowerLength, out reached);
        }
    }
}
