/*
 * Arm IK for a player working a hand control. Awake finds the left and right Mixamo arm bones by
 * name, index 0 left and 1 right. Each late update, the IK weight moves toward 1 over 0.15 s while
 * the player is at a LorrenixHandControl. Both hands are placed on the grip points of the station
 * type. The high execution order runs this LateUpdate after scripts with lower order values.
 */
using Interaction;using UnityEngine;using Player;
namespace Lorrenix{
[DefaultExecutionOrder(10100)]
public sealed class LorrenixMechanismHands:MonoBehaviour{
readonly Transform[] upper=new Transform[2],lower=new Transform[2],hand=new Transform[2];float weight;InteractionController controller;
void Awake(){controller=GetComponent<InteractionController>();Transform[] nodes=GetComponentsInChildren<Transform>(true);for(int i=0;i<2;i++){string side=i==0?"Left":"Right";foreach(Transform n in nodes){if(n.name=="mixamorig:"+side+"Arm")upper[i]=n;if(n.name=="mixamorig:"+side+"ForeArm")lower[i]=n;if(n.name=="mixamorig:"+side+"Hand")hand[i]=n;}}}
/// <summary>
/// Stations of other types, or missing bones or grips, are skipped per hand.
/// </summary>
void LateUpdate(){var station=controller?controller.CurrentStation as LorrenixHandControl:null;weight=Mathf.MoveTowards(weight,station!=null?1:0,Time.deltaTime/.15f);if(!station||weight<=0)return;for(int i=0;i<2;i++){if(!upper[i]||!lower[i]||!hand[i])continue;Vector3 target;if(station is LorrenixWheel wheel&&wheel.wheel)target=wheel.wheel.TransformPoint(new Vector3(i==0?-.35f:.35f,0f,-.08f));
 else if(station is LorrenixRopeControl rope&&rope.leftHand&&rope.rightHand)target=i==0?rope.leftHand.position:rope.rightHand.position;
 else if(station is LorrenixCannon cannon&&cannon.leftHand&&cannon.rightHand)target=i==0?cannon.leftHand.position:cannon.rightHand.position;
 else if(station is LorrenixHarpoon harpoon&&harpoon.leftHand&&harpoon.rightHand)target=i==0?harpoon.leftHand.position:harpoon.rightHand.position;
 else if(station is LorrenixHarpoonReel reel&&reel.leftHand&&reel.rightHand)target=i==0?reel.leftHand.position:reel.rightHand.position;
 else if(station is LorrenixLookoutLadder ladder)target=ladder.transform.TransformPoint(new Vector3(i==0?-.30f:.30f,ladder.climbed.value+1.1f+Mathf.Sin(ladder.climbed.value*10f+i*Mathf.PI)*.15f,.45f));else continue;
 // The elbow hint lies 0.4 outward and 0.4 down from each shoulder.
 RigHandIKMath.Solve(upper[i],lower[i],hand[i],target,upper[i].position+transform.right*(i==0?-.4f:.4f)+Vector3.down*.4f,weight);}
}
}
}
