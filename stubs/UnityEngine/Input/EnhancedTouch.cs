// Stand-in for the Input System's EnhancedTouch API: support is enabled by count, as Unity's is; there is no touchscreen, so no touch is ever active.
using System;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem.EnhancedTouch
{
    public static class EnhancedTouchSupport
    {
        static int enableCount;

        public static bool enabled => enableCount > 0;

        public static void Enable() => enableCount++;

        public static void Disable()
        {
            if (enableCount > 0) enableCount--;
        }
    }

    public struct Touch
    {
        public static ReadOnlyArray<Touch> activeTouches
        {
            get
            {
                if (!EnhancedTouchSupport.enabled) throw new InvalidOperationException("EnhancedTouch API is not enabled; call EnhancedTouchSupport.Enable()");
                return new ReadOnlyArray<Touch>(Array.Empty<Touch>());
            }
        }

        public TouchPhase phase { get; }
        public Vector2 screenPosition { get; }
        public int touchId { get; }
    }
}
