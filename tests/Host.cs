using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NewFirearms.Tests;

/// <summary>
/// One game per test process, started as the example starts it: a game folder with the built
/// plug-ins, the shipped content and the extra content below, loaded through the loader stand-in,
/// then the game boots. Everything logged is kept in Logs.
/// </summary>
public static class Host
{
    public static readonly List<string> Logs = new();
    public static readonly string Game = Path.Combine(Path.GetTempPath(), "newfirearms-tests-" + Guid.NewGuid().ToString("N"));
    public static readonly string Plugins = Path.Combine(Game, "BepInEx", "plugins");
    public static readonly string Content = Path.Combine(Plugins, "NewFirearms");
    public static readonly Body Player;
    private static readonly HashSet<GameObject> booted;

    static Host()
    {
        _ = typeof(Plugin).Assembly;
        _ = typeof(NewFirearmsManage.Plugin).Assembly;
        CopyDirectory(Path.Combine(AppContext.BaseDirectory, "content"), Content);
        foreach (string dll in new[] { "NewFirearms.dll", "NewFirearmsManage.dll" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, dll), Path.Combine(Plugins, dll));
        foreach (var (path, text) in TestContent.Files) Write(path, text);
        foreach (string png in TestContent.Pngs) File.Copy(Path.Combine(Content, "Resources/bulletEmpty.png"), Path.Combine(Content, png), true);
        Debug.logged += (type, text) => { lock (Logs) Logs.Add(type + ": " + text); };
        BepInEx.Logging.Logger.MessageLogged += (source, level, text) => { lock (Logs) Logs.Add(level + ": " + source + ": " + text); };
        Directory.SetCurrentDirectory(Game);
        Chainloader.Start(Game);
        Player = GameBoot.Boot();
        EngineLoop.RunFrames(10);
        booted = new HashSet<GameObject>(UnityEngine.Object.FindObjectsOfType<GameObject>());
    }

    /// <summary>
    /// Takes the world back to just after boot: what tests spawned is gone, the player stands
    /// unhurt at the origin with empty hands, facing and looking right.
    /// </summary>
    public static void Reset()
    {
        Input.ReleaseAll();
        GunMinigame.MinigameManager.instance?.Hide();
        foreach (Item item in Player.GetAllItemsThorough()) UnityEngine.Object.Destroy(item.gameObject);
        Player.wearables.Clear();
        foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>())
            if (go.scene.IsValid() && go.transform.parent == null && !booted.Contains(go)) UnityEngine.Object.Destroy(go);
        Player.rb.position = Vector2.zero;
        Player.rb.velocity = Vector2.zero;
        Player.isRight = Player.alive = Player.conscious = true;
        Player.handSlot = 0;
        Player.targetLookPos = new Vector3(100f, 1.7f, 0f);
        Player.armsAnimator.SetFloat("gunangle", 0f);
        Sound.played.Clear();
        EngineLoop.RunFrame();
    }

    public static void Write(string path, string text)
    {
        path = Path.Combine(Content, path);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
    }

    private static void CopyDirectory(string from, string to)
    {
        foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target, true);
        }
    }

    /// <summary>
    /// Log lines written while the action ran.
    /// </summary>
    public static List<string> Capture(Action action)
    {
        int start;
        lock (Logs) start = Logs.Count;
        action();
        lock (Logs) return Logs.GetRange(start, Logs.Count - start);
    }

    public static T Spawn<T>(string id, Vector2? at = null) where T : Component
    {
        GameObject go = Utils.Create(id, at ?? (Vector2)Player.transform.position + Vector2.right);
        EngineLoop.RunFrame();
        return go.GetComponent<T>();
    }

    /// <summary>
    /// Drops what the player holds and puts the item in the hand slot.
    /// </summary>
    public static void Hold(Item item)
    {
        Player.handSlot = 0;
        Player.DropItem(0);
        Player.DropItem(1);
        Player.PickUpItem(item, 0);
    }
}
