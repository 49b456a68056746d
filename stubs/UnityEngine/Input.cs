// Stand-in for the Unity engine: KeyCode and Input with keys that the host and tests set.
using System.Collections.Generic;

namespace UnityEngine;

public enum KeyCode
{
    None = 0, B = 98, F = 102, R = 114, T = 116, V = 118, X = 120,
    Mouse0 = 323, Mouse4 = 327,
}

public static class Input
{
    private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
    // Key -> last frame in which the down flag is visible.
    private static readonly Dictionary<KeyCode, int> down = new Dictionary<KeyCode, int>();

    public static bool GetKey(KeyCode key) => held.Contains(key);
    public static bool GetKeyDown(KeyCode key) => down.ContainsKey(key);

    // Stand-in only: the key is held from now; GetKeyDown stays true to the end of the next frame run.
    public static void Press(KeyCode key)
    {
        if (held.Add(key)) down[key] = Time.frameCount + 1;
    }

    // Stand-in only: the key is let go.
    public static void Release(KeyCode key) => held.Remove(key);

    public static void ReleaseAll()
    {
        foreach (KeyCode key in new List<KeyCode>(held)) Release(key);
    }

    internal static void EndFrame()
    {
        foreach (KeyCode key in new List<KeyCode>(down.Keys))
            if (down[key] <= Time.frameCount) down.Remove(key);
    }
}
