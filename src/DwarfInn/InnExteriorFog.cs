/*
 * Computes exterior visibility from the game clock. Unity's built-in fog is off while the Active
 * instance is enabled, and the saved setting comes back when that instance disables. Active
 * exposes the fog distances and interior bounds to other code.
 */
using UnityEngine;
namespace DwarfInn
{
    [ExecuteAlways]public sealed class InnExteriorFog:MonoBehaviour
    {
        [SerializeField,Min(0)]float startDistance=5f;
        [SerializeField,Min(1)]float dayDistance=80f,nightDistance=10f;
        [SerializeField]Bounds[]interiors;
        bool savedFog;float clockMinute=720f;
        public static InnExteriorFog Active{get;private set;}
        public float StartDistance=>startDistance;
        public float EndDistance=>VisibilityAt(clockMinute,dayDistance,nightDistance);
        public Bounds[]Interiors=>interiors;
        /// <summary>
        /// Opacity rises smoothly from 0 at distance 5 to 1 at the limit. The 5.1 floor keeps the
        /// range non-empty.
        /// </summary>
        public static float OpacityAt(float distance,float limit)=>Mathf.SmoothStep(0,1,Mathf.InverseLerp(5,Mathf.Max(5.1f,limit),distance));
        public static bool IsInside(Vector3 position,Bounds[]rooms)
        {
            if(rooms==null)return false;
            foreach(var room in rooms)if(room.Contains(position))return true;
            return false;
        }
        public void SetClockMinute(float value)=>clockMinute=value;
        public static float VisibilityAt(float clockMinute,float dayDistance,float nightDistance)
        {
            var hour=Mathf.Repeat(clockMinute,DwarfInnDayPlan.MinutesPerDay)/DwarfInnDayPlan.MinutesPerHour;
            if(hour>=6&&hour<=19)return dayDistance;
            // Shifting early hours by 24 makes 19 to 27 one evening ramp. For example, hour 23
            // gives a smoothed 0.5, so distances of 80 and 10 blend to 45.
            if(hour<3)hour+=24;
            var night=hour>=19?Mathf.SmoothStep(0,1,Mathf.InverseLerp(19,27,hour)):1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(3,6,hour));
            return Mathf.Lerp(dayDistance,nightDistance,night);
        }
        void OnEnable(){Active=this;savedFog=RenderSettings.fog;RenderSettings.fog=false;}
        void OnDisable()
        {
            if(Active!=this)return;
            Active=null;RenderSettings.fog=savedFog;
        }
    }
}
