// Stand-in for Unity's RectTransform: anchors, pivot and offsets, with rects worked out within the parent on a 1920x1080 screen.
using System;

namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        public enum Edge { Left, Right, Top, Bottom }
        public enum Axis { Horizontal, Vertical }

        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition = Vector2.zero;
        public Vector2 sizeDelta = new Vector2(100f, 100f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);

        public Vector3 anchoredPosition3D
        {
            get => new Vector3(anchoredPosition.x, anchoredPosition.y, localPosition.z);
            set
            {
                anchoredPosition = new Vector2(value.x, value.y);
                localPosition = new Vector3(localPosition.x, localPosition.y, value.z);
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - (sizeDelta * pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += (offset * (Vector2.one - pivot));
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + (sizeDelta * (Vector2.one - pivot));
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += (offset * pivot);
            }
        }

        // The rect of the parent in screen pixels; a root rect (a canvas) covers the screen.
        internal Rect ScreenRect
        {
            get
            {
                if (!(parentTransform is RectTransform p)) return new Rect(0f, 0f, Screen.width, Screen.height);
                Rect pr = p.ScreenRect;
                float xMin = pr.x + pr.width * anchorMin.x + offsetMin.x;
                float xMax = pr.x + pr.width * anchorMax.x + offsetMax.x;
                float yMin = pr.y + pr.height * anchorMin.y + offsetMin.y;
                float yMax = pr.y + pr.height * anchorMax.y + offsetMax.y;
                return new Rect(xMin, yMin, xMax - xMin, yMax - yMin);
            }
        }

        public Rect rect
        {
            get
            {
                Rect r = ScreenRect;
                return new Rect(-pivot.x * r.width, -pivot.y * r.height, r.width, r.height);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            float parentSize = parentTransform is RectTransform p ? p.rect.size[i] : (i == 0 ? Screen.width : Screen.height);
            var s = sizeDelta;
            s[i] = size - parentSize * (anchorMax[i] - anchorMin[i]);
            sizeDelta = s;
        }

        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
        {
            int axis = edge == Edge.Top || edge == Edge.Bottom ? 1 : 0;
            bool end = edge == Edge.Top || edge == Edge.Right;
            float a = end ? 1f : 0f;
            var min = anchorMin; min[axis] = a; anchorMin = min;
            var max = anchorMax; max[axis] = a; anchorMax = max;
            var s = sizeDelta; s[axis] = size; sizeDelta = s;
            var ap = anchoredPosition;
            ap[axis] = end ? -inset - size * (1f - pivot[axis]) : inset + size * pivot[axis];
            anchoredPosition = ap;
        }

        /// <summary>
        /// These are screen-pixel corners from the anchor layout with z of 0, ignoring rotation,
        /// scale and the canvas's world placement, which Unity's world corners take into account.
        /// </summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = ScreenRect;
            corners[0] = new Vector3(r.xMin, r.yMin, 0f);
            corners[1] = new Vector3(r.xMin, r.yMax, 0f);
            corners[2] = new Vector3(r.xMax, r.yMax, 0f);
            corners[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        public void GetLocalCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = new Vector3(r.xMin, r.yMin, 0f);
            corners[1] = new Vector3(r.xMin, r.yMax, 0f);
            corners[2] = new Vector3(r.xMax, r.yMax, 0f);
            corners[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        /// <summary>
        /// Empty in this stub, unlike Unity, where it recalculates the rect now: ScreenRect here is
        /// worked out afresh on every read.
        /// </summary>
        public void ForceUpdateRectTransforms() { }
    }
}
