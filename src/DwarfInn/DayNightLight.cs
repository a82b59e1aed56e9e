using UnityEngine;
using UnityEngine.Rendering;


namespace DwarfInn
{
    /// <summary>
    /// Drives the inn's single Directional Light from the game clock and fades the
    /// interior into night as daylight goes.
    ///
    /// The turn itself is cosmetic and runs on every peer; <see cref="InnDayCycle"/>
    /// owns the authoritative clock. Reading the clock here rather than owning a
    /// second one keeps the sun, the timeline and tomorrow's start from ever
    /// disagreeing about what time it is.
    ///
    /// Night is not a separate lighting setup composed every frame. Day and night are
    /// baked as lighting scenarios, and the night scenario is blended over the day one
    /// as daylight fades.
    /// </summary>
    [RequireComponent(typeof(Light))]
    public sealed class DayNightLight : MonoBehaviour
    {
        [SerializeField] InnDayCycle cycle;
        [SerializeField] Light sun;
        [Tooltip("The night colour grade, faded in as daylight goes.")]
        [SerializeField] Volume nightVolume;

        [SerializeField] GameClockTime sunrise = new(6, 0);
        [SerializeField] GameClockTime sunset = new(19, 0);
        [SerializeField, Range(5f, 90f)] float maximumSunElevation = 60f;
        [SerializeField, Range(5f, 90f)] float moonElevation = 35f;
        [Tooltip("Minutes either side of sunrise and sunset over which day fades into night.")]
        [SerializeField, Min(1f)] float twilightMinutes = 45f;

        [SerializeField, Min(0f)] float dayIntensity = 1.6f;
        [SerializeField, Min(0f)] float nightIntensity = 0.3f;
        [SerializeField] Color dayColor = new(1f, 0.937f, 0.843f);
        [SerializeField] Color duskColor = new(1f, 0.55f, 0.3f);
        [SerializeField] Color nightColor = new(0.55f, 0.65f, 1f);

        [Header("Look")]
        [Tooltip("Baked lighting scenario for the day. The night scenario is blended over it as daylight fades.")]
        [SerializeField] string dayScenario = "Day";
        [SerializeField] string nightScenario = "Night";
        [SerializeField, Min(0f)] float daySkyExposure = 1.1f;
        [SerializeField, Min(0f)] float nightSkyExposure = 0.12f;
        [SerializeField] Color dayFog = new(0.46f, 0.42f, 0.36f);
        [SerializeField] Color nightFog = new(0.05f, 0.07f, 0.12f);
        [SerializeField, Min(0f)] float dayFogDensity = 0.008f;
        [SerializeField, Min(0f)] float nightFogDensity = 0.018f;
        [Tooltip("How much brighter the lanterns and the hearth burn at night than by day.")]
        [SerializeField, Min(1f)] float nightLampBoost = 1.6f;
        /// <summary>
        /// Negative so the first applied blend, whatever its weight, is never within the 0.01 step
        /// and always reaches the probe volume.
        /// </summary>
        float appliedBlend = -1f;
        // How much of the look is the night set. Read by anything that is deliberately
        // lit only at night, so that nothing has to maintain its own copy of the clock.
        public static float NightWeight { get; private set; }

        /// <summary>
        /// Takes the night weight, 0 for full day and 1 for full night, and applies every part of
        /// the look from it. Ambient, sky, fog, volume and lamps update in edit mode too; only the
        /// baked scenario blend waits for play.
        /// </summary>
        void ApplyLook(float night)
        {
            NightWeight = night;
            ApplyAmbient(night);

            var sky = RenderSettings.skybox;
            if (sky && sky.HasProperty("_Exposure"))
            {
                sky.SetFloat("_Exposure", Mathf.Lerp(daySkyExposure, nightSkyExposure, night));
            }

            // Environment lighting is re-rendered only after the weight has moved 0.02 since the
            // last update, so at most about fifty updates happen across a full dusk.
            if (Mathf.Abs(night - appliedEnvironment) >= 0.02f)
            {
                appliedEnvironment = night;
                // Re-render the environment lighting as the sky changes instead of
                // leaving it lit only at baked hours.
                DynamicGI.UpdateEnvironment();
            }

            RenderSettings.fogColor = Color.Lerp(dayFog, nightFog, night);
            RenderSettings.fogDensity = Mathf.Lerp(dayFogDensity, nightFogDensity, night);

            if (nightVolume)
            {
                nightVolume.weight = night;
            }

            // The lamp list is gathered once on first use, so lamps spawned later are not boosted;
            // destroyed ones are skipped below.
            if (lamps == null)
            {
                lamps = FindObjectsByType<LightFlicker>(FindObjectsSortMode.None);
            }
            float boost = Mathf.Lerp(1f, nightLampBoost, night);
            for (int i = 0; i < lamps.Length; i++)
            {
                if (lamps[i])
                {
                    lamps[i].SetNightBoost(boost);
                }
            }

            if (!Application.isPlaying)
            {
                return;
            }

            // Finer steps than this could not be seen and would re-blend every frame.
            if (Mathf.Abs(night - appliedBlend) < 0.01f)
            {
                return;
            }

            var probes = ProbeReferenceVolume.instance;
            var set = probes.currentBakingSet;
            if (!set || !Contains(set.lightingScenarios, dayScenario) || !Contains(set.lightingScenarios, nightScenario))
            {
                // No baked night to blend into. The rest of the look is already applied,
                // so the scene stays legible even before the scenarios have been baked.
                return;
            }

            // The blend is always from day towards night, so the active scenario is forced back to
            // day before blending by the night weight.
            if (probes.lightingScenario != dayScenario)
            {
                probes.lightingScenario = dayScenario;
            }
            probes.BlendLightingScenario(nightScenario, night);
            appliedBlend = night;
        }

        static bool Contains(System.Collections.Generic.IReadOnlyList<string> values, string value)
        {
            for (int i = 0; values != null && i < values.Count; i++)
            {
                if (values[i] == value)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Night weight is the complement of daylight, clamped: daylight 0.25 gives 0.75.
        /// </summary>
        public static float LookWeights(float daylight) => 1f - Mathf.Clamp01(daylight);

        void Awake()
        {
            if (!sun)
            {
                sun = GetComponent<Light>();
            }

            // The skybox exposure is changed every frame, so the playing copy works on
            // its own instance and the shared material asset is left untouched.
            if (Application.isPlaying && RenderSettings.skybox)
            {
                RenderSettings.skybox = new Material(RenderSettings.skybox);
            }
        }

        void Update()
        {
            ApplyCurrentClock();
        }

        /// <summary>
        /// Called after the authoritative clock moves, which it may do several times a
        /// frame during a catch-up. Redrawing once with the final reading keeps the
        /// lighting from being re-evaluated once per skipped tick.
        /// </summary>
        public void ApplyCurrentClock()
        {
            if (!cycle)
            {
                cycle = FindFirstObjectByType<InnDayCycle>();
            }

            if (!sun || !cycle || !cycle.Plan)
            {
                return;
            }

            // Elapsed minutes are clamped at zero, so a clock before the day start reads as the
            // start. Example: start 360 plus 1200 elapsed gives 1560, wrapped to 120 with a
            // 1440-minute day.
            float clockMinute = Mathf.Repeat(
                cycle.Plan.DayStartClockMinute + Mathf.Max(0f, cycle.MinutesFromDayStart), DwarfInnDayPlan.MinutesPerDay);
            ApplyAt(clockMinute);
        }

        /// <summary>Pose and shade the rig at a specific clock reading.</summary>
        public void ApplyAt(float clockMinute)
        {
            // The exterior mist follows the same clock as the light.
            var mist = GetComponent<InnExteriorFog>();
            if (mist)
            {
                mist.SetClockMinute(clockMinute);
            }

            if (!sun)
            {
                sun = GetComponent<Light>();
            }

            if (!sun)
            {
                return;
            }

            // Sunrise and sunset are passed as clock minutes, so the sun wraps past midnight the
            // same way the clock does.
            SunPose(clockMinute, sunrise.ClockMinute, sunset.ClockMinute,
                maximumSunElevation, moonElevation, twilightMinutes,
                out float elevation, out float azimuth, out float daylight);

            sun.transform.rotation = Quaternion.Euler(elevation, azimuth, 0f);
            sun.intensity = Mathf.Lerp(nightIntensity, dayIntensity, daylight);
            sun.color = LightColor(daylight, nightColor, duskColor, dayColor);

            ApplyLook(LookWeights(daylight));
        }

        [SerializeField, Range(0f, 1f)] float nightAmbientMultiplier = 0.35f;

        Color authoredAmbient;
        bool ambientCaptured;
        InnAmbientReadability interiorFill;

        /// <summary>
        /// Scales the authored ambient towards the night multiplier: weight 1 with a multiplier of
        /// 0.35 gives 35% of the linear value, then converts it back.
        /// </summary>
        public static Color AmbientAt(Color day, float nightMultiplier, float weight)
        {
            // RenderSettings stores ambient display-encoded; it is dimmed in linear space.
            return (day.linear * Mathf.Lerp(1f, nightMultiplier, Mathf.Clamp01(weight))).gamma;
        }

        void ApplyAmbient(float night)
        {
            // The authored ambient is captured once, before the first dim, so repeated dimming
            // never compounds on an already-dimmed colour.
            if (!ambientCaptured)
            {
                authoredAmbient = RenderSettings.ambientLight;
                ambientCaptured = true;
            }

            RenderSettings.ambientLight = AmbientAt(authoredAmbient, nightAmbientMultiplier, night);

            if (!interiorFill)
            {
                interiorFill = FindFirstObjectByType<InnAmbientReadability>();
            }
            if (interiorFill)
            {
                interiorFill.SetNightWeight(night);
            }
        }

        void OnDisable()
        {
            // Restores the authored ambient and resets the shared weight, so a disabled rig does
            // not leave the scene dark.
            if (ambientCaptured)
            {
                RenderSettings.ambientLight = authoredAmbient;
            }
            ambientCaptured = false;

            if (interiorFill)
            {
                interiorFill.SetNightWeight(0f);
            }

            NightWeight = 0f;
        }

        float appliedEnvironment = -1f;
        LightFlicker[] lamps;


        /// <summary>
        /// Pure sun position for a clock time. Exposed statically so night starts,
        /// twilight and the timeline agree without a live rig.
        /// </summary>
        public static void SunPose(
            float clockMinute, float sunrise, float sunset,
            float maximumSunElevation, float moonElevation, float twilightMinutes,
            out float elevation, out float azimuth, out float daylight)
        {
            // The daylit arc is measured from sunrise around to sunset; the rest of the
            // day is night.
            float arc = Mathf.Repeat(sunset - sunrise, DwarfInnDayPlan.MinutesPerDay);
            // Repeat returns 0 when sunset equals sunrise, which would divide by zero below.
            if (arc <= 0f)
            {
                arc = DwarfInnDayPlan.MinutesPerDay * 0.5f; // Sunrise and sunset coincide: fall back to twelve hours.
            }

            // Minutes since sunrise, wrapped into 0 to 1440. Example: sunrise 360, clock 60 gives
            // 1140, which is night when the arc is 780.
            float age = Mathf.Repeat(clockMinute - sunrise, DwarfInnDayPlan.MinutesPerDay);

            float distanceFromHorizon;
            if (age <= arc)
            {
                float p = age / arc;
                elevation = Mathf.Sin(p * Mathf.PI) * maximumSunElevation;
                azimuth = Mathf.Lerp(90f, 270f, p); // East at sunrise round to west at sunset.
                // Positive minutes to the nearer horizon by day, negative by night, so twilight
                // spans both sides of each horizon crossing.
                distanceFromHorizon = Mathf.Min(age, arc - age);
            }
            else
            {
                float nightSpan = DwarfInnDayPlan.MinutesPerDay - arc;
                float p = (age - arc) / nightSpan;
                elevation = Mathf.Sin(p * Mathf.PI) * moonElevation; // Moon path.
                azimuth = Mathf.Lerp(90f, 270f, p);
                distanceFromHorizon = -Mathf.Min(age - arc, DwarfInnDayPlan.MinutesPerDay - age);
            }

            // Daylight is 0.5 exactly at the horizon and reaches 0 or 1 one twilight length away.
            // With 45 minutes, 22.5 minutes after sunrise gives InverseLerp 0.75, smoothed to
            // about 0.84.
            daylight = Mathf.SmoothStep(0f, 1f,
                Mathf.InverseLerp(-Mathf.Max(1f, twilightMinutes), Mathf.Max(1f, twilightMinutes), distanceFromHorizon));
        }

        /// <summary>Warm by day, cool by night, orange across twilight.</summary>
        public static Color LightColor(float daylight, Color night, Color dusk, Color day)
        {
            // Daylight 0.25 is halfway from night to dusk; 0.75 is halfway from dusk to day.
            return daylight < 0.5f
                ? Color.Lerp(night, dusk, daylight * 2f)
                : Color.Lerp(dusk, day, (daylight - 0.5f) * 2f);
        }
    }
}
