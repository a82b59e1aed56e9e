/*
 * Plays night music with ten-second fades in unscaled time, following the day cycle's clock. On
 * entering night it picks a track from the schedule's 19:00 cue, keyed to the run seed and day,
 * and fades it in. On leaving night it fades out from whatever gain the fade-in had reached, then
 * stops the loop. A missing cycle, plan, run, clock or schedule, or a new run seed, stops playback
 * and clears this state.
 */
using System.Collections.Generic;
using Mosaic.Audios.Runtime.Core.Handles.Abstractions;
using UnityEngine;
namespace DwarfInn
{
    public sealed class InnMusicDirector:MonoBehaviour
    {
        [SerializeField]InnDayCycle cycle;
        [SerializeField]InnMusicSchedule schedule;IAudioHandle handle;string track;int observedSeed;float fadeOutAt=-1,fadeOutGain=1,fadeStartedAt;bool activeNight;
        public const float FadeSeconds=10;
        /// <summary>
        /// Night runs from 19:00 to 7:00, wrapping past midnight.
        /// </summary>
        public static bool IsNightMinute(int minute)=>minute>=19*DwarfInnDayPlan.MinutesPerHour||minute<7*DwarfInnDayPlan.MinutesPerHour;
        public static float FadeGain(float elapsed,bool fadingOut)=>fadingOut?1-Mathf.Clamp01(elapsed/FadeSeconds):Mathf.Clamp01(elapsed/FadeSeconds);
        void Awake(){if(!cycle)cycle=Object.FindFirstObjectByType<InnDayCycle>();}
        void OnDisable(){InnSounds.StopLoop(ref handle);activeNight=false;fadeOutAt=-1;}
        void Update()
        {
            if(!cycle)cycle=Object.FindFirstObjectByType<InnDayCycle>();
            if(!cycle||!cycle.Plan||!cycle.Run||!cycle.HasClock||!schedule){OnDisable();return;}
            if(observedSeed!=cycle.Run.RunSeed){OnDisable();observedSeed=cycle.Run.RunSeed;}
            bool night=IsNightMinute(cycle.ClockMinute);
            if(night&&!activeNight)
            {
                InnSounds.StopLoop(ref handle);
                activeNight=true;fadeOutAt=-1;fadeStartedAt=Time.unscaledTime;
                var cues=schedule.TimedCues;track=null;
                for(int i=0;i<cues.Count;i++)
                {
                    var cue=cues[i];
                    // Cue times are compared as minutes from day start, and only the first 19:00
                    // cue is used. If that cue has no tracks, the night stays silent.
                    if(cue==null||cycle.Plan.MinutesFromDayStart(cue.Time)!=cycle.Plan.MinutesFromDayStart(new(19,0)))continue;
                    if(cue.Tracks==null||cue.Tracks.Count<=0)break;
                    track=cue.Tracks[TrackIndex(observedSeed,cycle.Run.DayIndex,i,cue.Tracks.Count)];break;
                }
            }
            // Example: leaving night 4 seconds into the fade-in stores 0.4. Five seconds into the
            // fade-out the volume is 0.5 × 0.4 = 0.2, and at ten seconds the loop stops.
            if(!night&&activeNight){fadeOutGain=FadeGain(Time.unscaledTime-fadeStartedAt,false);activeNight=false;fadeOutAt=Time.unscaledTime;}
            if(!activeNight&&fadeOutAt<0)return;
            float elapsed=Time.unscaledTime-(fadeOutAt>=0?fadeOutAt:fadeStartedAt);
            if(fadeOutAt>=0&&elapsed>=FadeSeconds){InnSounds.StopLoop(ref handle);fadeOutAt=-1;return;}
            // If the loop is no longer live while a track is set, it is started again.
            if(!InnSounds.IsLiveHandle(handle)&&!string.IsNullOrWhiteSpace(track))handle=InnSounds.PlayAt(track,Vector3.zero,1,0,1);
            InnSounds.SetVolume(handle,track,FadeGain(elapsed,fadeOutAt>=0)*(fadeOutAt>=0?fadeOutGain:1));
        }
        /// <summary>
        /// True only for the step that reaches the target: previous is below it and current is at
        /// or past it.
        /// </summary>
        public static bool Crossed(float previousMinute,float currentMinute,float targetMinute)=>previousMinute<targetMinute&&currentMinute>=targetMinute;
        public static int TrackIndex(int runSeed,int dayIndex,int cueIndex,int trackCount)
        {
            if(trackCount<=1)return 0;
            // Multiplication binds before XOR, so the three scaled values are mixed into one seed.
            // The same run, day and cue give the same index.
            return new System.Random(runSeed*397^dayIndex*31^cueIndex*17).Next(trackCount);
        }
    }
    [System.Serializable]public sealed class TimedMusicCue
    {
        [SerializeField]string id="morning";
        [SerializeField]GameClockTime time=new(7,0);
        [SerializeField]List<string>tracks=new();
        public string Id=>id??string.Empty;
        public GameClockTime Time=>time;
        public IReadOnlyList<string>Tracks=>tracks;
    }
    [CreateAssetMenu(menuName="Project S/Dwarf Inn/Music Schedule")]
    public sealed class InnMusicSchedule:ScriptableObject
    {
        [SerializeField]List<TimedMusicCue>timedCues=new();
        public IReadOnlyList<TimedMusicCue>TimedCues=>timedCues;
    }
}
