/*
 * When this object is selected, scrolls the nearest vertical ScrollRect just far enough to bring
 * the enclosing option row, or this object if there is none, fully into the viewport.
 */
namespace Settings
{
    using UnityEngine;
    using UnityEngine.EventSystems;
    using UnityEngine.UI;

    public sealed class ScrollSelection : MonoBehaviour, ISelectHandler
    {
        public void OnSelect(BaseEventData eventData)
        {
            ScrollRect scroll = GetComponentInParent<ScrollRect>();
            if (!scroll || !scroll.vertical)
                return;

            // Layout is flushed first so the bounds measured below reflect current sizes.
            Canvas.ForceUpdateCanvases();
            OptionRow row = GetComponentInParent<OptionRow>();
            RectTransform target = row ? (RectTransform)row.transform : (RectTransform)transform;
            Bounds bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(
                scroll.viewport, target);
            Rect visible = scroll.viewport.rect;
            // Example: a viewport yMin of -300 and a row bottom of -340 give a delta of 40, which
            // raises the content by 40 units.
            float delta = bounds.min.y < visible.yMin ? visible.yMin - bounds.min.y
                : bounds.max.y > visible.yMax ? visible.yMax - bounds.max.y : 0f;
            Vector2 position = scroll.content.anchoredPosition;
            position.y += delta;
            scroll.content.anchoredPosition = position;
            scroll.StopMovement();
        }
    }
}
