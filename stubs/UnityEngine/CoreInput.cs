// Stand-in for Unity's Input and KeyCode: the host sets keys, mouse buttons, mouse motion and the
// scroll wheel (HostKey, HostMouseButton, HostMouseMove, HostScroll); each frame takes at most one
// change per key, so GetKeyDown/GetKeyUp are true in the first frame after the change only, and a
// press and release between two frames still shows as down for one frame. Mouse buttons are the
// keys Mouse0..Mouse6, as in Unity.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Comma = 44,
        Minus = 45,
        Period = 46,
        Slash = 47,
        Alpha0 = 48,
        Alpha1 = 49,
        Alpha2 = 50,
        Alpha3 = 51,
        Alpha4 = 52,
        Alpha5 = 53,
        Alpha6 = 54,
        Alpha7 = 55,
        Alpha8 = 56,
        Alpha9 = 57,
        A = 97,
        B = 98,
        C = 99,
        D = 100,
        E = 101,
        F = 102,
        G = 103,
        H = 104,
        I = 105,
        J = 106,
        K = 107,
        L = 108,
        M = 109,
        N = 110,
        O = 111,
        P = 112,
        Q = 113,
        R = 114,
        S = 115,
        T = 116,
        U = 117,
        V = 118,
        W = 119,
        X = 120,
        Y = 121,
        Z = 122,
        Delete = 127,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        Insert = 277,
        Home = 278,
        End = 279,
        PageUp = 280,
        PageDown = 281,
        F1 = 282,
        F2 = 283,
        F3 = 284,
        F4 = 285,
        F5 = 286,
        F6 = 287,
        F7 = 288,
        F8 = 289,
        F9 = 290,
        F10 = 291,
        F11 = 292,
        F12 = 293,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
        Mouse0 = 323,
        Mouse1 = 324,
        Mouse2 = 325,
        Mouse3 = 326,
        Mouse4 = 327,
        Mouse5 = 328,
        Mouse6 = 329
    }

    public static class Input
    {
        private static readonly List<KeyValuePair<KeyCode, bool>> hostEvents = new List<KeyValuePair<KeyCode, bool>>();
        private static readonly HashSet<KeyCode> hostHeld = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> hostDown = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> hostUp = new HashSet<KeyCode>();
        private static float hostPendingX, hostPendingY, hostPendingScroll;
        private static float hostMouseX, hostMouseY, hostScroll;

        // ---- set by the host ----

        public static void HostKey(KeyCode key, bool down)
        {
            hostEvents.Add(new KeyValuePair<KeyCode, bool>(key, down));
        }

        public static void HostMouseButton(int button, bool down)
        {
            HostKey(KeyCode.Mouse0 + button, down);
        }

        public static void HostMouseMove(float dx, float dy)
        {
            hostPendingX += dx;
            hostPendingY += dy;
        }

        // delta in wheel notches (positive away from the user).
        public static void HostScroll(float delta)
        {
            hostPendingScroll += delta;
        }

        internal static void HostBeginFrame()
        {
            hostDown.Clear();
            hostUp.Clear();
            var changed = new HashSet<KeyCode>();
            var later = new List<KeyValuePair<KeyCode, bool>>();
            foreach (KeyValuePair<KeyCode, bool> ev in hostEvents)
            {
                if (changed.Contains(ev.Key))
                {
                    later.Add(ev);
                    continue;
                }
                if (ev.Value == hostHeld.Contains(ev.Key))
                {
                    continue;
                }
                changed.Add(ev.Key);
                if (ev.Value)
                {
                    hostHeld.Add(ev.Key);
                    hostDown.Add(ev.Key);
                }
                else
                {
                    hostHeld.Remove(ev.Key);
                    hostUp.Add(ev.Key);
                }
            }
            hostEvents.Clear();
            hostEvents.AddRange(later);
            hostMouseX = hostPendingX;
            hostMouseY = hostPendingY;
            hostScroll = hostPendingScroll;
            hostPendingX = hostPendingY = hostPendingScroll = 0f;
        }

        // ---- read by scripts ----

        public static bool GetKey(KeyCode key)
        {
            return hostHeld.Contains(key);
        }

        public static bool GetKeyDown(KeyCode key)
        {
            return hostDown.Contains(key);
        }

        public static bool GetKeyUp(KeyCode key)
        {
            return hostUp.Contains(key);
        }

        public static bool GetMouseButton(int button)
        {
            return GetKey(KeyCode.Mouse0 + button);
        }

        public static bool GetMouseButtonDown(int button)
        {
            return GetKeyDown(KeyCode.Mouse0 + button);
        }

        public static Vector2 mouseScrollDelta
        {
            // x is always 0 here, while in Unity it carries horizontal scrolling.
            get { return new Vector2(0f, hostScroll); }
        }

        // "Mouse X"/"Mouse Y": the motion given since the last frame; "Mouse ScrollWheel": a tenth
        // of the notches, Unity's default sensitivity for that axis.
        public static float GetAxis(string axisName)
        {
            switch (axisName)
            {
                case "Mouse X":
                    return hostMouseX;
                case "Mouse Y":
                    return hostMouseY;
                case "Mouse ScrollWheel":
                    return hostScroll * 0.1f;
                // Only these three axes exist here, so names that Unity's default Input Manager
                // defines, such as "Horizontal", "Vertical", "Fire1" and "Jump", throw here.
                default:
                    throw new ArgumentException("Input Axis " + axisName + " is not setup.");
            }
        }
    }
}
