/*
 * Spawns a chalk-style ping marker at a world point, animates it, and removes it after Lifetime
 * seconds. Create builds a frame from the hit normal and the viewing camera, clones a chalk
 * material twice, then builds ribbon strokes, a tinted hand with glow outlines, a rising wisp with
 * embers, and a point light. Fit and Stroke share that frame and an optional surface collider to
 * lay the strokes onto the hit surface. Each LateUpdate derives opacity from PopScale and Fade,
 * poses the hand tapping at the point, and sways the wisp and embers. OnDestroy frees the cloned
 * materials and meshes.
 */
using PurrNet;
using UnityEngine;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace Player
{
    public sealed class WorldMarkerView : MonoBehaviour
    {
        public const float Lifetime = 4;
        /// <summary>
        /// Read from unscaledTime, so the lifetime and animation ignore Time.timeScale.
        /// </summary>
        private float createdAt;
        /// <summary>
        /// The normal points off the surface; tangent and bitangent span the surface plane and act
        /// as the 2D x and y axes for strokes and sway.
        /// </summary>
        private Vector3 hitPoint, normal, tangent, bitangent;
        private Color color;
        private Material chalk, wisp, handGlow;
        private Transform hand;
        /// <summary>
        /// Hand-local data measured by BuildHand; a zero fingerAxis means the finger bones were not
        /// found, and the hand is then left unposed.
        /// </summary>
        private Vector3 fingerAxis, palmAxis, fingerTip, handScale;
        private LineRenderer beam;
        /// <summary>
        /// Collider found just under the hit point, or null; Fit projects stroke points onto it.
        /// </summary>
        private Collider surface;
        private Light glow;
        /// <summary>
        /// Meshes built by Stroke, kept so OnDestroy can free them.
        /// </summary>
        private readonly List<UnityEngine.Mesh> meshes = new();
        private readonly List<Transform> embers = new();

        /// <summary>
        /// Returns null after destroying the half-built object when the chalk material is missing;
        /// a near-zero normal falls back to world up.
        /// </summary>
        public static WorldMarkerView Create(Vector3 position, Vector3 normal, Color color, string label)
        {
            GameObject markerObject = new("World Marker");
            markerObject.transform.position = position;
            WorldMarkerView marker = markerObject.AddComponent<WorldMarkerView>();
            marker.createdAt = Time.unscaledTime;
            marker.hitPoint = position;
            marker.normal = normal.sqrMagnitude > 1e-6f ? normal.normalized : Vector3.up;
            Camera camera = NetworkPlayer.LocalViewCamera ? NetworkPlayer.LocalViewCamera : Camera.main;
            // Orients the sigil by the camera's right vector flattened onto the surface, so it
            // faces the local viewer; world right is used when no camera exists.
            marker.tangent = Vector3.ProjectOnPlane(camera ? camera.transform.right : Vector3.right, marker.normal).normalized;
            // When camera right is nearly parallel to the normal the projection collapses, so
            // world forward is projected instead.
            if (marker.tangent.sqrMagnitude < .1f) marker.tangent = Vector3.ProjectOnPlane(Vector3.forward, marker.normal).normalized;
            marker.bitangent = Vector3.Cross(marker.tangent, marker.normal).normalized;
            marker.color = color;
            Material source = Resources.Load<Material>("DwarfInn/PingChalk");
            if (!source) { Debug.LogError("Missing Resources/DwarfInn/PingChalk material"); UnityProxy.Destroy(markerObject); return null; }
            // Separate clones let chalk and wisp take different glow and edge settings while
            // LateUpdate drives both opacities.
            marker.chalk = new Material(source);
            marker.chalk.SetColor("_Tint", color); marker.chalk.SetFloat("_Glow", 2.0f);
            marker.wisp = new Material(source); marker.wisp.SetColor("_Tint", color);
            marker.wisp.SetFloat("_SoftEdges", 1f); marker.wisp.SetFloat("_Glow", 1.05f);
            // Casts from 8 cm above to 8 cm below the point, ignoring triggers; with no hit,
            // strokes lie on the flat plane.
            if (Physics.Raycast(position + marker.normal * .08f, -marker.normal, out RaycastHit hit, .16f, ~0, QueryTriggerInteraction.Ignore))
                marker.surface = hit.collider;
            marker.BuildSigil();
            marker.BuildHand();
            marker.BuildWisp();
            // A weak point light 12 cm off the surface; LateUpdate scales its 0.28 intensity by
            // opacity.
            GameObject fluorescence = new("Chalk Fluorescence");
            marker.glow = fluorescence.AddComponent<Light>();
            fluorescence.transform.SetParent(markerObject.transform, false);
            fluorescence.transform.position = position + marker.normal * .12f;
            marker.glow.type = LightType.Point; marker.glow.color = color;
            marker.glow.range = .85f; marker.glow.intensity = .28f; marker.glow.shadows = LightShadows.None;
            return marker;
        }

        /// <summary>
        /// Maps a 2D point in tangent/bitangent units to world space, following uneven geometry by
        /// casting onto the surface from 25 cm above, and lifts the result 4 mm along the normal so
        /// the stroke sits just above it.
        /// </summary>
        private Vector3 Fit(Vector2 p)
        {
            Vector3 source = hitPoint + tangent * p.x + bitangent * p.y;
            if (surface && surface.Raycast(new Ray(source + normal * .25f, -normal), out RaycastHit hit, .5f))
                return hit.point + hit.normal * .004f;
            return source + normal * .004f;
        }

        /// <summary>
        /// Builds a ribbon with two vertices per point, offset half the width to either side. For 5
        /// open points: 10 vertices, 4 segments, 24 indices; a loop adds a closing segment whose b
        /// index wraps to vertex 0.
        /// </summary>
        private void Stroke(string name, IList<Vector2> points, float width, bool loop = false)
        {
            Vector3[] vertices = new Vector3[points.Count * 2];
            Vector2[] uv = new Vector2[vertices.Length];
            int segments = loop ? points.Count : points.Count - 1;
            int[] triangles = new int[segments * 6];
            for (int i = 0; i < points.Count; i++)
            {
                // Interior points use the difference of both neighbours; open ends fall back to a
                // one-sided difference.
                Vector2 previous = points[Mathf.Max(0, i - 1)], next = points[Mathf.Min(points.Count - 1, i + 1)];
                if (loop) { previous = points[(i + points.Count - 1) % points.Count]; next = points[(i + 1) % points.Count]; }
                Vector2 direction = (next - previous).normalized;
                Vector2 side = new(-direction.y, direction.x); side *= width * .5f;
                // Stored in the marker's local space, which matches the stroke child parented with
                // an identity local transform.
                vertices[i * 2] = transform.InverseTransformPoint(Fit(points[i] - side));
                vertices[i * 2 + 1] = transform.InverseTransformPoint(Fit(points[i] + side));
                // UVs come from the flat 2D coordinates times 5, so texture density ignores how
                // Fit bends the ribbon.
                uv[i * 2] = points[i] * 5 - side * 5; uv[i * 2 + 1] = points[i] * 5 + side * 5;
                if (i >= segments) continue;
                int a = i * 2, b = ((i + 1) % points.Count) * 2, t = i * 6;
                triangles[t] = a; triangles[t + 1] = a + 1; triangles[t + 2] = b;
                triangles[t + 3] = b; triangles[t + 4] = a + 1; triangles[t + 5] = b + 1;
            }
            UnityEngine.Mesh mesh = new()
            {
                name = name, vertices = vertices, uv = uv,
                triangles = triangles
            };
            Color[] colors = new Color[vertices.Length];
            for (int i = 0; i < colors.Length; i++) colors[i] = Color.white;
            mesh.colors = colors;
            mesh.RecalculateNormals(); mesh.RecalculateBounds(); meshes.Add(mesh);
            GameObject stroke = new(name, typeof(MeshFilter), typeof(MeshRenderer));
            stroke.transform.SetParent(transform, false);
            stroke.GetComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = stroke.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = chalk; renderer.shadowCastingMode = ShadowCastingMode.Off;
        }
        /// <summary>
        /// Draws a wobbly ring of radius 0.32 (wobble at most 0.011) from 80 points, plus four
        /// marks at 90 degree steps, each an outward chevron tipped at 0.27 with a short inward
        /// tick to 0.205.
        /// </summary>
        private void BuildSigil()
        {
            List<Vector2> ring = new();
            for (int i = 0; i < 80; i++)
            {
                float angle = i * Mathf.PI * 2 / 80;
                float radius = .32f + .007f * Mathf.Sin(angle * 7) + .004f * Mathf.Cos(angle * 13);
                ring.Add(new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius);
            }
            Stroke("Chalk Ring", ring, .018f, true);
            for (int i = 0; i < 4; i++)
            {
                float angle = i * Mathf.PI * .5f;
                Vector2 direction = new(Mathf.Cos(angle), Mathf.Sin(angle)), side = new(-direction.y, direction.x);
                Stroke("Dwarf Rune " + i, new[]
                {
                    direction * .235f - side * .03f,
                    direction * .27f,
                    direction * .235f + side * .03f,
                    direction * .235f,
                    direction * .205f
                }, .012f);
            }
        }

        /// <summary>
        /// Any missing asset or bone ends this early, leaving later fields unset; LateUpdate checks
        /// hand, fingerAxis and handGlow before use.
        /// </summary>
        private void BuildHand()
        {
            GameObject prefab = Resources.Load<GameObject>("DwarfInn/PingVisual");
            if (!prefab) { Debug.LogError("Missing Resources/DwarfInn/PingVisual"); return; }
            hand = UnityProxy.Instantiate(prefab, transform).transform; hand.name = "Ping Hand";
            handScale = hand.localScale;
            Transform fingerBase = null, fingerJoint = null;
            foreach (Transform bone in hand.GetComponentsInChildren<Transform>(true))
            {
                if (bone.name == "Bone.010") fingerBase = bone;
                if (bone.name == "Bone.011") fingerJoint = bone;
            }
            if (!fingerBase || !fingerJoint) { Debug.LogError("Ping index finger bones missing"); return; }
            fingerAxis = hand.InverseTransformDirection((fingerJoint.position - fingerBase.position).normalized);
            palmAxis = Vector3.up;
            fingerTip = hand.InverseTransformPoint(fingerJoint.position);
            // The tip becomes the baked skin vertex reaching furthest along the base-to-joint
            // direction, so the visible fingertip, not the bone, is placed on the point.
            Vector3 outward = (fingerTip - hand.InverseTransformPoint(fingerBase.position)).normalized;
            float outwardExtent = Vector3.Dot(fingerTip, outward);
            foreach (SkinnedMeshRenderer renderer in hand.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                UnityEngine.Mesh baked = new();
                renderer.BakeMesh(baked);
                foreach (Vector3 vertex in baked.vertices)
                {
                    // Baked vertices are in the renderer's local space, so they go through world
                    // space into hand space to match fingerTip.
                    Vector3 local = hand.InverseTransformPoint(renderer.transform.TransformPoint(vertex));
                    float extent = Vector3.Dot(local, outward);
                    if (extent <= outwardExtent) continue;
                    outwardExtent = extent;
                    fingerTip = local;
                }
                UnityProxy.Destroy(baked);
            }
            // A property block tints each renderer without cloning its materials.
            MaterialPropertyBlock properties = new();
            foreach (Renderer r in hand.GetComponentsInChildren<Renderer>(true))
            {
                r.GetPropertyBlock(properties);
                properties.SetColor("_BaseColor", color); properties.SetColor("_Color", color);
                properties.SetColor("_EmissionColor", color * .035f);
                r.SetPropertyBlock(properties);
                r.shadowCastingMode = ShadowCastingMode.Off;
            }
            Material source = Resources.Load<Material>("DwarfInn/PingHandGlow");
            if (!source) { Debug.LogError("Missing Resources/DwarfInn/PingHandGlow material"); return; }
            handGlow = new(source);
            handGlow.SetColor("_Tint", color);
            foreach (SkinnedMeshRenderer handRenderer in hand.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Each outline reuses the hand's mesh and bones so it deforms with the hand, with
                // the glow material on every submesh.
                SkinnedMeshRenderer outline = new GameObject("Player Colour Glow Outline")
                    .AddComponent<SkinnedMeshRenderer>();
                outline.transform.SetParent(handRenderer.transform, false);
                outline.sharedMesh = handRenderer.sharedMesh; outline.bones = handRenderer.bones; outline.rootBone = handRenderer.rootBone;
                outline.localBounds = handRenderer.localBounds; outline.updateWhenOffscreen = true;
                Material[] materials = new Material[handRenderer.sharedMesh.subMeshCount];
                for (int layer = 0; layer < materials.Length; layer++) materials[layer] = handGlow;
                outline.sharedMaterials = materials;
                outline.shadowCastingMode = ShadowCastingMode.Off; outline.receiveShadows = false;
            }
        }

        /// <summary>
        /// Passes the finger and palm axes, the direction from fingerBase to target, and up to
        /// RigHandIKMath.AlignAxes.
        /// </summary>
        public static Quaternion PointingRotation(Vector3 localFinger, Vector3 localPalm,
            Vector3 fingerBase, Vector3 target, Vector3 up)
        {
            return RigHandIKMath.AlignAxes(localFinger, localPalm, (target - fingerBase).normalized, up);
        }
        /// <summary>
        /// Fingertip height for a repeating 0.8 s tap: zero in the first 16% and last 10% of each
        /// cycle, a sin squared hump between, peaking at 0.14 about 0.42 s in; age 0.1 gives 0.
        /// </summary>
        public static float TapClearance(float age)
        {
            float t = Mathf.Repeat(age, .8f) / .8f;
            if (t < .16f || t > .9f) return 0;
            return .14f * Mathf.Pow(Mathf.Sin(Mathf.InverseLerp(.16f, .9f, t) * Mathf.PI), 2);
        }
        /// <summary>
        /// Aligns the finger with -normal and the palm with the tangent, then spins that pose about
        /// the normal at 85 degrees per second.
        /// </summary>
        public static Quaternion TappingRotation(Vector3 localFinger, Vector3 localPalm,
            Vector3 surfaceNormal, Vector3 surfaceTangent, float age)
        {
            Quaternion aim = RigHandIKMath.AlignAxes(localFinger, localPalm, -surfaceNormal.normalized, surfaceTangent);
            return Quaternion.AngleAxis(age * 85, -surfaceNormal.normalized) * aim;
        }

        /// <summary>
        /// The wisp tapers from 70% width through full width at 45% to nothing, fading from 30%
        /// alpha to clear; the five embers share its material.
        /// </summary>
        private void BuildWisp()
        {
            beam = new GameObject("Lantern Wisp").AddComponent<LineRenderer>();
            beam.transform.SetParent(transform, false); beam.useWorldSpace = false;
            beam.positionCount = 14; beam.widthMultiplier = .1f;
            beam.widthCurve = new AnimationCurve(new Keyframe(0, .7f), new Keyframe(.45f, 1), new Keyframe(1, 0));
            beam.sharedMaterial = wisp; beam.startColor = new Color(1, 1, 1, .3f);
            beam.endColor = new Color(1, 1, 1, 0f); beam.shadowCastingMode = ShadowCastingMode.Off;
            for (int i = 0; i < 5; i++)
            {
                LineRenderer ember = new GameObject("Chalk Ember " + i).AddComponent<LineRenderer>();
                ember.transform.SetParent(transform, false); ember.useWorldSpace = false;
                // Each ember is a fixed 1.4 cm streak along the normal; LateUpdate moves and
                // scales its transform, not its points.
                ember.positionCount = 2; ember.SetPosition(0, Vector3.zero); ember.SetPosition(1, normal * .014f);
                ember.widthMultiplier = .012f; ember.sharedMaterial = wisp;
                ember.shadowCastingMode = ShadowCastingMode.Off; embers.Add(ember.transform);
            }
        }

        private void LateUpdate()
        {
            float age = Time.unscaledTime - createdAt;
            // Destroying here triggers OnDestroy cleanup.
            if (age >= Lifetime) { UnityProxy.Destroy(gameObject); return; }
            // Opacity rises with PopScale over 0.25 s, holds at 1, then drops with Fade over the
            // last 0.6 s; clamping trims PopScale's tiny overshoot.
            float a = Fade(age) * Mathf.Clamp01(PopScale(age));
            chalk.SetFloat("_Opacity", a); wisp.SetFloat("_Opacity", a);
            if (handGlow) handGlow.SetFloat("_Opacity", a);
            if (glow) glow.intensity = .28f * a;
            if (hand && fingerAxis.sqrMagnitude > .1f)
            {
                Vector3 target = hitPoint + normal * TapClearance(age);
                // The hand grows from 92% to full size during the pop and shrinks to nothing
                // during the fade.
                hand.localScale = handScale * (.92f + .08f * PopScale(age)) * Fade(age);
                Quaternion aim = TappingRotation(fingerAxis, palmAxis, normal, tangent, age);
                // Scale is set first so lossyScale matches this frame, placing the rotated
                // fingertip exactly on target.
                hand.SetPositionAndRotation(target - aim * Vector3.Scale(fingerTip, hand.lossyScale), aim);
            }
            for (int i = 0; i < beam.positionCount; i++)
            {
                // Sway amplitude is multiplied by t, so the base stays on the point while the top
                // drifts up to 2.5 cm.
                float t = i / (float)(beam.positionCount - 1);
                beam.SetPosition(i, normal * (.85f * t) + tangent * (Mathf.Sin(t * 8 - age * 2) * .025f * t) +
                    bitangent * (Mathf.Cos(t * 7 - age * 1.3f) * .025f * t));
            }
            for (int i = 0; i < embers.Count; i++)
            {
                // Each ember loops about every 3 s, offset by a fifth of a cycle, rising from 6 cm
                // to 74 cm; sin(pi t) scaling makes it appear and vanish at zero size.
                float t = Mathf.Repeat(age * .33f + i * .2f, 1);
                embers[i].localPosition = normal * (.06f + t * .68f) + tangent * Mathf.Sin(i * 2.4f + t * 4) * .12f +
                    bitangent * Mathf.Cos(i * 1.9f + t * 3) * .12f;
                embers[i].localScale = Vector3.one * Mathf.Sin(t * Mathf.PI);
            }
        }

        /// <summary>
        /// Baked hand meshes were freed in BuildHand, so only the cloned materials and stroke
        /// meshes remain here.
        /// </summary>
        private void OnDestroy()
        {
            if (chalk) UnityProxy.Destroy(chalk); if (wisp) UnityProxy.Destroy(wisp); if (handGlow) UnityProxy.Destroy(handGlow);
            foreach (UnityEngine.Mesh mesh in meshes) if (mesh) UnityProxy.Destroy(mesh);
        }
        /// <summary>
        /// Oscillates 12% either side of 0.14, two cycles per second.
        /// </summary>
        public static float PulseScale(float age) => .14f * (1 + Mathf.Sin(age * Mathf.PI * 4) * .12f);
        /// <summary>
        /// Eases from 0 at age 0 to 1 at 0.25 s, exceeding 1 by under 0.001 near 0.22 s; age 0.125
        /// gives 0.9.
        /// </summary>
        public static float PopScale(float age)
        {
            float x = Mathf.Clamp01(age / .25f);
            return 1 + 1.2f * Mathf.Pow(x - 1, 3) + .2f * Mathf.Pow(x - 1, 2);
        }
        /// <summary>
        /// 1 until 0.6 s before Lifetime, then linear to 0; age 3.7 gives 0.5.
        /// </summary>
        public static float Fade(float age) => Mathf.Clamp01((Lifetime - age) / .6f);
        /// <summary>
        /// distance/5 held between 1 and 3.5: 10 gives 2, under 5 gives 1, beyond 17.5 gives 3.5.
        /// </summary>
        public static float DistanceScale(float distance) => Mathf.Clamp(distance / 5f, 1f, 3.5f);
    }
}
