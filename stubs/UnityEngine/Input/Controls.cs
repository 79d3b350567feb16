// Stand-in for the Input System's controls (axes, buttons, keys, 2D vectors, sticks, d-pads, touches): each holds the value the last input update gave it.
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        internal float value;

        /// <summary>
        /// ReadValue gives the stored value as set, with none of the clamp, invert or normalize
        /// processing that Unity's AxisControl applies.
        /// </summary>
        public override float ReadValue() => value;

        internal virtual void Set(float v) => value = v;
    }

    // A button is pressed from the press point 0.5 up; the frame numbers of its last press and release give the edges.
    public class ButtonControl : AxisControl
    {
        int pressFrame = -1, releaseFrame = -1;

        public bool isPressed => value >= 0.5f;
        public bool wasPressedThisFrame => pressFrame == Time.frameCount;
        public bool wasReleasedThisFrame => releaseFrame == Time.frameCount;

        internal override void Set(float v)
        {
            bool was = isPressed;
            value = v;
            if (!was && isPressed) pressFrame = Time.frameCount;
            else if (was && !isPressed) releaseFrame = Time.frameCount;
        }

        internal void Forget()
        {
            value = 0f;
            pressFrame = releaseFrame = -1;
        }
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(Key key) { keyCode = key; }

        public Key keyCode { get; }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        public AxisControl x { get; } = new AxisControl();
        public AxisControl y { get; } = new AxisControl();

        public override Vector2 ReadValue() => new Vector2(x.value, y.value);

        internal virtual void Set(Vector2 v)
        {
            x.Set(v.x);
            y.Set(v.y);
        }
    }

    public class StickControl : Vector2Control
    {
        public ButtonControl up { get; } = new ButtonControl();
        public ButtonControl down { get; } = new ButtonControl();
        public ButtonControl left { get; } = new ButtonControl();
        public ButtonControl right { get; } = new ButtonControl();

        internal override void Set(Vector2 v)
        {
            base.Set(v);
            up.Set(Mathf.Max(v.y, 0f));
            down.Set(Mathf.Max(-v.y, 0f));
            left.Set(Mathf.Max(-v.x, 0f));
            right.Set(Mathf.Max(v.x, 0f));
        }
    }

    /// <summary>
    /// DpadControl derives from StickControl here, unlike Unity, where it is a Vector2Control with
    /// its own up, down, left and right buttons.
    /// </summary>
    public class DpadControl : StickControl { }

    public class TouchControl : InputControl
    {
        public ButtonControl press { get; } = new ButtonControl();
    }
}
