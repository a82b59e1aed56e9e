/*
 * Runs a networked two-hand rope mechanism, a throwable bottle that spills fire, and a three-day
 * tribute campaign. Operate samples clicks and the tie button and forwards them to WorkServerRpc,
 * which checks each stroke with LorrenixMechanismRules.Stroke, updates synced state, calls the
 * subclass Haul and broadcasts audio. Update advances the tie hold on the server and animates the
 * hands on every peer. The run progress records each voyage id once, and after three completed
 * days it either fails the run or starts the next period.
 */
using PurrNet;
using UnityEngine;
using UnityEngine.Scripting;
using Player;

namespace Lorrenix
{
    /// <summary>Two-hand rope stroke control. Subclasses perform the physical action once per valid stroke.</summary>
    [Preserve] public abstract class LorrenixRopeControl : LorrenixHandControl
    {
        public SyncVar<bool> tied = new(true);
        public SyncVar<float> tieProgress = new();
        public SyncVar<int> strokeCount = new(), shownHand = new(-1);
        public SyncVar<double> pullAt = new();
        public Transform leftHand, rightHand;
        /// <summary>
        /// A tieStarted of zero means no tie hold is in progress, and a lastHand of -1 means no
        /// stroke has been made yet.
        /// </summary>
        protected int lastHand=-1; double previousStroke=-10, tieStarted, lastTiePulse;
        float nextSend; bool localTie, firstFrame=true;
        public override string ControlHint => "Alternate Main / Secondary to haul · hold F / Y to tie · X / B lets go";
        public override string Prompt => tied.value ? "Untie and grip rope" : "Grip rope · unsecured rope runs out";
        /// <summary>
        /// A new controller always starts untied, with stroke and tie state cleared.
        /// </summary>
        protected override void Claimed(){tied.value=false;lastHand=-1;previousStroke=-10;tieStarted=lastTiePulse=0;tieProgress.value=0;}
        protected override void Released(){tieProgress.value=0; tieStarted=0;}
        abstract protected void Haul();
        protected override void Operate(PlayerMotor motor)
        {
            // Without a LorrenixHandInput component, tie always reads false.
            var hand=motor.GetComponent<LorrenixHandInput>(); bool tie=hand!=null&&hand.TieHeld;
            int click=-1;
            // A press during the first frame after the control becomes occupied is ignored,
            // because Update only re-arms firstFrame while nobody occupies the control.
            if(!firstFrame){ if(motor.GetAction("MainInteract").WasPressedThisFrame())click=0;
                else if(motor.GetAction("SecondaryInteract").WasPressedThisFrame())click=1; }
            firstFrame=false;
            // Sends on a click, on a tie change, or every 0.05s as a heartbeat. A held tie
            // therefore refreshes lastTiePulse about 20 times a second, well inside the server's
            // 0.2s window.
            if(click>=0||tie!=localTie||Time.unscaledTime>=nextSend){WorkServerRpc(click,tie);nextSend=Time.unscaledTime+.05f;localTie=tie;}
        }
        [ServerRpc(requireOwnership: false)]
        void WorkServerRpc(int hand,bool tie,RPCInfo info=default)
        {
            if(!Authorized(info))return; double now=LorrenixWater.Seconds;
            // Tie messages return early, and only the first pulse sets the hold's start time.
            if(tie){lastTiePulse=now;if(tieStarted<=0)tieStarted=now;return;}
            // Any message other than a tie, including a heartbeat carrying click -1, cancels tie
            // progress.
            tieStarted=0;tieProgress.value=0;
            if(!LorrenixMechanismRules.Stroke(hand,lastHand,now,previousStroke))return;
            // Each stroke the rules accept updates the synced state that drives the hand animation
            // before Haul runs.
            lastHand=hand; shownHand.value=hand; pullAt.value=now;previousStroke=now;strokeCount.value++; Haul(); PullObserversRpc();
        }
        [ObserversRpc(runLocally: true)] void PullObserversRpc() { LorrenixMechanismAudio.Emit(transform.position, "Rope"); }
        [ObserversRpc(runLocally: true)] void KnotObserversRpc() { LorrenixMechanismAudio.Emit(transform.position, "Knot"); }
        public void TieForHub() {if(isServer){tied.value=true;tieProgress.value=0;}}
        protected override void Update()
        {
            base.Update(); if(!IsOccupied)firstFrame=true;
            if(isServer && IsOccupied && tieStarted>0)
            {
                double now=LorrenixWater.Seconds;
                // If no tie pulse arrives for more than 0.2s, the hold is cancelled.
                if(now-lastTiePulse>.2){tieStarted=0;tieProgress.value=0;}
                else {tieProgress.value=Mathf.Clamp01((float)(now-tieStarted)/LorrenixMechanismRules.TieSeconds);
                    // A finished knot ties the rope, plays the knot sound and forces the
                    // controller out.
                    if(tieProgress.value>=1){tied.value=true;KnotObserversRpc();ServerExit(Controller);}}
            }
            float a=(float)(LorrenixWater.Seconds-pullAt.value);
            // Makes a 0.3s sine dip that peaks at 0.22. For example, a = 0.15 gives sin(π/2)·0.22
            // = 0.22, and any a outside [0, 0.3) gives 0.
            float s=a>=0&&a<.3f?Mathf.Sin(a/.3f*Mathf.PI)*.22f:0;
            if(leftHand)leftHand.localPosition=new Vector3(-.12f,-(shownHand.value==0?s:0),.15f);
            if(rightHand)rightHand.localPosition=new Vector3(.12f,-(shownHand.value==1?s:0),.15f);
        }
    }

    /// <summary>Single-use breaking bottle that spills fire where it lands.</summary>
    [Preserve] public sealed class LorrenixRum : NetworkBehaviour, IPhysicalThrownImpactPolicy
    {
        /// <summary>Impact is an immediate physical effect, never an inventory material.</summary>
        public bool ResolveThrownImpact(Collision collision)
        {
            var item=GetComponent<LorrenixItem>(); var s=LorrenixSessionState.Current;
            // Returning false means the impact is not handled here.
            if(!isServer||!s||s.IsTransitioning||!item||item.Unpaid)return false;
            var fire=s.GetComponent<LorrenixFire>(); if(!fire)return false;
            // Fire spills at the collision's first contact point.
            fire.Spill(collision.GetContact(0).point,false); item.DestroyItem(); return true;
        }

        /// <summary>Server-only: spills at the item's own position.</summary>
        public void Shot()
        {
            var item=GetComponent<LorrenixItem>(); var s=LorrenixSessionState.Current;
            if(!isServer||!s||s.IsTransitioning||!item||item.Unpaid)return;
            var fire=s.GetComponent<LorrenixFire>(); if(!fire)return;
            fire.Spill(transform.position,true); item.DestroyItem();
        }
    }

    /// <summary>Pure Tribute rule table. Each period lasts three completed days.</summary>
    public static class LorrenixTributeRules
    {
        /// <summary>
        /// Period 0 needs 120 coins and period 2 needs 240.
        /// </summary>
        public static int Target(int period) { return 120 + Mathf.Max(0, period) * 60; }
        /// <summary>
        /// An authored value of 100 in period 2 becomes round(100·1.5) = 150.
        /// </summary>
        public static int ContractValue(int authored, int period) { return Mathf.RoundToInt(Mathf.Max(0, authored) * (1f + .25f * Mathf.Max(0, period))); }
        public static bool Deadline(int completedDays) { return completedDays >= 3; }
        public static string Rank(int period) { return period <= 0 ? "Small-time pirates" : period == 1 ? "Successful smugglers" : period == 2 ? "Feared crew" : "Wealthy operation"; }
    }

    /// <summary>Server authority for the multi-period Blackbeard Tribute campaign.</summary>
    [Preserve] public sealed class LorrenixRunProgress : NetworkBehaviour
    {
        public SyncVar<int> day=new(1), period=new(), completedDays=new(), earnings=new();
        public SyncVar<bool> failed=new(); public SyncVar<string> result=new("");
        /// <summary>
        /// Settled ids are kept only in server memory and are never synced.
        /// </summary>
        readonly System.Collections.Generic.HashSet<string> settledVoyages=new();
        public int Target => LorrenixTributeRules.Target(period.value);
        public int DaysLeft => Mathf.Max(0, 3-completedDays.value);
        /// <summary>Records one non-replayable voyage.</summary>
        public bool CompleteVoyage(string id,int netEarnings)
        {
            // HashSet.Add both rejects a repeated id and records a new one.
            if(!isServer || failed.value || string.IsNullOrEmpty(id) || !settledVoyages.Add(id))return false;
            // Negative earnings count as zero, but the voyage still completes a day.
            earnings.value += Mathf.Max(0,netEarnings); completedDays.value++;
            if(LorrenixTributeRules.Deadline(completedDays.value))
            {
                // A failed run returns without advancing the day, and failed blocks every later
                // voyage.
                if(earnings.value<Target){ failed.value=true; result.value=$"Blackbeard's Tribute missed: {earnings.value}/{Target} coins earned in three days.";return true;}
                result.value=$"Tribute met: {earnings.value}/{Target}. A new three-day period begins.";
                // For example, earning 130 in period 0 meets the target of 120 and moves to period
                // 1, whose target is 180.
                period.value++; completedDays.value=0; earnings.value=0;
            }
            day.value++; return true;
        }
    }
}
