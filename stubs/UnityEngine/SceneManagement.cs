// Stand-in for the Unity engine: Scene and SceneManager (one active scene plus the DontDestroyOnLoad scene).
using System.Linq;

namespace UnityEngine.SceneManagement;

public struct Scene
{
    internal Scene(int handle, string name) { this.handle = handle; this.name = name; }

    public int handle { get; }
    public string name { get; }
    public bool IsValid() => handle != 0;
}

public static class SceneManager
{
    private static int lastHandle = 1;
    private static string pending;
    internal static Scene active = new Scene(1, "Main");
    internal static readonly Scene dontDestroyScene = new Scene(-1, "DontDestroyOnLoad");

    public static Scene GetActiveScene() => active;

    // Takes effect at the end of the frame.
    public static void LoadScene(string sceneName) => pending = sceneName;

    internal static bool LoadPending()
    {
        if (pending == null) return false;
        string sceneName = pending;
        pending = null;
        foreach (GameObject root in Object.all.OfType<GameObject>().ToArray())
            if (!root.destroyed && root.transform.parentRaw is null && !root.isAsset && !root.dontDestroy) root.DestroyNow();
        active = new Scene(++lastHandle, sceneName);
        return true;
    }
}
