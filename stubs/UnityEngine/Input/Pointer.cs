// Stand-in for the Input System's pointers: Mouse (always present, set by UnityEngine.StandIn.InputState) and Touchscreen (absent).
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;
using UnityEngine.StandIn;

namespace UnityEngine.InputSystem
{
    public class Pointer : InputDevice
    {
        internal Pointer() { }

        public Vector2Control position { get; } = new Vector2Control();
        public Vector2Control delta { get; } = new Vector2Control();
    }

    public class Mouse : Pointer
    {
        internal Mouse() { }

        public static Mouse current => InputState.mouse;

        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public ButtonControl middleButton { get; } = new ButtonControl();
        public Vector2Control scroll { get; } = new Vector2Control();
    }

    // No touchscreen is connected on this machine, so current stays null.
    public class Touchscreen : Pointer
    {
        internal Touchscreen() { }

        public static Touchscreen current { get; }

        public ReadOnlyArray<TouchControl> touches { get; }
    }

    public enum TouchPhase
    {
        None, Began, Moved, Ended, Canceled, Stationary,
    }
}
