// Stand-in for the BepInEx mod loader: the plugin base class, its attribute, paths, logging, and a
// loader that loads every *.dll in BepInEx/plugins and starts each plugin class.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public static class Paths
    {
        public static string GameRootPath { get; private set; } = Directory.GetCurrentDirectory();
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
        public static void SetGameRoot(string root) => GameRootPath = Path.GetFullPath(root);
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public BepInPlugin Info { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            Info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(Info?.Name ?? GetType().Name);
        }
    }

    public static class Chainloader
    {
        public static readonly Dictionary<string, BaseUnityPlugin> Plugins = new Dictionary<string, BaseUnityPlugin>();
        private static readonly ManualLogSource log = new ManualLogSource("BepInEx");

        // Loads every plugin assembly below BepInEx/plugins and starts its plugin classes, each on a
        // GameObject of its own. A GUID that is already running is not started twice. Returns the
        // GUIDs found in this pass.
        public static List<string> Start(string gameRoot)
        {
            Paths.SetGameRoot(gameRoot);
            List<string> found = new List<string>();
            if (!Directory.Exists(Paths.PluginPath)) return found;
            foreach (string file in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(path => path, StringComparer.Ordinal))
            {
                Assembly assembly;
                try { assembly = Load(file); }
                catch (Exception exception) { log.LogError("Could not load " + file + ": " + exception.Message); continue; }
                foreach (Type type in assembly.GetTypes().Where(type => typeof(BaseUnityPlugin).IsAssignableFrom(type) && !type.IsAbstract))
                {
                    BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
                    if (info == null) continue;
                    found.Add(info.GUID);
                    if (Plugins.ContainsKey(info.GUID)) continue;
                    log.LogInfo("Loading [" + info.Name + " " + info.Version + "]");
                    GameObject holder = new GameObject(info.GUID);
                    UnityEngine.Object.DontDestroyOnLoad(holder);
                    Plugins[info.GUID] = (BaseUnityPlugin)holder.AddComponent(type);
                }
            }
            return found;
        }

        // A plugin assembly that is already loaded in the process is used as it is.
        private static Assembly Load(string file)
        {
            string name = AssemblyName.GetAssemblyName(file).Name;
            return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(assembly => assembly.GetName().Name == name) ?? Assembly.LoadFrom(file);
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal, Error, Warning, Message, Info, Debug }

    public static class Logger
    {
        // Every line any log source writes: source name, level, text.
        public static event Action<string, LogLevel, string> MessageLogged;
        internal static void Write(string source, LogLevel level, object data)
        {
            Console.WriteLine("[" + level + ": " + source + "] " + data);
            MessageLogged?.Invoke(source, level, data?.ToString());
        }
    }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void Log(LogLevel level, object data) => Logger.Write(SourceName, level, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}
