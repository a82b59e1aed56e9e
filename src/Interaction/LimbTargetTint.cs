/*
 * Draws a faint tint over whatever ragdoll limb or detached body part the local player's held tool
 * is aimed at. Each frame, LateUpdate asks the held item's interaction which body it aims at,
 * builds hidden overlay renderers for that body with CreateTarget, fades each tracked target
 * toward one or zero, and refreshes overlay visibility, material and strength in UpdateSurfaces.
 * Camera render callbacks then force the strength to zero for every camera except the local view
 * camera and restore it afterwards. Clear and Dispose destroy the overlays and copied meshes
 * whenever aiming stops or the component goes away.
 */
using System.Collections.Generic;
using Physical;
using Player;
using PurrNet;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace Interaction
{
    /// <summary>
    /// Local-only feedback for the body that the currently held tool is pointed at. One small
    /// additive pass per affected mesh: every skinned vertex's tint opacity is the sum of its
    /// weights on the target body's bones, so finger, sleeve, neck, coverall and skin tint
    /// together. The visible skin/clothing meshes are never modified and no pixel outside
    /// the target is ever tinted.
    /// </summary>
    [DefaultExecutionOrder(10100)]
    public sealed class LimbTargetTint : MonoBehaviour
    {
        public const float Strength = 0.12f;
        /// <summary>
        /// Fade moves by unscaledDeltaTime / FadeSeconds per frame; at 60 fps that is about 0.167,
        /// so a full fade in or out takes roughly six frames.
        /// </summary>
        public const float FadeSeconds = 0.1f;

        /// <summary>
        /// One overlay paired with the renderer it copies; masked stays null for rigid MeshRenderer
        /// surfaces, which are tinted over their whole mesh.
        /// </summary>
        private sealed class Surface
        {
            public Renderer renderer;
            public Renderer overlay;
            /// <summary>
            /// The mesh the overlay was built from, compared later to detect that the source
            /// renderer has switched meshes.
            /// </summary>
            public Mesh source;
            public Mesh masked;
            public Material assignedMaterial;
        }

        private sealed class Target
        {
            public Rigidbody body;
            public readonly List<Surface> surfaces = new();
            /// <summary>
            /// Runs from 0 to 1 and scales the tint strength, so fade 0.5 gives a _Strength of
            /// 0.06.
            /// </summary>
            public float fade;
        }

        private readonly List<Target> targets = new();
        private InteractionController controller;
        private PlayerMotor motor;
        private Material material;
        private MaterialPropertyBlock properties;

        public Rigidbody AimedBody { get; private set; }
        public int ActiveSurfaceCount
        {
            get
            {
                var count = 0;
                foreach (var target in targets)
                    count += target.surfaces.Count;
                return count;
            }
        }

        private void Awake()
        {
            properties = new MaterialPropertyBlock();
            controller = GetComponent<InteractionController>();
            // Motor may be absent here; LateUpdate retries the lookup each frame.
            motor = GetComponent<PlayerMotor>();
        }

        private void OnEnable()
        {
            RenderPipelineManager.beginCameraRendering += BeginCamera;
            RenderPipelineManager.endCameraRendering += EndCamera;
        }

        private void BeginCamera(ScriptableRenderContext context, Camera camera)
        {
            // Only the local player's own view camera sees the tint; every other camera gets
            // strength zero for its pass.
            var local = controller && controller.IsLocallyControlled &&
                        camera == NetworkPlayer.LocalViewCamera;
            foreach (var target in targets)
            foreach (var surface in target.surfaces)
            {
                if (!surface.overlay) continue;
                // Reading the current block first keeps _UseMask, which only UpdateSurfaces sets.
                surface.overlay.GetPropertyBlock(properties);
                properties.SetFloat("_Strength", local ? Strength * target.fade : 0f);
                surface.overlay.SetPropertyBlock(properties);
            }
        }

        private void EndCamera(ScriptableRenderContext context, Camera camera)
        {
            foreach (var target in targets)
            foreach (var surface in target.surfaces)
            {
                if (!surface.overlay) continue;
                surface.overlay.GetPropertyBlock(properties);
                // Restores the value UpdateSurfaces wrote, so the zero set for another camera does
                // not carry over to the next camera.
                properties.SetFloat("_Strength", Strength * target.fade);
                surface.overlay.SetPropertyBlock(properties);
            }
        }

        private void LateUpdate()
        {
            using var scope = Actors.InnProfiling.LimbTint.Auto();
            if (!motor) motor = GetComponent<PlayerMotor>();
            var camera = NetworkPlayer.LocalViewCamera;
            // Any failed gate, including a mounted pose, removes every overlay at once instead of
            // fading it out.
            if (!controller || !controller.IsLocallyControlled || !camera ||
                !controller.CanStartInteraction || motor && motor.HasMountedPose)
            {
                Clear();
                return;
            }

            var item = controller.HeldItem;
            var interaction = item ? item.HeldInteraction : null;
            if (!item || item.HasStabGrip || !interaction)
            {
                Clear();
                return;
            }

            // A body counts only if the interaction could run now, reports an aim body, and that
            // body is a ragdoll or detached part rather than a player.
            AimedBody = interaction.CanInteract(controller, out _) &&
                        interaction.TryGetAimBody(controller, out var body) &&
                        LimbTintMask.IsBodyTarget(body)
                ? body
                : null;
            // Contains prevents a second set of overlays for a body that is still fading out.
            if (AimedBody && !Contains(AimedBody))
                targets.Add(CreateTarget(AimedBody));
            // Walks backwards so RemoveAt does not skip the following entry; the aimed target
            // fades in, all others fade out and are disposed once they reach zero or their body is
            // destroyed.
            for (var i = targets.Count - 1; i >= 0; i--)
            {
                var target = targets[i];
                target.fade = Mathf.MoveTowards(target.fade,
                    target.body && target.body == AimedBody ? 1f : 0f,
                    Time.unscaledDeltaTime / FadeSeconds);
                if (!target.body || target.fade <= 0f)
                {
                    Dispose(target);
                    targets.RemoveAt(i);
                }
                else UpdateSurfaces(target);
            }
        }

        private bool Contains(Rigidbody body)
        {
            foreach (var target in targets)
                if (target.body == body)
                    return true;
            return false;
        }

        private static Target CreateTarget(Rigidbody body)
        {
            var target = new Target { body = body };
            var root = body.GetComponentInParent<RagdollHandle>();
            // Overlays cover the whole ragdoll under its handle when there is one, otherwise only
            // the detached body's own hierarchy.
            Component anchor = root ? root.transform : body.transform;
            var follower =
                anchor.GetComponentInChildren<RigRagdollFollower>(true);
            foreach (var renderer in anchor.GetComponentsInChildren<Renderer>(true))
            {
                // Overlays created here carry HideAndDontSave, which includes DontSave, so this
                // skip also stops overlays being layered on other overlays.
                if ((renderer.gameObject.hideFlags & HideFlags.DontSave) != 0)
                    continue;
                if (renderer is SkinnedMeshRenderer skinned)
                {
                    // Bone weights are read on the CPU, so the mesh must be readable, and bone
                    // ownership needs the follower's link table.
                    if (!skinned.sharedMesh || !skinned.sharedMesh.isReadable || !follower)
                        continue;
                    var selected = new bool[skinned.bones.Length];
                    for (var i = 0; i < selected.Length; i++)
                        selected[i] = LimbTintMask.BelongsToBody(skinned.bones[i], body,
                            follower.Links);
                    var colors = LimbTintMask.Build(skinned.sharedMesh, selected);
                    var affected = false;
                    foreach (var color in colors)
                        if (color.a > 0f)
                        {
                            affected = true;
                            break;
                        }
                    // A renderer with no vertex weighted to the target body gets no overlay.
                    if (!affected)
                        continue;
                    // The copied mesh keeps the source geometry and carries the tint mask in its
                    // vertex alpha, leaving the visible mesh unchanged.
                    var mask = UnityProxy.Instantiate(skinned.sharedMesh);
                    mask.name = "Local limb tint";
                    mask.hideFlags = HideFlags.HideAndDontSave;
                    mask.colors = colors;
                    var overlay = OverlayObject(skinned)
                        .AddComponent<SkinnedMeshRenderer>();
                    overlay.sharedMesh = mask;
                    // Sharing bones and root bone makes the overlay deform exactly with the source
                    // renderer.
                    overlay.bones = skinned.bones;
                    overlay.rootBone = skinned.rootBone;
                    overlay.localBounds = skinned.localBounds;
                    overlay.quality = skinned.quality;
                    overlay.updateWhenOffscreen = true;
                    ConfigureOverlay(overlay);
                    target.surfaces.Add(new Surface
                    {
                        renderer = skinned, source = skinned.sharedMesh, masked = mask,
                        overlay = overlay
                    });
                }
                else if (renderer is MeshRenderer mesh &&
                         mesh.GetComponentInParent<Rigidbody>() == body)
                {
                    var filter = mesh.GetComponent<MeshFilter>();
                    if (!filter || !filter.sharedMesh) continue;
                    var go = OverlayObject(mesh);
                    go.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                    var overlay = go.AddComponent<MeshRenderer>();
                    ConfigureOverlay(overlay);
                    target.surfaces.Add(new Surface
                    {
                        renderer = mesh, source = filter.sharedMesh, overlay = overlay
                    });
                }
            }

            return target;
        }

        private static GameObject OverlayObject(Renderer source)
        {
            var go = new GameObject("Local limb tint")
            {
                hideFlags = HideFlags.HideAndDontSave,
                layer = source.gameObject.layer
            };
            // Passing false gives an identity local transform, so the overlay sits exactly on its
            // source.
            go.transform.SetParent(source.transform, false);
            return go;
        }

        private static void ConfigureOverlay(Renderer overlay)
        {
            // Starts hidden until UpdateSurfaces has checked the source and assigned the material.
            overlay.enabled = false;
            overlay.shadowCastingMode = ShadowCastingMode.Off;
            overlay.receiveShadows = false;
            // Shadows and probes are off so the pass adds nothing but the tint itself.
            overlay.lightProbeUsage = LightProbeUsage.Off;
            overlay.reflectionProbeUsage = ReflectionProbeUsage.Off;
        }

        private void UpdateSurfaces(Target target)
        {
            // One material is loaded lazily and shared by every overlay; without the shader,
            // overlays stay disabled.
            if (!material)
            {
                var shader = Resources.Load<Shader>("LimbTargetTint");
                if (!shader) return;
                material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
            }

            foreach (var surface in target.surfaces)
            {
                if (!surface.renderer || !surface.overlay || !surface.source) continue;
                var overlay = surface.overlay;
                // The overlay shows only while its source is visibly drawn with the mesh it was cloned from.
                overlay.enabled = target.body && surface.renderer.enabled &&
                                  surface.renderer.gameObject.activeInHierarchy &&
                                  surface.renderer.shadowCastingMode != ShadowCastingMode.ShadowsOnly &&
                                  (surface.renderer is not SkinnedMeshRenderer skinned ||
                                   skinned.sharedMesh == surface.source);
                // Assign the tint material to every submesh once, then reuse it.
                if (surface.assignedMaterial != material)
                {
                    var materials = new Material[surface.source.subMeshCount];
                    for (var i = 0; i < materials.Length; i++)
                        materials[i] = material;
                    surface.overlay.sharedMaterials = materials;
                    surface.assignedMaterial = material;
                }

                // Blend shape weights are copied every frame so the clone keeps matching facial or
                // corrective shapes.
                if (surface.renderer is SkinnedMeshRenderer source &&
                    surface.overlay is SkinnedMeshRenderer clone)
                    for (var i = 0; i < surface.source.blendShapeCount; i++)
                        clone.SetBlendShapeWeight(i, source.GetBlendShapeWeight(i));

                // Clearing drops values left from camera callbacks before the strength and mask
                // flag are written again.
                properties.Clear();
                properties.SetFloat("_Strength", Strength * target.fade);
                // 1 makes the shader use vertex alpha for skinned copies; 0 tints rigid meshes
                // uniformly.
                properties.SetFloat("_UseMask", surface.masked ? 1f : 0f);
                surface.overlay.SetPropertyBlock(properties);
            }
        }

        /// <summary>
        /// Public so other code can drop every tint immediately without waiting for a fade.
        /// </summary>
        public void Clear()
        {
            AimedBody = null;
            foreach (var target in targets)
                Dispose(target);
            targets.Clear();
        }

        private static void Dispose(Target target)
        {
            foreach (var surface in target.surfaces)
            {
                if (surface.overlay)
                {
                    surface.overlay.enabled = false;
                    UnityProxy.Destroy(surface.overlay.gameObject);
                }

                // Only the copied skinned mesh is owned here; rigid surfaces share their source
                // mesh, which is left alone.
                if (surface.masked) UnityProxy.Destroy(surface.masked);
            }
        }

        private void OnDisable()
        {
            RenderPipelineManager.beginCameraRendering -= BeginCamera;
            // Unsubscribes the same handlers added in OnEnable, so a disabled component no longer
            // touches overlays during rendering.
            RenderPipelineManager.endCameraRendering -= EndCamera;
            Clear();
        }

        private void OnDestroy()
        {
            Clear();
            // The material is hidden and created here, so this component destroys it.
            if (material) UnityProxy.Destroy(material);
        }
    }
}
