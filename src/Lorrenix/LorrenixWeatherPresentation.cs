/*
 * Drives local weather visuals and sound from the LorrenixWeather component on the same object.
 * Start builds four world-space box emitters and, when possible, a looping rain sound. Once the
 * weather is spawned and a local view camera exists, LateUpdate moves those emitters around the
 * camera and scales their rates by weather state, shelter and hurricane weight. It also rewrites
 * fog, sun, ambient light, a cloned skybox and global sky shader values each frame. OnDestroy
 * stops the sound and restores the skybox captured at Start if the clone is still active.
 */
using PurrNet;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Lorrenix
{
    // Camera-following, non-networked precipitation. It is private presentation:
    // no RPCs and no rigidbody, collider, or deck physics are created.
    public sealed class LorrenixWeatherPresentation : MonoBehaviour
    {
        public Material particleMaterial;
        public Material skyMaterial;
        public AudioClip rainClip;
        /// <summary>
        /// runtimeSky is a copy of skyMaterial, so per-frame SetColor calls leave the shared asset
        /// alone; previousSky is what OnDestroy puts back.
        /// </summary>
        Material runtimeSky, previousSky;
        ParticleSystem rain, snow, mist, hurricane;
        Light sun;
        /// <summary>
        /// Values the found sun and the ambient light had when it was captured; dimming always
        /// starts from these.
        /// </summary>
        float clearIntensity;
        Color clearColor, clearAmbient;
        Mosaic.Audios.Runtime.Core.Handles.Abstractions.IAudioHandle weatherAudio;
        LorrenixWeather weather;
        /// <summary>
        /// Environment value used in the last sun search; a change forces a new search.
        /// </summary>
        string lightingEnvironment;
        void Start()
        {
            weather = GetComponent<LorrenixWeather>();
            previousSky = RenderSettings.skybox;
            // Without a sky material runtimeSky stays null and the whole sky block in LateUpdate
            // is skipped.
            if (skyMaterial) runtimeSky = new Material(skyMaterial);
            rain = Emitter("Rain", 1100, .018f, new Color(.70f, .85f, .92f, .45f), 1.3f, -18f, 12f);
            snow = Emitter("Snow", 450, .08f, new Color(.95f, .97f, 1f, .8f), 5f, -2f, 14f);
            mist = Emitter("Sea mist", 80, 5f, new Color(.7f, .8f, .85f, .035f), 7f, .03f, 22f);
            hurricane = Emitter("Hurricane spray", 500, .12f, new Color(.8f, .9f, .95f, .5f), 2f, -4f, 15f);
            // The sound starts silent at volume 0 and LateUpdate raises it with rain; with no clip
            // or no service, weatherAudio stays null and volume updates are skipped.
            if (rainClip && Mosaic.Audios.Runtime.AudioSystem.Service != null)
                weatherAudio = Mosaic.Audios.Runtime.AudioSystem.Service.Play(new Mosaic.Audios.Runtime.Core.Requests.Abstractions.AudioRequest
                {
                    Key = "Lorrenix/WeatherRain",
                    ChannelKey = "SFX",
                    Clip = rainClip,
                    SourceData = new Mosaic.Audios.Runtime.Core.Requests.Abstractions.AudioSourceData
                    { Loop = true, SpatialBlend = 0f, BaseVolume = 0f }
                });
        }
        /// <summary>
        /// Emission starts at 0, so nothing spawns until Set gives a rate. Particles have zero
        /// start speed and move only by velocity: fall on y, wind on x and z. The box is radius*2
        /// square and 2 tall, e.g. rain radius 12 gives 24 x 2 x 24.
        /// </summary>
        ParticleSystem Emitter(string label, int maximum, float size, Color color, float lifetime, float fall, float radius)
        {
            var go = new GameObject(label + " local emitter");
            go.transform.SetParent(transform, false);
            var p = go.AddComponent<ParticleSystem>();
            p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = p.main; main.maxParticles = maximum; main.loop = true;
            main.startLifetime = lifetime; main.startSpeed = 0; main.startSize = size; main.startColor = color;
            // World space keeps emitted particles where they are when the emitter follows the
            // camera.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var shape = p.shape; shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(radius * 2, 2f, radius * 2);
            var velocity = p.velocityOverLifetime; velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World; velocity.y = fall;
            var emission = p.emission; emission.rateOverTime = 0;
            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = particleMaterial; renderer.shadowCastingMode = ShadowCastingMode.Off;
            // Only rain is stretched along its velocity; the other emitters draw plain billboards.
            if (label == "Rain") { renderer.renderMode = ParticleSystemRenderMode.Stretch; renderer.lengthScale = 2; renderer.velocityScale = .03f; }
            p.Play();
            return p;
        }
        void LateUpdate()
        {
            var view = Player.NetworkPlayer.LocalViewCamera;
            if (!weather || !weather.isSpawned || !view) return;
            var state = weather.State;
            var hurricaneWeight = weather.HurricaneWeight(view.transform.position);
            var shelter = LorrenixWeather.Shelter(view.transform.position);
            var wind = weather.WindAt(view.transform.position);
            // At full rain and shelter 1, rain emits 600 per second and snow 75; mist and
            // hurricane rates ignore shelter.
            Set(rain, view.transform.position + Vector3.up * 10f, state.rain * 600 * shelter, wind);
            Set(snow, view.transform.position + Vector3.up * 6f, state.snow * 75 * shelter, wind * .3f);
            Set(mist, view.transform.position, state.mist * 8 + hurricaneWeight * 5, wind * .08f);
            Set(hurricane, view.transform.position + Vector3.up * 3f, hurricaneWeight * 180, wind);
            RenderSettings.fog = true; RenderSettings.fogMode = FogMode.Linear;
            // Hurricane weight pulls visibility toward a cap of 90, e.g. visibility 200 at weight
            // 0.5 gives 145.
            var shellVisibility = Mathf.Lerp(state.visibility, Mathf.Min(state.visibility, 90f), hurricaneWeight);
            // Shelter 0 leaves fog ending at 225; full shelter uses shellVisibility, never beyond
            // 225.
            RenderSettings.fogEndDistance = Mathf.Min(225f, Mathf.Lerp(225f, shellVisibility, shelter));
            // Fog start is 80 at end 225 and reaches a quarter of the end once the end drops 140,
            // e.g. end 85 gives start 21.25.
            RenderSettings.fogStartDistance = Mathf.Lerp(80f, RenderSettings.fogEndDistance * .25f,
                Mathf.Clamp01((225f - RenderSettings.fogEndDistance) / 140f));
            RenderSettings.fogColor = Color.Lerp(new Color(.45f, .65f, .73f), state.sky, shelter);
            // Just past the farthest fog end of 225.
            view.farClipPlane = 240;
            // The sun is searched for when the session environment changes or while none is found,
            // and its clear values are captured then, so later dimming is applied to those values
            // rather than compounded.
            if (lightingEnvironment != LorrenixSessionState.Current.environment.value || !sun)
            {
                lightingEnvironment = LorrenixSessionState.Current.environment.value;
                // A directional light in this object's scene wins; otherwise one in a scene named
                // after the environment.
                var candidates = Object.FindObjectsByType<Light>().Where(l => l.type == LightType.Directional);
                var found = candidates
                    .FirstOrDefault(l => l.gameObject.scene == gameObject.scene);
                if (!found) found = candidates
                    .FirstOrDefault(l => l.gameObject.scene.name == lightingEnvironment);
                // Clear values are taken only when a different light is found, so a dimmed sun is
                // never captured as clear.
                if (found != sun) { sun = found; if (sun) { clearIntensity = sun.intensity; clearColor = sun.color; clearAmbient = RenderSettings.ambientLight; } }
            }
            // Example: rain 1, no snow or hurricane, shelter 1 gives gloom 0.6 and sun intensity
            // 0.64 of clear.
            float gloom = Mathf.Clamp01(state.rain * .6f + state.snow * .35f + hurricaneWeight * .8f) * shelter;
            if (sun) { sun.intensity = clearIntensity * Mathf.Lerp(1, .4f, gloom); sun.color = Color.Lerp(clearColor, new Color(.65f, .72f, .8f), gloom); RenderSettings.ambientLight = Color.Lerp(clearAmbient, new Color(.28f, .36f, .42f), gloom); }
            // Makes uncovered background match the fog.
            view.backgroundColor = RenderSettings.fogColor;
            if (runtimeSky)
            {
                var clearish = new Color(.64f, .8f, .87f);
                var horizon = Color.Lerp(clearish, state.sky, Mathf.Clamp01(gloom + state.mist * .6f));
                var zenith = Color.Lerp(new Color(.13f, .32f, .53f), state.sky * .7f, gloom);
                runtimeSky.SetColor("_Horizon", horizon);
                runtimeSky.SetColor("_Zenith", zenith);
                runtimeSky.SetFloat("_Cloud", Mathf.Lerp(.22f, .9f, gloom));
                // Sky animation runs on the water clock rather than frame time.
                runtimeSky.SetFloat("_SkyTime", (float)LorrenixWater.Seconds);
                runtimeSky.SetFloat("_Storm", Mathf.Clamp01(state.rain * .7f + hurricaneWeight) * shelter);
                runtimeSky.SetFloat("_Mist", state.mist * shelter);
                runtimeSky.SetFloat("_Snow", state.snow * shelter);
                if (sun) runtimeSky.SetVector("_SunDirection", -sun.transform.forward);
                // Assigned every frame so the clone stays the active skybox.
                RenderSettings.skybox = runtimeSky;
                Shader.SetGlobalColor("_LorrenixSkyHorizon", horizon);
                Shader.SetGlobalColor("_LorrenixSkyZenith", zenith);
                Shader.SetGlobalFloat("_LorrenixCloud", Mathf.Lerp(.22f, .9f, gloom));
                // Falls back to straight up when no sun is found.
                Shader.SetGlobalVector("_LorrenixSunDirection", sun ? -sun.transform.forward : Vector3.up);
            }
            if (weatherAudio != null && weatherAudio.IsActive)
            {
                // Full rain under full shelter gives 0.12.
                weatherAudio.Request.SourceData.BaseVolume = state.rain * shelter * .12f;
                weatherAudio.UpdateVolume();
            }
        }
        /// <summary>
        /// Only x and z velocity change, so each emitter keeps the fall speed set in Emitter.
        /// </summary>
        static void Set(ParticleSystem p, Vector3 position, float rate, Vector3 wind)
        {
            p.transform.position = position;
            var e = p.emission; e.rateOverTime = rate;
            var v = p.velocityOverLifetime; v.x = wind.x; v.z = wind.z;
        }
        void OnDestroy()
        {
            if (weatherAudio != null && weatherAudio.IsActive) weatherAudio.Stop();
            if (runtimeSky)
            {
                // Restores only if the clone is still active, keeping any skybox set elsewhere.
                if (RenderSettings.skybox == runtimeSky) RenderSettings.skybox = previousSky;
                Destroy(runtimeSky);
            }
        }
    }
}
