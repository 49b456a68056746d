// Stand-in for the Unity engine: Debug, Application, PlayerPrefs, Screen, LayerMask and the script attributes.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine;

public enum LogType { Error, Assert, Warning, Log, Exception }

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
    public static void Log(object message, Object context) => Log(message);
    public static void LogWarning(object message) => Write(LogType.Warning, message?.ToString() ?? "Null");
    public static void LogWarning(object message, Object context) => LogWarning(message);
    public static void LogError(object message) => Write(LogType.Error, message?.ToString() ?? "Null");
    public static void LogError(object message, Object context) => LogError(message);
    public static void LogException(Exception exception) => Write(LogType.Exception, exception?.ToString() ?? "Null");
    public static void LogException(Exception exception, Object context) => LogException(exception);
    public static void DrawLine(Vector3 start, Vector3 end, Color color = default, float duration = 0f) { }
    public static void DrawRay(Vector3 start, Vector3 dir, Color color = default, float duration = 0f) { }
}

public static class Application
{
    // Stand-in only: set by Quit.
    public static bool quitRequested;

    public static string persistentDataPath => Path.Combine(Directory.GetCurrentDirectory(), "PersistentData");
    public static string dataPath => Directory.GetCurrentDirectory();
    public static bool isPlaying => true;
    public static string version => "1.0";
    public static void Quit() => quitRequested = true;
}

public static class PlayerPrefs
{
    private static readonly Dictionary<string, object> values = new Dictionary<string, object>();

    private static T Get<T>(string key, T defaultValue) => values.TryGetValue(key, out object v) && v is T t ? t : defaultValue;
    public static float GetFloat(string key, float defaultValue = 0f) => Get(key, defaultValue);
    public static int GetInt(string key, int defaultValue = 0) => Get(key, defaultValue);
    public static string GetString(string key, string defaultValue = "") => Get(key, defaultValue);
    public static void SetFloat(string key, float value) => values[key] = value;
    public static void SetInt(string key, int value) => values[key] = value;
    public static void SetString(string key, string value) => values[key] = value;
    public static bool HasKey(string key) => values.ContainsKey(key);
    public static void DeleteKey(string key) => values.Remove(key);
    public static void DeleteAll() => values.Clear();
    public static void Save() { }
}

public static class Screen
{
    public static int width => 1920;
    public static int height => 1080;
}

public struct LayerMask
{
    private static readonly string[] names = new string[32];

    static LayerMask()
    {
        string[] table = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "Ground", "Body", "Limb", "Item", "Descriptor", "Building", "Background", "Player" };
        for (int i = 0; i < names.Length; i++) names[i] = i < table.Length ? table[i] : "";
    }

    public int value { get; set; }

    public static implicit operator int(LayerMask mask) => mask.value;
    public static implicit operator LayerMask(int intVal) => new LayerMask { value = intVal };

    public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? names[layer] : "";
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

[AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
[AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
[AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
[AttributeUsage(AttributeTargets.Field)] public class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
[AttributeUsage(AttributeTargets.Field)] public class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
[AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }

// AddComponent adds the required components first.
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class RequireComponent : Attribute
{
    public Type m_Type0, m_Type1, m_Type2;
    public RequireComponent(Type requiredComponent, Type requiredComponent2 = null, Type requiredComponent3 = null)
    {
        m_Type0 = requiredComponent;
        m_Type1 = requiredComponent2;
        m_Type2 = requiredComponent3;
    }
}
