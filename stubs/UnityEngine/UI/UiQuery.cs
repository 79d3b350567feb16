// Stand-in helper (not a Unity type) for host/ and the tests: the buttons and texts a person would see, a button's label, and a click delivered as Unity's event system would.
using System.Collections.Generic;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine.StandIn
{
    public static class UiQuery
    {
        // Active and enabled, under Canvases that are all enabled, and under no enabled CanvasGroup with alpha 0.
        public static IEnumerable<Button> VisibleButtons()
        {
            foreach (Button b in Engine.EnumerateObjects(typeof(Button), false))
            {
                if (IsVisible(b)) yield return b;
            }
        }

        public static IEnumerable<Text> VisibleTexts()
        {
            foreach (Text t in Engine.EnumerateObjects(typeof(Text), false))
            {
                if (IsVisible(t)) yield return t;
            }
        }

        public static string LabelOf(Button button)
        {
            if (button == null) return "";
            var label = button.GetComponentInChildren<Text>() ?? button.GetComponentInChildren<Text>(true);
            return label != null ? label.text : "";
        }

        // Clicks only what a pointer could click in Unity: the button is active and interactable (CanvasGroups
        // included), an EventSystem is enabled, and a raycast target graphic in the button routes the click to it
        // through a canvas with a GraphicRaycaster and no CanvasGroup that lets raycasts through.
        public static bool Click(Button button)
        {
            if (button == null || !button.isActiveAndEnabled || !button.IsInteractable()) return false;
            var eventSystem = EventSystem.current;
            if (eventSystem == null || !IsOnEnabledCanvas(button) || !HasRaycastTarget(button)) return false;
            var data = new PointerEventData(eventSystem) { button = PointerEventData.InputButton.Left };
            if (button.transform is RectTransform rt) data.position = rt.ScreenRect.center;
            button.OnPointerClick(data);
            return true;
        }

        public static bool IsVisible(Behaviour b)
        {
            if (!b.isActiveAndEnabled || !IsOnEnabledCanvas(b)) return false;
            foreach (var group in b.GetComponentsInParent<CanvasGroup>(true))
            {
                if (group.enabled && group.alpha <= 0f) return false;
            }
            return true;
        }

        static bool IsOnEnabledCanvas(Component c)
        {
            var canvases = c.GetComponentsInParent<Canvas>(true);
            if (canvases.Length == 0) return false;
            foreach (var canvas in canvases)
            {
                if (!canvas.enabled) return false;
            }
            return true;
        }

        static bool HasRaycastTarget(Button button)
        {
            foreach (var g in button.GetComponentsInChildren<Graphic>())
            {
                if (!g.isActiveAndEnabled || !g.raycastTarget || !ReferenceEquals(ClickHandlerOf(g.transform), button)) continue;
                var raycaster = g.GetComponentInParent<Canvas>().GetComponent<GraphicRaycaster>();
                if (raycaster == null || !raycaster.isActiveAndEnabled || !BlocksRaycasts(g)) continue;
                return true;
            }
            return false;
        }

        static bool BlocksRaycasts(Component c)
        {
            foreach (var group in c.GetComponentsInParent<CanvasGroup>(true))
            {
                if (group.enabled && !group.blocksRaycasts) return false;
            }
            return true;
        }

        // The object a click on this transform goes to: the nearest active click handler at or above it.
        static IPointerClickHandler ClickHandlerOf(Transform t)
        {
            for (; t != null; t = t.parent)
            {
                foreach (var handler in t.GetComponents<IPointerClickHandler>())
                {
                    if (!(handler is Behaviour b) || b.isActiveAndEnabled) return handler;
                }
            }
            return null;
        }
    }
}
