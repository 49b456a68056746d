// Stand-in for the Unity engine: Scene and SceneManager (one active scene plus the DontDestroyOnLoad scene).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement;

public enum LoadSceneMode { Single, Additive }

public struct Scene
{
    internal Scene(int handle, string name, int buildIndex) { this.handle = handle; this.name = name; this.buildIndex = buildIndex; }

    public int handle { get; }
    public string name { get; }
    public int buildIndex { get; }
    public bool isLoaded => handle != 0 && (handle == SceneManager.active.handle || handle == SceneManager.dontDestroyScene.handle);
    public bool IsValid() => handle != 0;
}

public static class SceneManager
{
    private static readonly List<string> buildOrder = new List<string> { "Main" };
    private static int lastHandle = 1;
    private static string pending;
    internal static Scene active = new Scene(1, "Main", 0);
    internal static readonly Scene dontDestroyScene = new Scene(-1, "DontDestroyOnLoad", -1);

    public static event Action<Scene, LoadSceneMode> sceneLoaded;

    public static Scene GetActiveScene() => active;

    // Takes effect at the end of the frame.
    public static void LoadScene(string sceneName) => pending = sceneName;
    public static void LoadScene(string sceneName, LoadSceneMode mode) => pending = sceneName;

    internal static bool LoadPending()
    {
        if (pending == null) return false;
        string sceneName = pending;
        pending = null;
        foreach (GameObject root in Object.all.OfType<GameObject>().ToArray())
            if (!root.destroyed && root.transform.parentRaw is null && !root.isAsset && !root.dontDestroy) root.DestroyNow();
        if (!buildOrder.Contains(sceneName)) buildOrder.Add(sceneName);
        active = new Scene(++lastHandle, sceneName, buildOrder.IndexOf(sceneName));
        try { sceneLoaded?.Invoke(active, LoadSceneMode.Single); }
        catch (Exception e) { Debug.LogException(e); }
        return true;
    }
}
