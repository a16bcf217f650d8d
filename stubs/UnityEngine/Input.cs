// Stand-in for Unity's input (Input, KeyCode), written from how PlanetFocus calls it. Not Unity's
// code: the host sets what is pressed for the frame.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None,
        Backspace,
        Tab,
        Return,
        Escape,
        Space,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> KeysDown = new HashSet<KeyCode>();
        internal static readonly bool[] Buttons = new bool[3];
        internal static float ScrollWheel;

        /// <summary>Pointer position in pixels from the bottom left of the screen.</summary>
        public static Vector3 mousePosition { get; internal set; }

        public static bool GetKeyDown(KeyCode key) { return KeysDown.Contains(key); }
        public static bool GetMouseButton(int button) { return button >= 0 && button < Buttons.Length && Buttons[button]; }

        public static float GetAxis(string axisName)
        {
            return axisName == "Mouse ScrollWheel" ? ScrollWheel : 0f;
        }
    }
}
