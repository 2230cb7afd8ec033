/*
 * Stand-in for the Unity engine and its input devices: only the members that the plugins call.
 * The device side (held keys, keys that went down this frame, both wheels, the frame time) is
 * settable, so that the example and the tests can act as keyboard, mouse and clock.
 */
using System.Collections.Generic;

namespace UnityEngine
{
    public class MonoBehaviour
    {
    }

    public enum KeyCode
    {
        Home,
        UpArrow,
        DownArrow,
        RightArrow,
        LeftArrow,
        KeypadPlus,
        KeypadMinus
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public static class Mathf
    {
        public static float Abs(float value)
        {
            return value < 0f ? -value : value;
        }

        public static float Sign(float value)
        {
            return value >= 0f ? 1f : -1f;
        }

        /// <summary>
        /// The minimum is applied first, then the maximum, so min above max gives max.
        /// </summary>
        public static float Clamp(float value, float min, float max)
        {
            if (value < min) value = min;
            if (value > max) value = max;
            return value;
        }
    }

    public static class Time
    {
        public static float deltaTime = 0.016f;
    }

    public static class Input
    {
        /// <summary>
        /// Keys held down this frame, and the keys that went down this frame.
        /// </summary>
        public static readonly HashSet<KeyCode> HeldKeys = new HashSet<KeyCode>();
        public static readonly HashSet<KeyCode> KeysDown = new HashSet<KeyCode>();
        public static Vector2 mouseScrollDelta;

        public static bool GetKey(KeyCode key)
        {
            return HeldKeys.Contains(key);
        }

        public static bool GetKeyDown(KeyCode key)
        {
            return KeysDown.Contains(key);
        }
    }
}

namespace UnityEngine.InputSystem
{
    public class Vector2Control
    {
        public Vector2 Value;

        public Vector2 ReadValue()
        {
            return Value;
        }
    }

    public class Mouse
    {
        public static Mouse current = new Mouse();
        public readonly Vector2Control scroll = new Vector2Control();
    }
}
