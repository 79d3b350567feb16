// Stand-in for Unity's RectTransformUtility: hit tests on a RectTransform's rect in screen pixels (1920x1080, overlay canvases).
namespace UnityEngine
{
    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null);

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) => rect != null && rect.ScreenRect.Contains(screenPoint);
    }
}
