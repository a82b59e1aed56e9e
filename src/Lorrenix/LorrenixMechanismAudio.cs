/*
 * The last enabled instance plays one-shot mechanism sounds at world points. Unknown kinds fall
 * back to the rope clip. A shared 0.15 s cooldown throttles every kind except Knot and Anchor.
 */
using Mosaic.Audios.Runtime;using Mosaic.Audios.Runtime.Core.Requests.Abstractions;using UnityEngine;
namespace Lorrenix{
public sealed class LorrenixMechanismAudio:MonoBehaviour{
 public AudioClip rope,wheel,knot,drum,anchor;
 static LorrenixMechanismAudio current;float next;
 void OnEnable()=>current=this;void OnDisable(){if(current==this)current=null;}
 /// <summary>
 /// Knot and Anchor skip the cooldown check but still restart it. Each play is fully 3D with a
 /// slightly randomised pitch.
 /// </summary>
 public static void Emit(Vector3 point,string kind){if(!current||AudioSystem.Service==null||(kind!="Knot"&&kind!="Anchor"&&Time.unscaledTime<current.next))return;AudioClip clip=kind=="Wheel"?current.wheel:kind=="Knot"?current.knot:kind=="Anchor"?current.anchor:kind=="Drum"?current.drum:current.rope;if(!clip)return;current.next=Time.unscaledTime+.15f;AudioSystem.Service.Play(new AudioRequest{Key="Lorrenix/"+kind,ChannelKey="SFX",Clip=clip,SourceData=new AudioSourceData{Position=point,SpatialBlend=1,MinDistance=2,MaxDistance=25,DopplerLevel=0,Pitch=Random.Range(.96f,1.04f),BaseVolume=.09f}});}
}
}
