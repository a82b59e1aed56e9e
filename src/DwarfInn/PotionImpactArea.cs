/*
 * Shows a short-lived splash marker on the surface where a potion lands: a thin ring at the splash
 * radius, a small wobbly filled disc, and a burst of mist particles. Prepare builds both meshes
 * and the child objects once. Play finds the surface, rebuilds the ring at the requested radius
 * and emits the mist. Update then calls Render each frame, which grows the ring over 0.2 s, hides
 * the disc by 0.25 s and fades the ring until Clear ends the effect at 1.2 s. The playing, started
 * and Radius fields carry this state between Play, Update and Clear.
 */
using PurrNet;
using UnityEngine;
using UnityEngine.Rendering;

namespace DwarfInn
{
    public sealed class PotionImpactArea : MonoBehaviour
    {
        [SerializeField] private Color tint = Color.cyan;
        [SerializeField] private Material material;
        [SerializeField] private Shader boundaryShader;
        /// <summary>
        /// Material built from boundaryShader in Prepare. It is owned by this component and
        /// released in OnDestroy; when it is null the ring falls back to the shared material.
        /// </summary>
        Material boundaryMaterial;
        public const int AreaMistCount = 24;
        private const int Segments = 64;
        private Mesh mesh;
        private Mesh sheetMesh;
        private MeshRenderer display;
        private MeshRenderer sheetDisplay;
        private Transform ring;
        private MaterialPropertyBlock properties;
        private ParticleSystem areaMist;
        /// <summary>
        /// Two vertices per segment: the even index is on the outer edge and the odd index is on
        /// the inner edge. Play refills these arrays for each splash and reuses them.
        /// </summary>
        private readonly Vector3[] vertices = new Vector3[Segments * 2];
        private readonly int[] triangles = new int[Segments * 6];
        private readonly Vector2[] uv = new Vector2[Segments * 2];
        static readonly Unity.Profiling.ProfilerMarker Upload = new Unity.Profiling.ProfilerMarker("DwarfInn.PotionBoundaryMeshUpload");
        private float started;
        private bool playing;
        /// <summary>
        /// True only during the 1.2 s lifetime that Update enforces; it also reads false once Clear
        /// has run.
        /// </summary>
        public bool IsAlive => playing && Time.time - started < 1.2f;
        public float Radius { get; private set; }

        public void ConfigureAuthoring(Material value, Color color)
        {
            material = value;
            tint = color;
            // The shader is looked up by name, so boundaryShader is null if no shader with that
            // name can be found, and Prepare then falls back to the shared material.
            boundaryShader = Shader.Find("ProjectS/PotionBoundary");
        }

        public void Prepare()
        {
            // The mesh doubles as the "already prepared" flag, so Play can call this on every
            // splash and the objects are built only once.
            if (mesh) return;
            var ringObject = new GameObject("Splash boundary");
            ringObject.transform.SetParent(transform, false);
            ring = ringObject.transform;
            mesh = new Mesh { name = "Simple potion ring" };
            mesh.MarkDynamic();
            ringObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            // The ring material is built from boundaryShader when one is set; otherwise display
            // uses the shared material.
            boundaryMaterial = boundaryShader ? new Material(boundaryShader) : null;
            display = ringObject.AddComponent<MeshRenderer>();
            display.sharedMaterial = boundaryMaterial ? boundaryMaterial : material;
            display.shadowCastingMode = ShadowCastingMode.Off; display.receiveShadows = false;
            display.enabled = false; properties = new MaterialPropertyBlock();
            // Only a child named "Mist" is used. Its own emission, collision, size growth and
            // BloodParticleCollision are switched off so that it shows only the particles
            // EmitAreaMist emits by hand.
            var mistTransform = transform.Find("Mist");
            if (mistTransform)
            {
                areaMist = mistTransform.GetComponent<ParticleSystem>();
                if (areaMist)
                {
                    var emission = areaMist.emission;
                    emission.enabled = false;
                    var splashCollision = areaMist.collision;
                    splashCollision.enabled = false;
                    var staleCollision = mistTransform.GetComponent<BloodParticleCollision>();
                    if (staleCollision) staleCollision.enabled = false;
                    var growth = areaMist.sizeOverLifetime;
                    growth.enabled = false;
                }
            }

            var sheetObject = new GameObject("Impact splash sheet");
            // The sheet is parented to the ring, so it follows the ring's position, surface
            // rotation and the grow-in scale set in Render.
            sheetObject.transform.SetParent(ringObject.transform, false);
            sheetMesh = new Mesh { name = "Potion splash sheet" };
            var sheetVertices = new Vector3[Segments + 1];
            var sheetTriangles = new int[Segments * 3];
            var sheetUv = new Vector2[Segments + 1];
            for (var segment = 0; segment < Segments; segment++)
            {
                var angle = segment * Mathf.PI * 2f / Segments;
                // The radius varies between about 0.32 and 0.44 around the circle, which gives an
                // irregular edge. The sheet is built once and never resized, so its size does not
                // depend on the splash radius.
                var radialScale = 0.38f + 0.035f * Mathf.Sin(angle * 7f) + 0.025f * Mathf.Cos(angle * 11f);
                sheetVertices[segment + 1] = new Vector3(Mathf.Cos(angle), 0.001f, Mathf.Sin(angle)) * radialScale;
                // Triangle fan around centre vertex 0. The modulo wraps the last segment back to
                // vertex 1, so for segment 63 the triangle is (0, 64, 1).
                sheetTriangles[segment * 3] = 0; sheetTriangles[segment * 3 + 1] = segment + 1; sheetTriangles[segment * 3 + 2] = (segment + 1) % Segments + 1;
                sheetUv[segment + 1] = new Vector2(0.5f, 0.5f);
            }

            // Every UV is the texture centre, so the material shows one flat texel rather than a
            // mapped image.
            sheetUv[0] = new Vector2(0.5f, 0.5f);
            sheetMesh.vertices = sheetVertices; sheetMesh.uv = sheetUv; sheetMesh.triangles = sheetTriangles;
            sheetMesh.RecalculateBounds();
            sheetObject.AddComponent<MeshFilter>().sharedMesh = sheetMesh;
            sheetDisplay = sheetObject.AddComponent<MeshRenderer>();
            sheetDisplay.sharedMaterial = material;
            sheetDisplay.shadowCastingMode = ShadowCastingMode.Off; sheetDisplay.receiveShadows = false;
            sheetDisplay.enabled = false;
            // Ring topology never changes, so the indices and UVs are filled here once. Play then
            // replaces only the vertex positions.
            for (var segment = 0; segment < Segments; segment++)
            {
                // Each segment is a quad made of two triangles between this segment's outer/inner
                // pair and the next pair. The modulo closes the loop at segment 63.
                var current = segment * 2; var next = ((segment + 1) % Segments) * 2; var offset = segment * 6;
                triangles[offset] = current; triangles[offset + 1] = next; triangles[offset + 2] = current + 1;
                triangles[offset + 3] = current + 1; triangles[offset + 4] = next; triangles[offset + 5] = next + 1;
                uv[current] = uv[current + 1] = new Vector2(.5f, .5f);
            }
        }

        public void Play(Vector3 impact, Vector3 normal, float radius)
        {
            // Any splash still running is hidden first, so a new Play restarts the timer rather
            // than stacking effects.
            Clear();
            // A missing material or a non-finite or non-positive radius leaves the effect cleared
            // and IsAlive false.
            if (!material || !float.IsFinite(radius) || radius <= 0f) return;

            Prepare();
            Radius = radius; started = Time.time; playing = true;
            // The normal passes through ImpactPose so that a NaN or near-zero normal becomes world
            // up and the rest is normalised.
            normal = PotionSplashPresentation.ImpactPose(Vector3.zero, normal).rotation * Vector3.up;
            var floor = impact;
            // The first probe looks along the impact normal, within 0.3 units from 0.15 above the
            // hit, which catches walls. If that misses, the second probe casts straight down for
            // radius + 0.15. If both miss, the raw impact point and normal are used.
            if (StainSurface.TryFind(impact + normal * .15f, -normal, .3f, null, out var lateral))
            {
                floor = lateral.point; normal = lateral.normal;
            }
            else if (StainSurface.TryFind(impact + Vector3.up * .15f, Vector3.down, radius + .15f, null, out var surface))
            {
                floor = surface.point; normal = surface.normal;
            }

            // The ring is lifted 0.012 along the normal so it sits just above the surface. Its
            // local Y axis is turned to the normal, which is why the ring is built in the XZ
            // plane.
            ring.SetPositionAndRotation(floor + normal * .012f, Quaternion.FromToRotation(Vector3.up, normal));
            using (Upload.Auto())
            {
                for (var segment = 0; segment < Segments; segment++)
                {
                    var angle = segment * Mathf.PI * 2f / Segments;
                    var direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                    // The outer edge is at radius and the inner edge is 0.06 inside it. The inner
                    // edge is clamped to zero, so a radius of 0.04 gives a filled disc instead of
                    // an inverted band.
                    vertices[segment * 2] = direction * radius; vertices[segment * 2 + 1] = direction * Mathf.Max(0f, radius - .06f);
                }
                mesh.Clear(); mesh.vertices = vertices; mesh.uv = uv; mesh.triangles = triangles; mesh.RecalculateBounds();
            }

            EmitAreaMist(floor, normal, radius);
            // Render(0) applies the starting scale and colours in the same frame, before the first
            // Update.
            Render(0f);
        }
        /// <summary>
        /// Spreads AreaMistCount points over a disc. The angle advances by a fixed step per index,
        /// and the distance grows with the square root of the index, so the points cover the area
        /// evenly. Index 0 lands at about 0.136 × radius and index 23 at about 0.930 × radius, so
        /// no point passes 0.94 × radius.
        /// </summary>
        public static Vector2 MistOffset(int index, float radius)
        {
            var angle = index * 2.3999631f; var distance = Mathf.Sqrt((index + .5f) / AreaMistCount) * radius * .94f;
            return new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * distance;
        }
        private void EmitAreaMist(Vector3 center, Vector3 normal, float radius)
        {
            if (!areaMist) return;
            // Mist left from an earlier splash is cleared first. World simulation space keeps the
            // emitted particles where they land if the effect object later moves.
            areaMist.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = areaMist.main; main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Builds two axes that lie along the surface. World forward is used as the reference
            // when the normal is almost vertical, because crossing with a near-parallel up vector
            // would give a near-zero result.
            var right = Vector3.Cross(normal, Mathf.Abs(normal.y) > .9f ? Vector3.forward : Vector3.up).normalized;
            var up = Vector3.Cross(normal, right);
            // The tint is moved 20% toward white and made mostly transparent (alpha 0.2).
            var color = Color.Lerp(tint, Color.white, .2f); color.a = .2f;
            // Particle size is 0.48 × radius. Play runs before Emit so that the hand-emitted
            // particles are simulated.
            var particleSize = radius * .48f; areaMist.Play(false);
            for (var index = 0; index < AreaMistCount; index++)
            {
                var offset = MistOffset(index, radius);
                areaMist.Emit(new ParticleSystem.EmitParams
                {
                    position = center + right * offset.x + up * offset.y + normal * (.06f + particleSize * .5f),
                    velocity = normal * .1f,
                    startSize = particleSize,
                    startLifetime = .9f + index % 4 * .08f,
                    startColor = color
                }, 1);
            }
        }

        private void Update()
        {
            if (!playing) return;
            var age = Time.time - started;
            // At 1.2 s the effect hides itself. The same limit appears in IsAlive and
            // BoundaryOpacity and must stay in step with them.
            if (age >= 1.2f) { Clear(); return; }
            Render(age);
        }

        private void Render(float age)
        {
            if (!display) return;
            // The ring, and the sheet through parenting, scale from 0 to full size over the first
            // 0.2 s. At age 0.1 the scale is 0.5.
            ring.localScale = Vector3.one * Mathf.Clamp01(age / .2f);
            var color = tint; color.a = BoundaryOpacity(age);
            // One property block is reused for both renderers. It is set for the ring first, then
            // its colour is overwritten for the sheet.
            properties.SetColor("_BaseColor", color);
            display.SetPropertyBlock(properties); display.enabled = playing;
            // The sheet fades from alpha 0.8 to 0 over 0.25 s; at age 0.125 the alpha is 0.4.
            color.a = .8f * Mathf.Clamp01(1f - age / .25f);
            properties.SetColor("_BaseColor", color); sheetDisplay.SetPropertyBlock(properties);
            sheetDisplay.enabled = playing && age < .25f;
        }

        /// <summary>
        /// Alpha stays at 0.8 until age 0.6, then falls linearly to 0 at 1.2. At age 0.9 it is 0.8
        /// × 0.5 = 0.4.
        /// </summary>
        public static float BoundaryOpacity(float age) => .8f * Mathf.Clamp01((1.2f - age) / .6f);

        private void Clear()
        {
            playing = false; Radius = 0f;
            if (display) display.enabled = false;
            if (sheetDisplay) sheetDisplay.enabled = false;
        }
        private void OnDisable() { Clear(); }
        private void OnDestroy()
        {
            // Only the meshes and the material that Prepare created are released here. The
            // serialized material belongs to whatever assigned it.
            if (mesh) UnityProxy.Destroy(mesh);
            if (sheetMesh) UnityProxy.Destroy(sheetMesh);
            if (boundaryMaterial) UnityProxy.Destroy(boundaryMaterial);
        }
    }
}
