// Stand-in for the Unity engine: Debug, PlayerPrefs and LayerMask.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public enum LogType { Error, Warning = 2, Log, Exception }

public static class Debug
{
    private static readonly object consoleLock = new object();

    // Stand-in only: every message, for tests to watch.
    public static event Action<LogType, string> logged;

    private static void Write(LogType type, string text)
    {
        string prefix = type == LogType.Log ? "" : "[" + type + "] ";
        lock (consoleLock) Console.Out.WriteLine(prefix + text);
        logged?.Invoke(type, text);
    }

    public static void Log(object message) => Write(LogType.Log, message?.ToString() ?? "Null");
    public static void LogWarning(object message) => Write(LogType.Warning, message?.ToString() ?? "Null");
    public static void LogError(object message) => Write(LogType.Error, message?.ToString() ?? "Null");
    public static void LogException(Exception exception) => Write(LogType.Exception, exception?.ToString() ?? "Null");
    /// <summary>
    /// The context object is ignored here. Unity uses it to point at that object in the editor
    /// console.
    /// </summary>
    public static void LogException(Exception exception, Object context) => LogException(exception);
}

public static class PlayerPrefs
{
    /// <summary>
    /// Values live only in memory for this run and Save does nothing. Unity's PlayerPrefs keep them
    /// on disk between runs.
    /// </summary>
    private static readonly Dictionary<string, object> values = new Dictionary<string, object>();

    private static T Get<T>(string key, T defaultValue) => values.TryGetValue(key, out object v) && v is T t ? t : defaultValue;
    public static float GetFloat(string key, float defaultValue = 0f) => Get(key, defaultValue);
    public static int GetInt(string key, int defaultValue = 0) => Get(key, defaultValue);
    public static void SetFloat(string key, float value) => values[key] = value;
    public static void Save() { }
}

public struct LayerMask
{
    private static readonly string[] names = new string[32];

    static LayerMask()
    {
        string[] table = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "Ground", "Body", "Limb", "Item", "Descriptor", "Building", "Background", "Player" };
        for (int i = 0; i < names.Length; i++) names[i] = i < table.Length ? table[i] : "";
    }

    public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(names, layerName);
    public static int GetMask(params string[] layerNames)
    {
        int mask = 0;
        foreach (string n in layerNames)
        {
            int layer = NameToLayer(n);
            if (layer >= 0) mask |= 1 << layer;
        }
        return mask;
    }
}
