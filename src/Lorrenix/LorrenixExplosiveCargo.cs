/*
 * Explodes accepted, undelivered cargo after a hard hit: an impact of speed 4 or more arms a 1.5 s
 * fuse. The fuse pauses during transitions, then it queues an explosion through `LorrenixHazards`
 * and destroys the cargo. Because of `queued` and the `fuseEnds` check, each cargo arms and
 * explodes at most once.
 */
using PurrNet; using UnityEngine; using UnityEngine.Scripting;
namespace Lorrenix { [Preserve] public sealed class LorrenixExplosiveCargo:NetworkBehaviour { public SyncVar<double> fuseEnds=new(); private bool queued; private double pausedAt;
 public static bool DangerousImpact(float speed)=>float.IsFinite(speed)&&speed>=4;
 public void ServerImpact(float speed){if(DangerousImpact(speed))Arm();}
 public void Arm(){var s=LorrenixSessionState.Current;var c=GetComponent<LorrenixCargo>();if(!isServer||!s||s.IsTransitioning||!c||!c.accepted.value||c.Delivered||queued||fuseEnds.value>0)return;fuseEnds.value=LorrenixWater.Seconds+1.5;}
 /// <summary>
 /// Pause time is added to the fuse: a fuse ending at 10.0, paused at 9.5 and resumed at 12.5, now
 /// ends at 13.0. A `pausedAt` of 0 means not paused.
 /// </summary>
 private void Update(){var s=LorrenixSessionState.Current;if(!isServer||queued||fuseEnds.value<=0||!s)return;if(s.IsTransitioning){if(pausedAt==0)pausedAt=LorrenixWater.Seconds;return;}if(pausedAt>0){fuseEnds.value+=LorrenixWater.Seconds-pausedAt;pausedAt=0;}if(LorrenixWater.Seconds<fuseEnds.value)return;var h=s.GetComponent<LorrenixHazards>();if(!h)return;queued=true;h.QueueExplosion(transform.position,4,140);s.DestroyCargo(GetComponent<LorrenixCargo>());}
} }
