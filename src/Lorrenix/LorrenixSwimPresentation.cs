using DwarfInn;
using Physical;
using Player;
using UnityEngine;

namespace Lorrenix
{
  /// Poses a swimming player's bones procedurally: asymmetric arm strokes, bent forearms,
  /// kicking legs and a pitched torso and neck. When the swimmer is incapacitated the pose
  /// eases into a slower, lower tread.
  [DefaultExecutionOrder(9500)]
  public sealed class LorrenixSwimPresentation : MonoBehaviour
  {
    LorrenixSwimmer swimmer;
    RigClipAnimator clips;
    NetworkPlayer player;
    NetworkRagdoll ragdoll;
    bool clipsWereEnabled;

    Transform leftArm, rightArm, leftLeg, rightLeg, hips, neck, leftForearm, rightForearm;
    Quaternion hipRest, neckRest, forearmL, forearmR;
    Vector3 hipPosition;
    Quaternion armL, armR, legL, legR;
    bool posed;
    float blend;
    float exhaustedBlend;

    void Start()
    {
      swimmer = GetComponent<LorrenixSwimmer>();
      clips = GetComponentInChildren<RigClipAnimator>();
      player = GetComponent<NetworkPlayer>();
      ragdoll = GetComponent<NetworkRagdoll>();

      var rootTransform = clips ? clips.transform : transform;
      foreach (var candidate in rootTransform.GetComponentsInChildren<Transform>(true))
      {
        if (candidate.name == "mixamorig:LeftArm") leftArm = candidate;
        if (candidate.name == "mixamorig:RightArm") rightArm = candidate;
        if (candidate.name == "mixamorig:LeftUpLeg") leftLeg = candidate;
        if (candidate.name == "mixamorig:RightUpLeg") rightLeg = candidate;
        if (candidate.name == "mixamorig:Hips") hips = candidate;
        if (candidate.name == "mixamorig:Neck") neck = candidate;
        if (candidate.name == "mixamorig:LeftForeArm") leftForearm = candidate;
        if (candidate.name == "mixamorig:RightForeArm") rightForearm = candidate;
      }
    }

    void LateUpdate()
    {
      if (!swimmer || !player || !leftArm || !rightArm || !leftLeg || !rightLeg) return;
      // A swimmer can also be knocked out, and then the ragdoll owns the body. Posing
      // underneath it would fight the physics.
      if (ragdoll && (ragdoll.IsRagdolled || ragdoll.IsRecovering))
      {
        ReleasePose(false);
        return;
      }

      var targetBlend = swimmer.swimming.value && !player.IsDead ? 1f : 0f;
      // Rest poses are captured once, on the first swimming frame, so every later frame rotates
      // from the same base instead of compounding on last frame's pose.
      if (targetBlend > 0f && !posed)
      {
        armL = leftArm.localRotation;
        armR = rightArm.localRotation;
        legL = leftLeg.localRotation;
        legR = rightLeg.localRotation;
        if (hips) { hipRest = hips.localRotation; hipPosition = hips.localPosition; }
        if (neck) neckRest = neck.localRotation;
        if (leftForearm) forearmL = leftForearm.localRotation;
        if (rightForearm) forearmR = rightForearm.localRotation;
        posed = true;

        // The clip animator would overwrite these bones. Disable it for the swim and
        // restore its previous state once the swim pose releases.
        if (clips)
        {
          clipsWereEnabled = clips.enabled;
          clips.enabled = false;
        }
      }
      // Blend ramps at 4 per second, so fading in or out takes a quarter second; exhaustion eases
      // at 3 per second, about a third of a second.
      blend = Mathf.MoveTowards(blend, targetBlend, Time.deltaTime * 4f);
      exhaustedBlend = Mathf.MoveTowards(exhaustedBlend, targetBlend > 0f && swimmer.Incapacitated ? 1f : 0f, Time.deltaTime * 3f);
      // While not posed, the blends still track their targets but no bone is touched, leaving the
      // clip animator in charge.
      if (!posed) return;

      // Asymmetric strokes rather than two stepping arms: one arm digging back while the
      // other recovers over the top.
      //
      // The phase comes from the water clock rather than from a transform position.
      var phase = (float)LorrenixWater.Seconds * 4f;
      // The hips pitch 65 degrees one way while swimming and 65 the other when fully exhausted; at
      // an exhaustedBlend of 0.5 they sit level.
      var hipPitch = Mathf.Lerp(65f, -65f, exhaustedBlend);
      if (hips)
      {
        // The swimmer's right axis is converted into the parent's space because AngleAxis
        // pre-multiplies a local rotation.
        var parentRight = hips.parent ? hips.parent.InverseTransformDirection(transform.right) : transform.right;
        hips.localRotation = Quaternion.Slerp(hipRest, Quaternion.AngleAxis(hipPitch, parentRight) * hipRest, blend);
        // Exhaustion lowers the body and shifts it forward.
        var exhaustedDrop = Vector3.up * Mathf.Lerp(0.25f, 0f, exhaustedBlend)
          + transform.forward * Mathf.Lerp(-0.55f, 0.3f, exhaustedBlend);
        // Without a parent, the offset is dropped rather than applied in world units.
        var localDrop = hips.parent ? hips.parent.InverseTransformVector(exhaustedDrop) : Vector3.zero;
        hips.localPosition = hipPosition + localDrop * blend;
      }
      if (neck)
      {
        var parentRight = neck.parent ? neck.parent.InverseTransformDirection(transform.right) : transform.right;
        // The neck counter-pitches to just over half the hip angle, so the head stays nearer level
        // than the torso.
        neck.localRotation = Quaternion.Slerp(neckRest, Quaternion.AngleAxis(-hipPitch * 0.55f, parentRight) * neckRest, blend);
      }
      // The phase runs at 4 radians per second, so one full stroke takes about 1.57 seconds.
      var strokeAngle = Mathf.Sin(phase) * 25f;
      var treadAngle = Mathf.Sin((float)LorrenixWater.Seconds * 1.2f) * 3f;
      var strokingArm = Quaternion.Slerp(Quaternion.Euler(-50f + strokeAngle, 0f, -20f), Quaternion.Euler(-15f + treadAngle, 0f, -55f), exhaustedBlend);
      var recoveringArm = Quaternion.Slerp(Quaternion.Euler(-50f - strokeAngle, 0f, 20f), Quaternion.Euler(-15f - treadAngle, 0f, 55f), exhaustedBlend);
      leftArm.localRotation = Quaternion.Slerp(armL, armL * strokingArm, blend);
      rightArm.localRotation = Quaternion.Slerp(armR, armR * recoveringArm, blend);

      // Forearms bend between -35 and -20 degrees as the stroke swings, since the sine peaks at
      // 25; exhausted they hold at -45.
      var bend = Mathf.Lerp(-35f + Mathf.Abs(strokeAngle) * 0.6f, -45f, exhaustedBlend);
      if (leftForearm) leftForearm.localRotation = Quaternion.Slerp(forearmL, forearmL * Quaternion.Euler(bend, 0f, 0f), blend);
      if (rightForearm) rightForearm.localRotation = Quaternion.Slerp(forearmR, forearmR * Quaternion.Euler(bend, 0f, 0f), blend);

      // The legs kick with the stroke; exhaustion slows them to a small tread.
      var legKick = Mathf.Lerp(strokeAngle * 0.6f, treadAngle, exhaustedBlend);
      leftLeg.localRotation = Quaternion.Slerp(legL, legL * Quaternion.Euler(legKick, 0f, 0f), blend);
      // The legs kick in opposite directions so one rises while the other falls.
      rightLeg.localRotation = Quaternion.Slerp(legR, legR * Quaternion.Euler(-legKick, 0f, 0f), blend);

      // Releasing only after blend reaches zero lets the pose fade out before the clip animator
      // takes the bones back.
      if (targetBlend <= 0f && blend <= 0f) ReleasePose(true);
    }

    /// <summary>
    /// Pass false while the ragdoll owns the body, so the saved rest pose isn't written over the
    /// physics.
    /// </summary>
    void ReleasePose(bool restore)
    {
      if (!posed) return;
      if (restore && leftArm && rightArm && leftLeg && rightLeg)
      {
        leftArm.localRotation = armL;
        rightArm.localRotation = armR;
        leftLeg.localRotation = legL;
        rightLeg.localRotation = legR;
      }
      if (restore)
      {
        if (hips)
        {
          hips.localRotation = hipRest;
          hips.localPosition = hipPosition;
        }
        if (neck) neck.localRotation = neckRest;
        if (leftForearm) leftForearm.localRotation = forearmL;
        if (rightForearm) rightForearm.localRotation = forearmR;
      }
      posed = false;
      blend = 0f;
      exhaustedBlend = 0f;
      // Restores the animator's state from before the swim rather than forcing it on.
      if (clips) clips.enabled = clipsWereEnabled;
    }

    void OnDisable()
    {
      // Disabling mid-ragdoll keeps the physics pose; otherwise the bones go back to their rest
      // pose.
      ReleasePose(!ragdoll || (!ragdoll.IsRagdolled && !ragdoll.IsRecovering));
    }
  }
}
