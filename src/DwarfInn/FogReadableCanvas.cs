/*
 * Mirrors a world-space guest card into a separate screen-space overlay canvas, so it draws on top
 * of the world. Awake builds the overlay once. It clones the card's RectTransform hierarchy and
 * its Image and TMP_Text graphics into disabled copies, then turns the source canvas off. Each
 * LateUpdate projects the card through the local player's view camera and places the root copy at
 * that screen pose. It then re-syncs every child rect and copies colour, text and image state onto
 * each copy. All copies are hidden when the camera is missing, the card is occluded or the
 * projection fails. The overlay lives outside this object's hierarchy, so enabling, disabling and
 * destroying it are forwarded by hand.
 */
using System.Collections.Generic;
using Physical;
using Player;
using PurrNet;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DwarfInn
{
    /// <summary>
    /// Draws a world-space Canvas in a dedicated screen-space overlay after every world camera has
    /// finished its fog pass. Its data and visibility remain in the same scene.
    /// </summary>
    [RequireComponent(typeof(Canvas)), DefaultExecutionOrder(10000)]
    public sealed class FogReadableCanvas : MonoBehaviour
    {
        /// <summary>
        /// Pairs each cloned Image or TMP_Text with its source; it is filled once in CopyChildren
        /// and read every frame to mirror state and visibility.
        /// </summary>
        private readonly List<(Graphic Source, Graphic Copy)> graphics = new List<(Graphic Source, Graphic Copy)>();
        /// <summary>
        /// Every copied RectTransform with its source, including ones without a graphic, so nested
        /// layout keeps following the source on each visible frame.
        /// </summary>
        private readonly List<(RectTransform Source, RectTransform Copy)> rects =
            new List<(RectTransform Source, RectTransform Copy)>();
        /// <summary>
        /// Scratch buffer for ProjectRect, reused every frame; after a call it holds screen-space
        /// corners, not world ones.
        /// </summary>
        private readonly Vector3[] corners = new Vector3[4];
        private Canvas overlay;
        /// <summary>
        /// Root of the copied hierarchy; it carries the projected screen position, rotation and
        /// scale, while its children keep their authored local placement.
        /// </summary>
        private RectTransform projectedCard;

        /// <summary>
        /// Projects a RectTransform through the exact perspective transformation used to rasterise
        /// world-space UI. Scale is expressed in screen pixels per local RectTransform unit.
        /// </summary>
        public static bool ProjectRect(
            Camera camera, RectTransform source, Vector3[] corners,
            out Vector2 center, out Vector2 scale, out float rotation)
        {
            center = scale = Vector2.zero;
            rotation = 0f;
            // A zero or negative size would divide by zero in the scale below, so such a rect
            // fails the projection.
            if (!camera || !source || source.rect.width <= 0f || source.rect.height <= 0f) return false;
            source.GetWorldCorners(corners);
            for (int i = 0; i < 4; i++)
            {
                corners[i] = camera.WorldToScreenPoint(corners[i]);
                // A corner at or behind the camera plane has no usable screen position, so the
                // whole card is reported as not visible rather than drawn distorted.
                if (corners[i].z <= 0f) return false;
            }
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so corner 3
            // minus corner 0 is the projected bottom edge and corner 1 minus corner 0 is the left
            // edge.
            Vector2 right = corners[3] - corners[0];
            Vector2 up = corners[1] - corners[0];
            center = camera.WorldToScreenPoint(source.TransformPoint(source.rect.center));
            // Example: a card 200 units wide whose bottom edge spans 100 pixels on screen gives
            // scale.x = 100 / 200 = 0.5.
            scale = new Vector2(right.magnitude / source.rect.width, up.magnitude / source.rect.height);
            // Angle of the bottom edge on screen in degrees; an edge running straight right, such
            // as (100, 0), gives 0.
            rotation = Mathf.Atan2(right.y, right.x) * Mathf.Rad2Deg;
            return true;
        }

        private void Awake()
        {
            Canvas source = GetComponent<Canvas>();
            // The overlay is created without a parent, so it is not disabled or destroyed along
            // with this object; OnEnable, OnDisable and OnDestroy handle that.
            var overlayObject = new GameObject(
                "Guest card overlay", typeof(RectTransform), typeof(Canvas));
            overlay = overlayObject.GetComponent<Canvas>();
            overlay.renderMode = RenderMode.ScreenSpaceOverlay;
            overlay.sortingOrder = source.sortingOrder;

            var card = new GameObject("Card frame", typeof(RectTransform));
            projectedCard = card.GetComponent<RectTransform>();
            projectedCard.SetParent(overlay.transform, false);
            CopyChildren(transform, projectedCard);
            // Disabling the source canvas stops it drawing, but its children and graphics stay in
            // place as the data the copies read each frame.
            source.enabled = false;
        }

        private void CopyChildren(Transform sourceParent, Transform copyParent)
        {
            foreach (Transform child in sourceParent)
            {
                // Only RectTransform children are mirrored; a plain Transform child and its whole
                // subtree are skipped.
                if (!(child is RectTransform sourceRect)) continue;
                var copyObject = new GameObject(child.name, typeof(RectTransform));
                RectTransform copyRect = copyObject.GetComponent<RectTransform>();
                copyRect.SetParent(copyParent, false);
                rects.Add((sourceRect, copyRect));
                // Initial placement; RefreshOverlay repeats this sync on each visible frame.
                SyncLocalRect(sourceRect, copyRect);

                Graphic sourceGraphic = child.GetComponent<Graphic>();
                Graphic copy = null;
                // Any TMP_Text source becomes a TextMeshProUGUI copy; Graphic types other than
                // TMP_Text and Image get a positioned rect but nothing drawn.
                if (sourceGraphic is TMP_Text)
                {
                    copy = copyObject.AddComponent<TextMeshProUGUI>();
                }
                else if (sourceGraphic is Image)
                {
                    copy = copyObject.AddComponent<Image>();
                }
                if (copy)
                {
                    // Copies never take raycasts, so the overlay cannot catch pointer input, and
                    // they start disabled until RefreshOverlay finds them visible.
                    copy.raycastTarget = false;
                    copy.enabled = false;
                    graphics.Add((sourceGraphic, copy));
                }
                // Recursion keeps the copy tree's parent structure identical to the source's.
                CopyChildren(child, copyRect);
            }
        }

        /// <summary>Synchronises a copied rect's entire local placement and flip state.</summary>
        public static void SyncLocalRect(RectTransform source, RectTransform copy)
        {
            copy.anchorMin = source.anchorMin;
            copy.anchorMax = source.anchorMax;
            copy.pivot = source.pivot;
            copy.sizeDelta = source.sizeDelta;
            copy.anchoredPosition3D = source.anchoredPosition3D;
            copy.localRotation = source.localRotation;
            copy.localScale = source.localScale;
        }

        private void LateUpdate()
        {
            // The overlay belongs to the local player's camera, not to whatever scene camera happens
            // to be current anywhere in the world. With no local player, it draws nothing.
            RefreshOverlay(NetworkPlayer.LocalViewCamera);
        }

        private void RefreshOverlay(Camera camera)
        {
            var source = (RectTransform)transform;
            // Do not replay an occluded guest card beneath a wall or fallen body.
            bool visible = camera && camera.isActiveAndEnabled && !Occluded(camera);
            Vector2 center = Vector2.zero;
            Vector2 scale = Vector2.one;
            float rotation = 0f;
            // ProjectRect runs only when the camera exists and the card is unoccluded; if any
            // check fails, visible stays false and the loop below disables every copy.
            visible = visible && ProjectRect(camera, source, corners, out center, out scale, out rotation);
            if (visible)
            {
                projectedCard.pivot = source.pivot;
                projectedCard.sizeDelta = source.rect.size;
                // The copy's pivot matches the source, so placing it at the source pivot's screen
                // point, with z flattened to 0, lines the two up.
                Vector3 screenPosition = camera.WorldToScreenPoint(source.position);
                projectedCard.position = new Vector3(
                    screenPosition.x, screenPosition.y, 0f);
                projectedCard.localRotation = Quaternion.Euler(0f, 0f, rotation);
                projectedCard.localScale = new Vector3(scale.x, scale.y, 1f);
                // Child rects are re-synced only while visible; a hidden card keeps its last
                // layout.
                foreach (var pair in rects)
                {
                    if (pair.Source && pair.Copy) SyncLocalRect(pair.Source, pair.Copy);
                }
            }

            foreach (var pair in graphics)
            {
                if (!pair.Source || !pair.Copy) continue;
                float alpha = 1f;
                // The copies sit outside the source's CanvasGroups, so those alphas are folded
                // into each copy's colour by hand. Example: groups at 0.5 and 0.5 give 0.25, and a
                // group that ignores parent groups ends the product there.
                foreach (CanvasGroup group in pair.Source.GetComponentsInParent<CanvasGroup>())
                {
                    alpha *= group.alpha;
                    if (group.ignoreParentGroups) break;
                }
                // An alpha of 0.001 or less counts as invisible and disables the copy instead of
                // drawing it faintly.
                bool graphicVisible = visible && pair.Source.isActiveAndEnabled && alpha > 0.001f;
                pair.Copy.enabled = graphicVisible;
                if (!graphicVisible) continue;

                Color color = pair.Source.color;
                color.a *= alpha;
                pair.Copy.color = color;
                // Text and image state is copied on every visible frame, so changes to the source
                // show up without any change notification.
                if (pair.Source is TMP_Text sourceText && pair.Copy is TMP_Text copyText)
                {
                    copyText.font = sourceText.font;
                    copyText.fontSharedMaterial = sourceText.fontSharedMaterial;
                    copyText.text = sourceText.text;
                    copyText.fontSize = sourceText.fontSize;
                    copyText.fontStyle = sourceText.fontStyle;
                    copyText.alignment = sourceText.alignment;
                    copyText.richText = sourceText.richText;
                    copyText.textWrappingMode = sourceText.textWrappingMode;
                    copyText.enableAutoSizing = sourceText.enableAutoSizing;
                    copyText.fontSizeMin = sourceText.fontSizeMin;
                    copyText.fontSizeMax = sourceText.fontSizeMax;
                    copyText.margin = sourceText.margin;
                    copyText.overflowMode = sourceText.overflowMode;
                    copyText.characterSpacing = sourceText.characterSpacing;
                    copyText.wordSpacing = sourceText.wordSpacing;
                    copyText.lineSpacing = sourceText.lineSpacing;
                    copyText.paragraphSpacing = sourceText.paragraphSpacing;
                    copyText.fontWeight = sourceText.fontWeight;
                }
                else if (pair.Source is Image sourceImage && pair.Copy is Image copyImage)
                {
                    copyImage.sprite = sourceImage.sprite;
                    copyImage.type = sourceImage.type;
                    copyImage.fillAmount = sourceImage.fillAmount;
                    copyImage.fillMethod = sourceImage.fillMethod;
                    copyImage.fillOrigin = sourceImage.fillOrigin;
                    copyImage.fillClockwise = sourceImage.fillClockwise;
                    copyImage.preserveAspect = sourceImage.preserveAspect;
                }
            }
        }

        private bool Occluded(Camera camera)
        {
            // The ray runs from the camera to this object's pivot and uses the camera's culling
            // mask, so only layers the camera draws can hide the card.
            Vector3 ray = transform.position - camera.transform.position;
            foreach (RaycastHit hit in Physics.RaycastAll(
                camera.transform.position, ray.normalized, ray.magnitude,
                camera.cullingMask, QueryTriggerInteraction.Ignore))
            {
                // A trigger volume is never an occluder. The actor's own colliders live below the
                // same root and are ignored one collider at a time, as is the local player.
                if (hit.collider.transform.IsChildOf(transform.root)) continue;
                var player = hit.collider.GetComponentInParent<NetworkPlayer>();
                if (player && player.IsLocalPlayer) continue;
                // A pose-driven piece never hides this card.
                var piece = hit.collider.GetComponentInParent<PhysicalItem>();
                if (piece && piece.IsPoseDriven) continue;
                // The first hit that is not part of the card's own hierarchy, the local player or
                // a pose-driven piece counts as occlusion.
                return true;
            }
            return false;
        }

        private void OnDisable()
        {
            // The overlay is not a child of this object, so it must be hidden and shown explicitly
            // to follow this component's enabled state.
            if (overlay) overlay.gameObject.SetActive(false);
        }

        private void OnEnable()
        {
            if (overlay) overlay.gameObject.SetActive(true);
        }

        private void OnDestroy()
        {
            if (!overlay) return;
            // Outside play mode the overlay is destroyed immediately.
            if (Application.isPlaying) UnityProxy.Destroy(overlay.gameObject);
            else Object.DestroyImmediate(overlay.gameObject);
        }
    }
}
