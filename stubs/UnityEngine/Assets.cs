// Stand-in for the Unity engine: audio, Animator, Font and Resources with its named assets.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public enum AudioType { UNKNOWN = 0, ACC = 1, AIFF = 2, IT = 10, MOD = 12, MPEG = 13, OGGVORBIS = 14, S3M = 17, WAV = 20, XM = 21, XMA = 22, VAG = 23, AUDIOQUEUE = 24 }

public sealed class AudioClip : Object
{
    private AudioClip() { }

    public int samples { get; private set; }
    public int channels { get; private set; }
    public int frequency { get; private set; }
    public float length => frequency > 0 ? (float)samples / frequency : 0f;

    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
        new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
}

public sealed class AudioSource : Behaviour
{
    // Stand-in only: every PlayClipAtPoint call, in order.
    public static readonly List<(AudioClip clip, Vector3 position)> playedAtPoint = new List<(AudioClip, Vector3)>();

    private bool playing;
    private double startedAt;

    public AudioClip clip { get; set; }
    public float volume { get; set; } = 1f;
    public float pitch { get; set; } = 1f;
    public bool loop { get; set; }
    public bool isPlaying => playing && clip is not null && (loop || Time.unscaledD < startedAt + clip.length / Math.Max(Math.Abs(pitch), 1e-6f));

    public void Play()
    {
        playing = true;
        startedAt = Time.unscaledD;
    }
    public void Stop() => playing = false;
    public void PlayOneShot(AudioClip clip, float volumeScale = 1f) { }
    public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume = 1f) => playedAtPoint.Add((clip, position));
}

public sealed class Font : Object
{
    public Font() { }
    public Font(string name) => this.name = name;
}

public sealed class Animator : Behaviour
{
    private Dictionary<string, float> floats = new Dictionary<string, float>();
    private Dictionary<string, int> ints = new Dictionary<string, int>();
    private Dictionary<string, bool> bools = new Dictionary<string, bool>();

    internal override void ResetClone()
    {
        floats = new Dictionary<string, float>(floats);
        ints = new Dictionary<string, int>(ints);
        bools = new Dictionary<string, bool>(bools);
    }

    public float speed { get; set; } = 1f;
    public float GetFloat(string name) => floats.TryGetValue(name, out float v) ? v : 0f;
    public void SetFloat(string name, float value) => floats[name] = value;
    public int GetInteger(string name) => ints.TryGetValue(name, out int v) ? v : 0;
    public void SetInteger(string name, int value) => ints[name] = value;
    public bool GetBool(string name) => bools.TryGetValue(name, out bool v) && v;
    public void SetBool(string name, bool value) => bools[name] = value;
    public void SetTrigger(string name) => bools[name] = true;
    public void ResetTrigger(string name) => bools[name] = false;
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
    public static Object Load(string path, Type systemTypeInstance) => Load(path) is Object o && systemTypeInstance.IsInstanceOfType(o) ? o : null;

    // Every live object of the type: inactive ones, prefabs and assets too.
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.all.ToArray().OfType<T>().Where(o => !o.destroyed).ToArray();

    public static AsyncOperation UnloadUnusedAssets()
    {
        var operation = new AsyncOperation();
        operation.Complete();
        return operation;
    }

    public static T GetBuiltinResource<T>(string path) where T : Object
    {
        if (!builtin.TryGetValue((typeof(T), path), out Object asset) || !asset)
        {
            asset = (Object)Activator.CreateInstance(typeof(T), true);
            asset.name = path;
            builtin[(typeof(T), path)] = asset;
        }
        return (T)asset;
    }
}
