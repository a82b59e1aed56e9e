/*
 * Stateless helpers for shots and loading: a sphere sweep for the nearest hit outside two
 * hierarchies, a ram stroke, a muzzle alignment test and a rope counter.
 */
using UnityEngine;
namespace Lorrenix {
public static class LorrenixBallistics {
    /// <summary>
    /// Returns the closest hit not under self or ignored; sweeps shorter than 0.0001 hit nothing.
    /// </summary>
    public static bool Sweep(Vector3 from,Vector3 to,float radius,RaycastHit[] buffer,Transform self,Transform ignored,out RaycastHit nearest){nearest=default;Vector3 d=to-from;float cast=d.magnitude;if(cast<.0001f)return false;int count=Physics.SphereCastNonAlloc(from,radius,d/cast,buffer,cast,~0,QueryTriggerInteraction.Ignore);float best=float.PositiveInfinity;for(int i=0;i<count;i++){var hit=buffer[i];if(hit.collider&&!(self&&hit.transform.IsChildOf(self))&&!(ignored&&hit.transform.IsChildOf(ignored))&&hit.distance<best){best=hit.distance;nearest=hit;}}return nearest.collider;}
    /// <summary>
    /// Depth moves at most 0.2 per call within 0 to 1; it returns true once a full push retracts to
    /// zero.
    /// </summary>
    public static bool Ram(ref bool retracting,ref float depth,float delta){if(!float.IsFinite(delta))return false;depth=Mathf.Clamp01(depth+Mathf.Clamp(delta,-.2f,.2f));if(!retracting&&depth>=.999f)retracting=true;return retracting&&depth<=.001f;}
    /// <summary>
    /// Aligned below 8 degrees.
    /// </summary>
    public static bool Aligned(Vector3 muzzleForward,Vector3 targetDirection)=>Vector3.Angle(muzzleForward,targetDirection)<8f;
    public static bool FitLine(bool loaded,bool fitted,ref int ropes){if(!loaded||fitted||ropes<=0)return false;ropes--;return true;}
    public static bool RecoverLine(ref bool fitted,ref int ropes){if(!fitted)return false;fitted=false;ropes++;return true;}
}
}
