/*
 * Sets a post-processing Volume's weight from the local player's missing health and a decaying
 * pulse. Every quarter second of unscaled time it checks the live guests. The pulse jumps to full
 * when a guest newly reaches a confirmed crime within range of the local camera. The static Pulse
 * lets other code raise it on the enabled instance.
 */
using System.Collections.Generic;
using Physical;
using Player;
using UnityEngine;
using UnityEngine.Rendering;
namespace DwarfInn
{
    public sealed class InnFeedbackView:MonoBehaviour
    {
        [SerializeField]Volume volume;
        [SerializeField,Min(0)][Tooltip("How far away a guest can confirm a crime and still jolt this player's screen.")]float crimeRange=20f;
        [SerializeField,Min(.1f)][Tooltip("How quickly the jolt fades, per second.")]float pulseDecay=.8f;
        float pulse,nextScanAt;readonly Dictionary<GuestActor,KnowledgeState>knownStates=new();
        static InnFeedbackView active;
        void OnEnable()=>active=this;
        void OnDisable(){if(active==this)active=null;}
        public static void Pulse(float amount){if(active)active.pulse=Mathf.Max(active.pulse,Mathf.Clamp01(amount));}
        void LateUpdate()
        {
            if(!volume)return;
            if(Time.unscaledTime>=nextScanAt)
            {
                nextScanAt=Time.unscaledTime+.25f;
                ScanGuests(NetworkPlayer.LocalViewCamera);
            }
            pulse=Mathf.MoveTowards(pulse,0,pulseDecay*Time.unscaledDeltaTime);
            volume.weight=FeedbackWeight(HurtWeight(LocalHealthFraction()),pulse);
        }
        void ScanGuests(Camera camera)
        {
            foreach(var guest in GuestActor.Live)
            {
                if(!guest)continue;
                var knowledge=guest.GetComponent<GuestKnowledge>();
                var state=knowledge?knowledge.State:KnowledgeState.Calm;
                // A guest seen for the first time only records its state, so a guest that is first
                // seen already confirmed never jolts the screen.
                if(knownStates.TryGetValue(guest,out var previous)&&previous!=KnowledgeState.ConfirmedCrime&&state==KnowledgeState.ConfirmedCrime
                   &&camera&&Vector3.Distance(camera.transform.position,guest.transform.position)<=crimeRange)pulse=1;
                knownStates[guest]=state;
            }
        }
        static float LocalHealthFraction()
        {
            foreach(var player in NetworkPlayer.LivePlayers)
            {
                if(!player||!player.IsLocalPlayer)continue;
                var health=player.GetComponent<NetworkHealth>();
                // A dead player, or one without health, counts as full health and so adds no hurt
                // weight.
                return health&&!health.IsDead?health.Fraction:1f;
            }
            return 1f;
        }
        /// <summary>
        /// Example: health 0.6 gives 0.4 × 1.25 = 0.5 hurt, which FeedbackWeight shows as 0.4
        /// unless the pulse is higher. Health of 0.2 or less gives full hurt.
        /// </summary>
        public static float HurtWeight(float healthFraction)=>Mathf.Clamp01((1-Mathf.Clamp01(healthFraction))*1.25f);
        public static float FeedbackWeight(float hurt,float pulse)=>Mathf.Clamp01(Mathf.Max(hurt*.8f,pulse));
    }
}
