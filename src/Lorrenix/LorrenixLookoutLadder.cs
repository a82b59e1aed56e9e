/*
 * Mast ladder that a player climbs using the Move axis while their hands are occupied. The server
 * owns the climbed height. The controlling client throttles its input to the server and predicts
 * its own height locally. While that local height stays close to the server value it drives the
 * seat anchor, and when it drifts too far it snaps back. Reaching the top while pushing forward,
 * or the bottom while pushing back, detaches the player.
 */
using UnityEngine;using Interaction;using Player;
using PurrNet;
namespace Lorrenix{
[UnityEngine.Scripting.Preserve]
public sealed class LorrenixLookoutLadder:LorrenixHandControl{
 /// <summary>
 /// direction and lastInput are server state. localHeight and nextSend belong to the controlling
 /// client.
 /// </summary>
 public float height=7f;public SyncVar<float> climbed=new SyncVar<float>(0f);float direction,localHeight,nextSend;double lastInput;
 public override string LeaveNoun=>"mast ladder";public override string Prompt=>"Climb mast ladder · free hands";public override string ControlHint=>"Forward/backward climbs · Jump detaches · X / B lets go";
 protected override void Claimed(){climbed.value=Mathf.Clamp(standPoint.value.y,0f,height);direction=0f;lastInput=LorrenixWater.Seconds;}
 /// <summary>
 /// The local climber sees its predicted height and everyone else sees the synced one. Over the
 /// last 0.4 of height the seat slides out by up to 0.55. For example, at 6.8 of 7 it is 0.8+0.275
 /// = 1.075.
 /// </summary>
 public override Transform SeatAnchor{get{if(!seatAnchor)return transform;float value=Controller&&Controller.IsLocallyControlled?localHeight:climbed.value;seatAnchor.localPosition=new Vector3(0f,value,0.8f+Mathf.SmoothStep(0f,0.55f,Mathf.InverseLerp(height-0.4f,height,value)));seatAnchor.localRotation=Quaternion.Euler(0f,180f,0f);return seatAnchor;}}
 /// <summary>
 /// Input goes out at most every 0.05 s. Both sides move 2 units per second, and the prediction
 /// also drifts toward the server value at 0.6 per second.
 /// </summary>
 protected override void Operate(PlayerMotor motor){if(Mathf.Abs(localHeight-climbed.value)>.5f)localHeight=climbed.value;float axis=motor.GetAction("Move").ReadValue<Vector2>().y;if(motor.GetAction("Jump").WasPressedThisFrame()){DetachServerRpc();return;}if(Time.unscaledTime>=nextSend){ClimbServerRpc(axis);nextSend=Time.unscaledTime+.05f;}localHeight=Mathf.MoveTowards(localHeight,climbed.value,Time.deltaTime*.6f);localHeight=Mathf.Clamp(localHeight+axis*2f*Time.deltaTime,0f,height);if((localHeight>=height-.02f&&axis>0f||localHeight<=.02f&&axis<0f)&&Mathf.Abs(localHeight-climbed.value)<.15f)DetachServerRpc();}
 /// <summary>
 /// Non-finite input is dropped and the axis is clamped to ±1.
 /// </summary>
 [ServerRpc(requireOwnership:false)]void ClimbServerRpc(float axis,RPCInfo info=default){if(!Authorized(info)||!float.IsFinite(axis))return;direction=Mathf.Clamp(axis,-1f,1f);lastInput=LorrenixWater.Seconds;}
 [ServerRpc(requireOwnership:false)]void DetachServerRpc(RPCInfo info=default){if(Authorized(info))ServerExit(Controller);}
 /// <summary>
 /// The server moves only while input arrived in the last 0.2 s. The client sends every 0.05 s, so
 /// a stalled client stops the climb.
 /// </summary>
 protected override void Update(){if(!IsOccupied)localHeight=climbed.value;base.Update();if(isServer&&IsOccupied&&LorrenixWater.Seconds-lastInput<.2)climbed.value=Mathf.Clamp(climbed.value+direction*2f*Time.deltaTime,0f,height);}
 protected override void Released(){direction=0f;}
}
}
