// Stand-in for Unity's ScrollRect: holds its settings; verticalNormalizedPosition is worked out from the content and viewport rects and moves the content as Unity's does (no dragging or inertia).
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;

        Rect ViewBounds => (viewport != null ? viewport : (RectTransform)transform).ScreenRect;

        // The content's vertical bounds; unless movement is unrestricted, content shorter than the view counts as
        // view-high, placed by its pivot (Unity's AdjustBounds).
        (float yMin, float height) ContentBounds(Rect view)
        {
            Rect r = content.ScreenRect;
            float center = r.center.y, height = r.height;
            float excess = view.height - height;
            if (movementType != MovementType.Unrestricted && excess > 0f)
            {
                center -= excess * (content.pivot.y - 0.5f);
                height = view.height;
            }
            return (center - height * 0.5f, height);
        }

        // 0 is the bottom, 1 the top.
        public float verticalNormalizedPosition
        {
            get
            {
                if (content == null) return 0f;
                Rect view = ViewBounds;
                var (yMin, height) = ContentBounds(view);
                if (height <= view.height) return view.yMin > yMin ? 1f : 0f;
                return (view.yMin - yMin) / (height - view.height);
            }
            set
            {
                if (content == null) return;
                Rect view = ViewBounds;
                var (yMin, height) = ContentBounds(view);
                float contentMin = view.yMin - value * (height - view.height);
                var position = content.anchoredPosition;
                float next = position.y + contentMin - yMin;
                if (Mathf.Abs(next - position.y) <= 0.01f) return;
                position.y = next;
                content.anchoredPosition = position;
            }
        }
    }
}
