/*
 * Produces local sea effects near the view camera. `Start` builds one world-space particle system
 * that serves as a shared spray pool, and particles appear only through explicit `Emit` calls.
 * `FoamAt` recycles a ring of 48 foam mesh patches. `LateUpdate` works while a session with a ship
 * is not transitioning: it throws spray at wave crests ahead of the camera, lays stern and bow
 * foam behind moving live ships, and splashes cargo the moment it drops into the water. It then
 * drapes every live patch over the water surface and fades it out over six seconds.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Lorrenix
{
    /// <summary>Wave-shaped foam, pooled whitewater, wakes, wetting, and impact sound for the shared sea.</summary>
    public sealed class LorrenixSeaEffects : MonoBehaviour
    {
        public Material foamMaterial;
        public Material sprayMaterial;
        /// <summary>
        /// Counts only splashes that passed the camera and distance check in `Splash`.
        /// </summary>
        public int SplashCount { get; private set; }
        public int SprayCount => spray ? spray.particleCount : 0;
        private LorrenixWater water;
        private ParticleSystem spray;
        /// <summary>
        /// Holds the wetness of each cargo from the previous frame. A splash fires only on a
        /// dry-to-wet change of cargo already recorded, so the first frame a cargo is seen only
        /// stores its state.
        /// </summary>
        private readonly Dictionary<LorrenixCargo, bool> wetCargo = new Dictionary<LorrenixCargo, bool>();
        /// <summary>
        /// Scratch list of destroyed keys, collected first and removed after the loop, because the
        /// dictionary cannot change while it is being enumerated.
        /// </summary>
        private readonly List<LorrenixCargo> removed = new List<LorrenixCargo>();
        /// <summary>
        /// Ring of foam patches. `cursor` names the next slot to create or overwrite, so once all
        /// 48 exist the oldest patch is reused.
        /// </summary>
        private readonly Foam[] wakes = new Foam[48];
        private int cursor;
        private Camera configuredCamera;
        /// <summary>
        /// Earliest time the next crest spray may be tried. `CrestSpray` keeps attempts at least
        /// 0.2 s apart.
        /// </summary>
        private float nextCrest;
        private readonly Dictionary<LorrenixShip, ShipWake> shipWakes = new Dictionary<LorrenixShip, ShipWake>();
        private readonly List<LorrenixShip> removedShips = new List<LorrenixShip>();

        private void Start()
        {
            water = GetComponent<LorrenixWater>();
            var pool = new GameObject("Sea spray pool");
            pool.transform.SetParent(transform, false);
            spray = pool.AddComponent<ParticleSystem>();
            // The new system is stopped and cleared and its emission turned off, so spray comes
            // only from `Emit` calls.
            spray.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = spray.main;
            main.loop = false;
            main.playOnAwake = false;
            main.maxParticles = 384;
            // World simulation space keeps emitted particles where they were spawned instead of
            // carrying them with the pool object.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.45f, 0.9f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.035f, 0.1f);
            main.gravityModifier = 1;
            var emission = spray.emission;
            emission.enabled = false;
            var fade = spray.colorOverLifetime;
            fade.enabled = true;
            var gradient = new Gradient();
            // Over its life each particle shifts from pale blue to white while alpha falls from
            // 0.8 to 0.
            gradient.SetKeys(new[] { new GradientColorKey(new Color(0.75f, 0.92f, 0.96f), 0), new GradientColorKey(Color.white, 1) },
                new[] { new GradientAlphaKey(0.8f, 0), new GradientAlphaKey(0, 1) });
            fade.color = gradient;
            var renderer = pool.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = sprayMaterial;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        public void Splash(Vector3 point, float strength = 1f, bool impactAudio = false)
        {
            // Nothing happens and nothing is counted when there is no local camera or the point is
            // more than 80 m from it.
            if (!spray || !water || !Player.NetworkPlayer.LocalViewCamera || Vector3.Distance(point, Player.NetworkPlayer.LocalViewCamera.transform.position) > 80f) return;
            SplashCount++;
            // The splash is snapped to just above the sampled water surface, whatever height the
            // caller passed.
            point.y = water.Height(point) + 0.03f;
            var session = LorrenixSessionState.Current;
            if (impactAudio && session)
            {
                var presentation = session.GetComponent<LorrenixPresentation>();
                if (presentation) presentation.PlayWaterImpact(point, strength);
            }
            // Strength 1 gives 24 particles. Strength 0.2 gives 5, which is raised to 8, and
            // strength 3 gives 72, which is cut to 60. Velocity is scaled by strength clamped to
            // 0.5–2.
            int count = Mathf.Clamp(Mathf.RoundToInt(strength * 24f), 8, 60);
            for (int i = 0; i < count; i++)
            {
                var direction = Random.insideUnitCircle;
                spray.Emit(new ParticleSystem.EmitParams
                {
                    position = point + new Vector3(direction.x, 0, direction.y) * 0.2f,
                    velocity = new Vector3(direction.x, Random.Range(1.3f, 3f), direction.y) * Mathf.Clamp(strength, 0.5f, 2f),
                }, 1);
            }
            FoamAt(point, 1.5f, 0.65f);
        }

        private void FoamAt(Vector3 point, float size, float strength)
        {
            // Patches are built lazily the first time their slot comes up and are reused after
            // that.
            var patch = wakes[cursor];
            if (patch == null)
            {
                var owner = new GameObject("Sea wake foam");
                owner.transform.SetParent(transform, false);
                patch = new Foam { mesh = new Mesh { name = "Wave-following foam patch" }, renderer = owner.AddComponent<MeshRenderer>() };
                owner.AddComponent<MeshFilter>().sharedMesh = patch.mesh;
                patch.mesh.MarkDynamic();
                // Builds a 5×5 vertex grid with UVs from 0 to 1. Its 4×4 quads, at two triangles
                // each, need 96 indices.
                var uv = new Vector2[25]; var triangles = new int[96]; int z = 0;
                for (int row = 0; row < 5; row++)
                    for (int column = 0; column < 5; column++)
                        uv[row * 5 + column] = new Vector2(column / 4f, row / 4f);
                for (int row = 0; row < 4; row++)
                    for (int column = 0; column < 4; column++)
                    {
                        int start = row * 5 + column;
                        triangles[z++] = start; triangles[z++] = start + 5; triangles[z++] = start + 1;
                        triangles[z++] = start + 1; triangles[z++] = start + 5; triangles[z++] = start + 6;
                    }
                // The vertices start at zero and get real positions on the next `LateUpdate`.
                patch.mesh.vertices = patch.vertices;
                patch.mesh.uv = uv;
                patch.mesh.triangles = triangles;
                patch.renderer.sharedMaterial = foamMaterial;
                patch.renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                patch.renderer.receiveShadows = false;
                wakes[cursor] = patch;
            }
            // Setting age to 0 restarts the six-second life of a reused patch.
            patch.center = point; patch.age = 0; patch.size = size; patch.strength = strength;
            patch.rotation = Random.Range(0, 360);
            cursor = (cursor + 1) % wakes.Length;
        }

        private void LateUpdate()
        {
            if (!water) return;
            var camera = Player.NetworkPlayer.LocalViewCamera;
            // Depth and color textures are switched on in the URP camera data only when the local
            // camera changes.
            if (camera && camera != configuredCamera)
            {
                configuredCamera = camera;
                var data = camera.GetComponent<UniversalAdditionalCameraData>();
                if (data) { data.requiresDepthTexture = true; data.requiresColorTexture = true; }
            }
            var session = LorrenixSessionState.Current;
            if (session && session.ship && !session.IsTransitioning)
            {
                CrestSpray(camera);
                foreach (var ship in LorrenixShip.Live)
                {
                    // Ships sunk deeper than 1 get no wake.
                    if (!ship || ship.SinkDepth > 1) continue;
                    if (!shipWakes.TryGetValue(ship, out var state)) { state = new ShipWake(); shipWakes.Add(ship, state); }
                    var point = ship.transform.position;
                    var motion = point - state.position; motion.y = 0;
                    // Speed comes from horizontal movement since the last frame, so 0.1 m in 0.02
                    // s is 5 m/s. An untracked ship reads 0, so its first frame, or the first
                    // frame after a pause, shows no jump.
                    float speed = state.tracked ? motion.magnitude / Mathf.Max(0.001f, Time.deltaTime) : 0;
                    state.position = point; state.tracked = true;
                    // Foam is laid only at speeds above 0.5 and below 15, at most every 0.16 s per
                    // ship, and within 80 m of the camera.
                    if (speed <= 0.5f || speed >= 15f || Time.time < state.next || !camera || Vector3.Distance(camera.transform.position, point) > 80f) continue;
                    state.next = Time.time + 0.16f;
                    // Stern foam sits 4.8 m behind the ship. Its strength reaches the full 0.65 at
                    // 4 m/s, so at 2 m/s it is 0.325.
                    FoamAt(point - ship.transform.forward * 4.8f, 3f, Mathf.Clamp01(speed / 4f) * 0.65f);
                    // Above 2 m/s, two patches are laid 2 m to each side of a point 4.5 m ahead.
                    // Eight spray particles are added when that bow point is within 70 m of the
                    // camera.
                    if (speed > 2f)
                    {
                        var bow = point + ship.transform.forward * 4.5f;
                        FoamAt(bow + ship.transform.right * 2, 1.6f, 0.5f);
                        FoamAt(bow - ship.transform.right * 2, 1.6f, 0.5f);
                        if (camera && Vector3.Distance(camera.transform.position, bow) < 70f)
                        {
                            var sprayPoint = bow + ship.transform.right * Random.Range(-2f, 2f);
                            sprayPoint.y = water.Height(sprayPoint);
                            spray.Emit(new ParticleSystem.EmitParams { position = sprayPoint, velocity = ship.transform.right * Random.Range(-1.5f, 1.5f) + Vector3.up * 1.4f }, 8);
                        }
                    }
                }
                // Entries for ships that Unity has destroyed are pruned so the dictionary does not
                // keep them.
                removedShips.Clear();
                foreach (var key in shipWakes.Keys) if (!key) removedShips.Add(key);
                foreach (var key in removedShips) shipWakes.Remove(key);
                foreach (var cargo in session.Cargo)
                {
                    if (!cargo) continue;
                    // Cargo counts as wet once it is less than 0.1 above the sampled surface.
                    bool wet = cargo.transform.position.y < water.Height(cargo.transform.position) + 0.1f;
                    if (wetCargo.TryGetValue(cargo, out bool old) && wet && !old)
                        Splash(cargo.transform.position, Mathf.Clamp(cargo.GetComponent<Rigidbody>().linearVelocity.magnitude * 0.4f, 0.5f, 2f), true);
                    wetCargo[cargo] = wet;
                }
                removed.Clear();
                foreach (var cargo in wetCargo.Keys) if (!cargo) removed.Add(cargo);
                foreach (var cargo in removed) wetCargo.Remove(cargo);
            }
            else foreach (var state in shipWakes.Values) state.tracked = false;
            foreach (var patch in wakes)
            {
                if (patch == null) continue; patch.age += Time.deltaTime;
                // A patch is hidden once it is 6 s old and stays idle until `FoamAt` reuses it.
                patch.renderer.enabled = patch.age < 6;
                if (!patch.renderer.enabled) continue;
                // Patches grow by 18 % of their size each second, so at 5 s a patch is 1.9 times
                // its starting size.
                float size = patch.size * (1 + patch.age * 0.18f);
                var rotation = Quaternion.Euler(0, patch.rotation, 0);
                for (int row = 0; row < 5; row++)
                    for (int column = 0; column < 5; column++)
                    {
                        // Each grid vertex is rotated by the patch yaw, lifted to the water height
                        // plus 0.035, and converted to this object's local space, where the patch
                        // objects live.
                        var point = patch.center + rotation * new Vector3((column / 4f - 0.5f) * size, 0, (row / 4f - 0.5f) * size);
                        point.y = water.Height(point) + 0.035f;
                        patch.vertices[row * 5 + column] = transform.InverseTransformPoint(point);
                    }
                patch.mesh.vertices = patch.vertices;
                // Bounds must be recalculated because the vertices move every frame, and stale
                // bounds would cull the patch wrongly.
                patch.mesh.RecalculateBounds();
                // Alpha is strength times the remaining life fraction, so strength 0.65 at 3 s
                // gives 0.325. A per-patch property block leaves the shared material untouched.
                patch.properties.SetColor("_BaseColor", new Color(0.8f, 0.95f, 0.98f, patch.strength * (1f - patch.age / 6)));
                patch.renderer.SetPropertyBlock(patch.properties);
            }
        }

        private void CrestSpray(Camera camera)
        {
            // Runs at most once every 0.2 s and only with a camera.
            if (!camera || Time.time < nextCrest) return;
            nextCrest = Time.time + 0.2f;
            var forward = Vector3.ProjectOnPlane(camera.transform.forward, Vector3.up).normalized;
            var side = Vector3.Cross(Vector3.up, forward);
            // Crest spray drifts along the horizontal direction of `LorrenixWater.WaveA`.
            var windDirection = new Vector3(LorrenixWater.WaveA.x, 0, LorrenixWater.WaveA.y).normalized;
            // Tries up to six random points 6 to 37 m ahead of the camera and −22 to 21 m to the
            // side; the integer overloads of `Random.Range` give whole metres. It takes the first
            // point whose amplitude is at least 0.55 and whose surface is within 2 % of that
            // amplitude, and emits spray and foam only there.
            for (int attempt = 0; attempt < 6; attempt++)
            {
                var point = camera.transform.position + forward * Random.Range(6, 38) + side * Random.Range(-22, 22);
                float crest = water.Amplitude(point);
                if (crest < 0.55f) continue;
                point.y = water.Height(point);
                if (point.y < crest * 0.98f) continue;
                spray.Emit(new ParticleSystem.EmitParams
                {
                    position = point + Vector3.up * 0.06f,
                    velocity = windDirection * Random.Range(0.6f, 1.1f) + Vector3.up * Random.Range(0.6f, 1.2f),
                    startSize = Random.Range(0.05f, 0.12f),
                }, 5);
                FoamAt(point, Random.Range(1.2f, 2.3f), 0.3f);
                break;
            }
        }

        private void OnDestroy()
        {
            // Meshes created in code are destroyed here. Their patch objects are children and are
            // removed along with this object.
            foreach (var patch in wakes) if (patch != null && patch.mesh) Destroy(patch.mesh);
        }

        /// <summary>
        /// Per-ship wake state: the last position, the earliest time of the next foam, and whether
        /// the last position can be trusted for measuring speed.
        /// </summary>
        private sealed class ShipWake { public Vector3 position; public float next; public bool tracked; }
        /// <summary>
        /// One pooled foam patch. Its vertex array and property block are reused every frame to
        /// avoid allocations.
        /// </summary>
        private sealed class Foam
        {
            public Mesh mesh; public MeshRenderer renderer; public Vector3 center; public float size;
            public float age = 20, strength, rotation;
            public Vector3[] vertices = new Vector3[25];
            public MaterialPropertyBlock properties = new MaterialPropertyBlock();
        }
    }
}
