// Stand-in for the devices' input: the host and tests press keys and move the mouse here, and the changes take effect at the start of the next frame, as Unity's input update does.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.StandIn
{
    public static class InputState
    {
        internal static readonly Keyboard keyboard = new Keyboard();
        internal static readonly Mouse mouse = new Mouse();
        static readonly object gate = new object();
        static readonly List<(ButtonControl control, float value)> pending = new List<(ButtonControl, float)>();
        static Vector2 position, delta, scroll;
        static int lastFrame;

        // The devices are reached only through this class, so the subscription exists before any is read; Engine.Reset keeps it.
        static InputState()
        {
            Engine.FrameStarted += Update;
        }

        public static void Press(Key key) => Queue(keyboard[key], 1f);
        public static void Release(Key key) => Queue(keyboard[key], 0f);
        public static void PressMouse(int button) => Queue(MouseButton(button), 1f);
        public static void ReleaseMouse(int button) => Queue(MouseButton(button), 0f);

        // Moving the pointer also gives that movement as the next frame's delta, as a real mouse does.
        public static void SetMousePosition(Vector2 value)
        {
            lock (gate)
            {
                delta += value - position;
                position = value;
            }
        }

        public static void SetMouseDelta(Vector2 value)
        {
            lock (gate) delta = value;
        }

        public static void SetMouseScroll(Vector2 value)
        {
            lock (gate) scroll = value;
        }

        public static void ReleaseAll()
        {
            lock (gate)
            {
                foreach (var key in keyboard.keys) pending.Add((key, 0f));
                pending.Add((mouse.leftButton, 0f));
                pending.Add((mouse.rightButton, 0f));
                pending.Add((mouse.middleButton, 0f));
            }
        }

        static ButtonControl MouseButton(int button) => button switch
        {
            0 => mouse.leftButton,
            1 => mouse.rightButton,
            2 => mouse.middleButton,
            _ => throw new ArgumentOutOfRangeException(nameof(button)),
        };

        static void Queue(ButtonControl control, float value)
        {
            lock (gate) pending.Add((control, value));
        }

        static void Update()
        {
            lock (gate)
            {
                // A frame count that went back means a new engine (Engine.Reset): it starts with nothing held.
                if (Time.frameCount <= lastFrame) Forget();
                lastFrame = Time.frameCount;
                foreach (var (control, value) in pending)
                {
                    control.Set(value);
                    if (control is KeyControl) keyboard.anyKey.Set(AnyKeyDown() ? 1f : 0f);
                }
                pending.Clear();
                mouse.position.Set(position);
                mouse.delta.Set(delta);
                mouse.scroll.Set(scroll);
                delta = scroll = Vector2.zero;
            }
        }

        static bool AnyKeyDown()
        {
            foreach (var key in keyboard.keys)
            {
                if (key.isPressed) return true;
            }
            return false;
        }

        static void Forget()
        {
            foreach (var key in keyboard.keys) key.Forget();
            keyboard.anyKey.Forget();
            mouse.leftButton.Forget();
            mouse.rightButton.Forget();
            mouse.middleButton.Forget();
        }
    }
}
