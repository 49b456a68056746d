// Stand-in for the Unity engine: audio, Animator, Font and Resources with its named assets.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public enum AudioType { AIFF = 2, IT = 10, MOD = 12, MPEG = 13, OGGVORBIS = 14, S3M = 17, WAV = 20, XM = 21 }

public sealed class AudioClip : Object
{
    private AudioClip() { }

    /// <summary>
    /// Only the name is kept here; the length, channel, frequency and stream arguments are ignored,
    /// while Unity's AudioClip.Create builds a clip with that many samples and channels at that
    /// frequency.
    /// </summary>
    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
        new AudioClip { name = name };
}

public sealed class Font : Object { }

public sealed class Animator : Behaviour
{
    private Dictionary<string, float> floats = new Dictionary<string, float>();

    public float GetFloat(string name) => floats.TryGetValue(name, out float v) ? v : 0f;
    public void SetFloat(string name, float value) => floats[name] = value;
}

public static class Resources
{
    private static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<(Type, string), Object> builtin = new Dictionary<(Type, string), Object>();

    // Stand-in only: names an asset; a GameObject registered here becomes a prefab, outside the scene.
    public static void Register(string path, Object asset)
    {
        assets[path] = asset;
        if (asset is GameObject go && !go.IsAsset)
        {
            bool wasLive = go.IsLive;
            go.Root.isAsset = true;
            if (wasLive) go.Root.Deactivate();
        }
    }

    public static Object Load(string path)
    {
        if (path == null) return null;
        if (assets.TryGetValue(path, out Object found) && found) return found;
        Object made = null;
        // Any path under sounds/ gets a new, empty clip named after the rest of the path, and the
        // clip is then cached. Unity's Resources.Load returns null when no such asset exists in a
        // Resources folder.
        if (path.StartsWith("sounds/", StringComparison.OrdinalIgnoreCase))
            made = AudioClip.Create(path.Substring("sounds/".Length), 44100, 1, 44100, false);
        else if (path.Equals("Special/TurretLine", StringComparison.OrdinalIgnoreCase))
        {
            var prefab = new GameObject("TurretLine");
            Register(path, prefab);
            prefab.AddComponent<LineRenderer>().positionCount = 2;
            return prefab;
        }
        if (made != null) assets[path] = made;
        return made;
    }
    public static T Load<T>(string path) where T : Object => Load(path) as T;

    // Every live object of the type: inactive ones, prefabs and assets too.
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.all.ToArray().OfType<T>().Where(o => !o.destroyed).ToArray();

    /// <summary>
    /// Nothing is unloaded and the operation is already done when it is returned. Unity unloads
    /// unused assets in the background and finishes the operation later.
    /// </summary>
    public static AsyncOperation UnloadUnusedAssets()
    {
        var operation = new AsyncOperation();
        operation.Complete();
        return operation;
    }

    public static T GetBuiltinResource<T>(string path) where T : Object
    {
        // Any path gives a new, empty instance of the type, cached by type and path. Unity only
        // returns assets that really are built in.
        if (!builtin.TryGetValue((typeof(T), path), out Object asset) || !asset)
        {
            asset = (Object)Activator.CreateInstance(typeof(T), true);
            asset.name = path;
            builtin[(typeof(T), path)] = asset;
        }
        return (T)asset;
    }
}
