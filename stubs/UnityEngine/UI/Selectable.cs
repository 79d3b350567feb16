// Stand-in for Unity's Selectable, Button, Slider, ColorBlock and Navigation: interactable (with CanvasGroups above), Button clicks, Slider's clamped value and events; transitions are held, not shown.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float fadeDuration { get; set; }

        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = new Color(1f, 1f, 1f, 1f),
            highlightedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
            pressedColor = new Color(0.7843137f, 0.7843137f, 0.7843137f, 1f),
            selectedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
            disabledColor = new Color(0.7843137f, 0.7843137f, 0.7843137f, 0.5f),
            fadeDuration = 0.1f,
        };
    }

    public struct Navigation
    {
        [Flags]
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }

        public Mode mode { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }

        public bool interactable { get; set; } = true;
        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };
        public Graphic targetGraphic { get; set; }

        // A CanvasGroup above with interactable off disables the selectable, as in Unity.
        public virtual bool IsInteractable()
        {
            if (!interactable) return false;
            // Every enabled CanvasGroup up to the root counts in this stub. Unity stops climbing
            // at a group with ignoreParentGroups set, so there a non-interactable group above that
            // one does not disable the selectable.
            foreach (var group in GetComponentsInParent<CanvasGroup>(true))
            {
                if (group.enabled && !group.interactable) return false;
            }
            return true;
        }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        /// <summary>
        /// In this stub, only a left pointer click reaches onClick. Unity's Button also handles
        /// submit events, so a submit on the selected button invokes onClick there too.
        /// </summary>
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (!isActiveAndEnabled || !IsInteractable()) return;
            onClick.Invoke();
        }
    }

    /// <summary>
    /// This stub's Slider handles no pointer or move events. Unity's Slider also takes pointer
    /// down, drag and arrow-key moves, which set the value and raise onValueChanged.
    /// </summary>
    public class Slider : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }

        [Serializable]
        public class SliderEvent : UnityEvent<float> { }

        RectTransform fill, handle;
        Direction dir = Direction.LeftToRight;
        float min, max = 1f, current;
        bool whole;

        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        public RectTransform fillRect { get => fill; set { fill = value; UpdateVisuals(); } }
        public RectTransform handleRect { get => handle; set { handle = value; UpdateVisuals(); } }
        public Direction direction { get => dir; set { dir = value; UpdateVisuals(); } }
        public float minValue { get => min; set { min = value; Set(current, true); UpdateVisuals(); } }
        public float maxValue { get => max; set { max = value; Set(current, true); UpdateVisuals(); } }
        public bool wholeNumbers { get => whole; set { whole = value; Set(current, true); UpdateVisuals(); } }

        public virtual float value
        {
            get => whole ? Mathf.Round(current) : current;
            set => Set(value, true);
        }

        public float normalizedValue
        {
            get => Mathf.Approximately(min, max) ? 0f : Mathf.InverseLerp(min, max, value);
            set => this.value = Mathf.Lerp(min, max, value);
        }

        public virtual void SetValueWithoutNotify(float input) => Set(input, false);

        protected virtual void Set(float input, bool sendCallback)
        {
            float next = Mathf.Clamp(input, min, max);
            if (whole) next = Mathf.Round(next);
            if (current == next) return;
            current = next;
            UpdateVisuals();
            if (sendCallback) onValueChanged.Invoke(next);
        }

        // Moves the fill's and handle's anchors to the value within their parents, as Unity's slider lays them out.
        void UpdateVisuals()
        {
            int axis = dir == Direction.LeftToRight || dir == Direction.RightToLeft ? 0 : 1;
            bool reverse = dir == Direction.RightToLeft || dir == Direction.TopToBottom;
            float t = normalizedValue;
            if (fill != null && fill.parent is RectTransform && fill != transform)
            {
                Vector2 aMin = Vector2.zero, aMax = Vector2.one;
                var image = fill.GetComponent<Image>();
                if (image != null && image.type == Image.Type.Filled) image.fillAmount = t;
                else if (reverse) aMin[axis] = 1f - t;
                else aMax[axis] = t;
                fill.anchorMin = aMin;
                fill.anchorMax = aMax;
            }
            if (handle != null && handle.parent is RectTransform && handle != transform)
            {
                Vector2 aMin = Vector2.zero, aMax = Vector2.one;
                aMin[axis] = aMax[axis] = reverse ? 1f - t : t;
                handle.anchorMin = aMin;
                handle.anchorMax = aMax;
            }
        }
    }
}
