// Stand-in for the Unity engine: KeyCode and Input with keys that the host and tests set.
using System.Collections.Generic;

namespace UnityEngine;

public enum KeyCode
{
    None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
    Quote = 39, Comma = 44, Minus = 45, Period = 46, Slash = 47,
    Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
    Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
    A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    Delete = 127,
    Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
    KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
    UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
    F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
    Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
}

public static class Input
{
    private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
    // Key -> last frame in which the down/up flag is visible.
    private static readonly Dictionary<KeyCode, int> down = new Dictionary<KeyCode, int>(), up = new Dictionary<KeyCode, int>();

    public static Vector3 mousePosition { get; set; }

    public static bool GetKey(KeyCode key) => held.Contains(key);
    public static bool GetKeyDown(KeyCode key) => down.ContainsKey(key);
    public static bool GetKeyUp(KeyCode key) => up.ContainsKey(key);
    public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
    public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
    public static float GetAxis(string axisName) => 0f;

    // Stand-in only: the key is held from now; GetKeyDown stays true to the end of the next frame run.
    public static void Press(KeyCode key)
    {
        if (held.Add(key)) down[key] = Time.frameCount + 1;
    }

    // Stand-in only: the key is let go; GetKeyUp stays true to the end of the next frame run.
    public static void Release(KeyCode key)
    {
        if (held.Remove(key)) up[key] = Time.frameCount + 1;
    }

    public static void ReleaseAll()
    {
        foreach (KeyCode key in new List<KeyCode>(held)) Release(key);
    }

    internal static void EndFrame()
    {
        foreach (var flags in new[] { down, up })
            foreach (KeyCode key in new List<KeyCode>(flags.Keys))
                if (flags[key] <= Time.frameCount) flags.Remove(key);
    }
}
