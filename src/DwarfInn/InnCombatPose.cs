using PurrNet.Packing;
using UnityEngine;

namespace DwarfInn
{
    /// <summary>
    /// Timing of an arm strike: how far the arm is extended and how strongly the pose is blended in.
    /// </summary>
    public static class InnCombatPose
    {
        /// <summary>
        /// Full reach comes at 0.105 s and is held until 0.125 s. It returns to rest by 0.28 s.
        /// </summary>
        public const float ContactTime = 0.105f;
        public const float Duration = 0.28f;

        public static float Extension(float age, bool push = false)
        {
            // Outside the strike window the arm is at rest, so a negative or expired age gives no
            // pose.
            if (age < 0f || age >= Duration) return 0f;
            // Wind-up pulls the arm back before the strike, to -0.12 for a punch and -0.18 for a
            // push. Both ease in over the first 0.045 s.
            if (age < 0.045f) return (push ? -0.18f : -0.12f) * Mathf.SmoothStep(0f, 1f, age / 0.045f);
            if (age < ContactTime)
            {
                float t = Mathf.InverseLerp(0.045f, ContactTime, age);
                // A punch speeds up into contact (t squared) while a push eases in and out.
                // Halfway, a punch sits at -0.12 + 1.12 × 0.25 = 0.16.
                return Mathf.Lerp(push ? -0.18f : -0.12f, 1f, push ? Mathf.SmoothStep(0f, 1f, t) : t * t);
            }
            if (age < 0.125f) return 1f;
            return 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.125f, Duration, age));
        }

        public static float Weight(float age)
        {
            if (age < 0f || age >= Duration) return 0f;
            // Blend-in takes 0.025 s. Past that, SmoothStep clamps the input, so the term stays at
            // 1.
            float blendIn = Mathf.SmoothStep(0f, 1f, age / 0.025f);
            // Fade-out runs from 0.22 s to 0.28 s, so full weight lasts from 0.025 s to 0.22 s.
            float blendOut = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.22f, Duration, age));
            return blendIn * blendOut;
        }

        public static bool CanCompleteImpact(bool alive, bool ragdolled, bool handsFree, bool canInteract, bool interrupted)
        {
            return alive && !ragdolled && handsFree && canInteract && !interrupted;
        }

        /// <summary>
        /// Finds a character's arm, hand and finger bones and keeps their rest pose,
        /// so stretched and curled bones can be put back.
        /// </summary>
        public sealed class Arm
        {
            public Transform Upper;
            public Transform Lower;
            public Transform Hand;
            private readonly Vector3 fingerAxis;
            private readonly Vector3 palmAxis;

            private readonly Vector3 restLower;
            private readonly Vector3 restHand;
            private readonly float side;
            private readonly Transform body;
            private readonly Transform[][] fingers = new Transform[5][];
            private readonly Quaternion[][] restFingers = new Quaternion[5][];
            private readonly Vector3[][] curlAxes = new Vector3[5][];

            public Arm(Transform root, string prefix, float side)
            {
                this.side = side;
                body = root;
                Upper = Bone(root, prefix + "Arm");
                Lower = Bone(root, prefix + "ForeArm");
                Hand = Bone(root, prefix + "Hand");
                // Rest positions are taken when the arm is built. ResetStretch restores those
                // values and not the current ones.
                if (Lower) restLower = Lower.localPosition;
                if (Hand) restHand = Hand.localPosition;
                string[] names = { "Index", "Middle", "Ring", "Pinky", "Thumb" };
                for (int f = 0; f < names.Length; f++)
                {
                    fingers[f] = new Transform[] {
                        Bone(root, prefix + "Hand" + names[f] + "1"),
                        Bone(root, prefix + "Hand" + names[f] + "2"),
                        Bone(root, prefix + "Hand" + names[f] + "3") };
                    restFingers[f] = new Quaternion[3];
                    curlAxes[f] = new Vector3[3];
                    // Missing finger bones keep their slots as null, so the index order Index,
                    // Middle, Ring, Pinky, Thumb always holds.
                    for (int i = 0; i < 3; i++) if (fingers[f][i]) restFingers[f][i] = fingers[f][i].localRotation;
                }
                // Without the hand, middle, index and pinky roots there is no palm frame. The axes
                // then stay zero and the directions below come out zero too.
                if (!Hand || !fingers[1][0] || !fingers[0][0] || !fingers[3][0]) return;
                Vector3 toMiddle = (fingers[1][0].position - Hand.position).normalized;
                Vector3 across = fingers[0][0].position - fingers[3][0].position;
                Vector3 palm = Vector3.Cross(toMiddle, across).normalized;
                // The palm normal's sign depends on winding and on which hand this is. Pointing it
                // toward the thumb's side gives both hands the same meaning.
                if (fingers[4][0] && Vector3.Dot(fingers[4][0].position - Hand.position, palm) < 0f) palm = -palm;
                fingerAxis = Hand.InverseTransformDirection(toMiddle);
                palmAxis = Hand.InverseTransformDirection(palm);
                for (int f = 0; f < fingers.Length; f++)
                {
                    for (int i = 0; i < 3; i++)
                    {
                        Transform[] chain = fingers[f];
                        if (!chain[i]) continue;
                        // The bone's direction uses the next joint if there is one, then the
                        // previous joint, then the middle-finger direction. This way a lone bone
                        // still gets an axis.
                        Vector3 along = i < 2 && chain[i + 1] ? chain[i + 1].position - chain[i].position
                            : i > 0 && chain[i - 1] ? chain[i].position - chain[i - 1].position : toMiddle;
                        Vector3 world = Vector3.Cross(along, palm).normalized;
                        // The axis is kept in each bone's own space, so it still holds after the
                        // hand rotates.
                        curlAxes[f][i] = chain[i].InverseTransformDirection(world);
                    }
                }
            }

            private static Transform Bone(Transform root, string name)
            {
                // Searches every time and includes inactive children. The first bone with a
                // matching name wins.
                foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                    if (t.name == "mixamorig:" + name) return t;
                return null;
            }

            public Vector3 FingerDirection { get { return Hand ? Hand.rotation * fingerAxis : Vector3.forward; } }
            public Vector3 PalmDirection { get { return Hand ? Hand.rotation * palmAxis : Vector3.down; } }

            public void ResetStretch()
            {
                if (Lower) Lower.localPosition = restLower;
                if (Hand) Hand.localPosition = restHand;
            }

            public void ResetFingers()
            {
                for (int f = 0; f < fingers.Length; f++)
                    for (int i = 0; i < 3; i++) if (fingers[f][i]) fingers[f][i].localRotation = restFingers[f][i];
            }

            /// <summary>
            /// Poses the arm for a strike, blended over its current pose by weight. The hand travels
            /// along the frame's forward from a guard before the shoulder (extension 0) to full reach
            /// (1); below 0 it is drawn back for the wind-up. A punch crosses in toward the middle,
            /// closes the fist and turns it from thumb-up to palm-down by contact, stretching the arm a
            /// little past its length at full reach; a push keeps the hand open, palm forward. Fingers
            /// are left alone when keepFingers is set. A hand that would come within 0.3 m of the
            /// viewer's eye at lookTarget is held at that distance.
            /// </summary>
            public void Pose(Quaternion frame, float extension, float weight, bool push, bool keepFingers, Vector3? lookTarget, float age)
            {
                weight = Mathf.Clamp01(weight);
                if (!Upper || !Lower || !Hand || weight <= 0f) return;
                Vector3 shoulder = Upper.position;
                float length = Vector3.Distance(shoulder, Lower.position) + Vector3.Distance(Lower.position, Hand.position);
                // Offsets in the frame, side +1 for the right arm: inward is -side.
                Vector3 guard = new Vector3(-side * 0.08f, -0.10f, 0.25f);
                Vector3 reach = push
                    ? new Vector3(-side * 0.04f, -0.12f, length * 0.9f)
                    : new Vector3(-side * 0.12f, -0.02f, length * 1.05f);
                Vector3 target = shoulder + frame * Vector3.LerpUnclamped(guard, reach, extension);
                if (lookTarget.HasValue)
                {
                    Vector3 fromEye = target - lookTarget.Value;
                    if (fromEye.magnitude < 0.3f)
                        target = lookTarget.Value + (fromEye.sqrMagnitude > 1e-6f ? fromEye.normalized : frame * Vector3.forward) * 0.3f;
                }

                // Stretched before solving: the solver measures the bones as they are now.
                float distance = Vector3.Distance(shoulder, target);
                if (!push && length > 1e-4f && distance > length)
                {
                    float stretch = Mathf.Lerp(1f, Mathf.Min(distance / length, 1.15f), weight);
                    Lower.localPosition = restLower * stretch;
                    Hand.localPosition = restHand * stretch;
                }
                // The elbow bends out and down, away from the body.
                Vector3 elbowHint = shoulder + frame * new Vector3(side * 0.45f, -0.35f, -0.10f);
                Player.RigHandIKMath.Solve(Upper, Lower, Hand, target, elbowHint, weight);

                Vector3 fingersTo = push ? frame * Vector3.up : frame * Vector3.forward;
                Vector3 palmTo = push
                    ? frame * Vector3.forward
                    : Vector3.Slerp(frame * new Vector3(-side, 0f, 0f), frame * Vector3.down, Mathf.Clamp01(age / ContactTime));
                if (fingerAxis.sqrMagnitude > 0f && palmAxis.sqrMagnitude > 0f)
                    Hand.rotation = Quaternion.Slerp(Hand.rotation, Player.RigHandIKMath.AlignAxes(fingerAxis, palmAxis, fingersTo, palmTo), weight);
                if (keepFingers) return;

                // Each joint turns toward the palm about its own curl axis: a fist for a punch, the
                // rest pose (open) for a push. The thumb folds half as far.
                for (int f = 0; f < fingers.Length; f++)
                {
                    float curl = push ? 0f : f == 4 ? 40f : 85f;
                    for (int i = 0; i < 3; i++)
                    {
                        Transform bone = fingers[f][i];
                        if (!bone) continue;
                        Quaternion posed = restFingers[f][i] * Quaternion.AngleAxis(curl, curlAxes[f][i]);
                        bone.localRotation = Quaternion.Slerp(bone.localRotation, posed, weight);
                    }
                }
            }
        }
    }
}
