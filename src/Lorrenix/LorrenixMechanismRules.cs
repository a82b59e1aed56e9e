/*
 * Pure helpers for ship-mechanism maths: wheel angle, alternating stroke timing, sail pull,
 * payout, anchor tension and turning.
 */
using UnityEngine;
namespace Lorrenix{
public static class LorrenixMechanismRules{
public const float WheelLimit=270f,StrokeInterval=1f/3f,AnchorStroke=.75f,TieSeconds=.75f;
/// <summary>
/// Each call turns by at most ±45 and stays within ±270. A small move near centre snaps to 0: angle
/// 1 with delta 0.5 gives 0.
/// </summary>
public static float Wheel(float angle,float delta){if(!float.IsFinite(delta))return angle;float result=Mathf.Clamp(angle+Mathf.Clamp(delta,-45f,45f),-WheelLimit,WheelLimit);return Mathf.Abs(result)<2f&&Mathf.Abs(delta)<2f?0f:result;}
/// <summary>
/// A valid stroke uses hand 0 or 1, differs from the last hand, and comes at least 1/3 s after the
/// previous one.
/// </summary>
public static bool Stroke(int hand,int last,double now,double previous)=>(hand==0||hand==1)&&hand!=last&&now-previous>=StrokeInterval-.0001;
/// <summary>
/// Deployment below 1/12 gives no pull.
/// </summary>
public static float SailPull(float deployment)=>Mathf.Clamp01(deployment-1f/12f);
/// <summary>
/// Payout rises from 0 to full in 3 s. Negative dt counts as zero.
/// </summary>
public static float Payout(float deployment,float dt)=>Mathf.Clamp01(deployment+Mathf.Max(0f,dt)/3f);
public static float AnchorTension(float distance,float length)=>Mathf.Clamp01((distance-length)/1.5f);
/// <summary>
/// In Unity, Mathf.Sign(0) is 1, so a centred anchor turns one way. The result is clamped to ±12.
/// </summary>
public static float Pivot(Vector3 localAnchor,float speed,float tension)=>Mathf.Clamp(Mathf.Sign(localAnchor.x)*Mathf.Abs(speed)*tension*3f,-12f,12f);
}
}
