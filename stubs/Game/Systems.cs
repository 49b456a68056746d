// Stand-in for the game: settings, run settings, language, key binds, recipes, the console, sound
// and the player camera.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Setting
{
    public enum SettingCategory { Toggle, Slider, Keybind, Misc }
    public string name;
    public SettingCategory category;
    public Action apply;
}

public class SettingBool : Setting
{
    public bool value;
}

public class SettingKeybind : Setting
{
    public KeyCode value;
}

public static class Settings
{
    private static List<Setting> loaded;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static List<Setting> DefaultSettings() => new List<Setting>
    {
        new SettingBool { name = "fullscreen", category = Setting.SettingCategory.Toggle, value = true }
    };

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static List<Setting> GetAllSettings() => loaded ??= DefaultSettings();

    public static void ApplyAll()
    {
        foreach (Setting setting in GetAllSettings()) setting.apply?.Invoke();
    }
}

public class RunSetting
{
    public string name;
    public float value, minValue, maxValue;
}

// Settings chosen for one run, shown as sliders when a run starts.
public static class RunSettings
{
    public static List<RunSetting> current = new List<RunSetting>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static List<RunSetting> DefaultRunSettings() => new List<RunSetting>
    {
        new RunSetting { name = "difficulty", value = 1f, minValue = 0f, maxValue = 2f }
    };

    public static void NewRun() => current = DefaultRunSettings();
}

public class Language
{
    public Dictionary<string, string> other = new Dictionary<string, string>();
    public Dictionary<string, string> items = new Dictionary<string, string>();
}

public static class Locale
{
    public static Language currentLang;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void LoadLanguage()
    {
        currentLang = new Language();
        currentLang.other["gamesetfullscreen"] = "Fullscreen";
        currentLang.other["runsetdifficulty"] = "Difficulty";
    }
}

public static class KeyBinds
{
    public static readonly Dictionary<string, KeyCode> binds = new Dictionary<string, KeyCode>
    {
        ["attack"] = KeyCode.Mouse0, ["bark"] = KeyCode.B, ["rack"] = KeyCode.R, ["eject"] = KeyCode.T,
        ["safety"] = KeyCode.V, ["switchhand"] = KeyCode.X
    };

    public static KeyCode GetBind(string name) => binds.TryGetValue(name, out KeyCode key) ? key : KeyCode.None;
}

public class CraftingQuality
{
    public string type;
    public float level;
    public CraftingQuality(string type, float level) { this.type = type; this.level = level; }
}

public class RecipeItem
{
    public float amount, minimumCondition;
    public string specificId;
    public bool specific, isLiquid, destroyItem = true;
    public CraftingQuality quality;
    public RecipeItem(float amount) { this.amount = amount; }
}

public class RecipeResult
{
    public string id;
    public int amount = 1;
    public float resultCondition = 1f;
}

public class Recipe
{
    public int INT, index;
    public RecipeResult result;
    public List<RecipeItem> items = new List<RecipeItem>();
    public bool isRepair, hasMadeBefore, specialKnown;
    public Recipes.RecipeCategory category;
}

public class Recipes
{
    public enum RecipeCategory { Medical, Combat, Tools, Food }
    public static List<Recipe> recipes;

    private static Recipe Make(string result, params string[] items) => new Recipe
    {
        result = new RecipeResult { id = result },
        items = items.Select(id => new RecipeItem(0) { specificId = id, specific = true }).ToList(),
        category = RecipeCategory.Combat
    };

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void SetUpRecipes()
    {
        recipes = new List<Recipe>
        {
            Make("rippeddressing", "cloth"), Make("makeshiftrifle", "pipe", "wood"), Make("smallmagazine", "scrapmetal"),
            Make("bandage", "cloth", "cloth"), Make("riflemagazine", "scrapmetal", "scrapmetal"), Make("boxof12gauge", "cloth")
        };
        for (int index = 0; index < recipes.Count; index++) recipes[index].index = index;
    }

    public static void Initialize() => SetUpRecipes();
}

public class Command
{
    public delegate void Action(string[] args);
    public string name, description;
    public Action action;
    public Dictionary<int, List<string>> autocomplete;
    public (string, string)[] arguments;

    public Command(string name, string description, Action action, Dictionary<int, List<string>> autocomplete, (string, string)[] arguments)
    {
        this.name = name;
        this.description = description;
        this.action = action;
        this.autocomplete = autocomplete;
        this.arguments = arguments;
    }
}

public class ConsoleScript : MonoBehaviour
{
    public static List<Command> Commands = new List<Command>();
    public static ConsoleScript main;

    private void Awake()
    {
        main = this;
        RegisterAllCommands();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RegisterAllCommands()
    {
        Commands = new List<Command>
        {
            new Command("help", "Lists the commands.", args => { foreach (Command command in Commands) Debug.Log(command.name + ": " + command.description); },
                new Dictionary<int, List<string>>(), Array.Empty<(string, string)>()),
            new Command("spawn", "Spawns an item next to the player: spawn <id>.", args =>
                {
                    if (args.Length < 2 || PlayerCamera.main == null) return;
                    GameObject go = Utils.Create(args[1], PlayerCamera.main.body.transform.position + Vector3.right);
                    if (go != null) PlayerCamera.main.body.AutoPickUpItem(go.GetComponent<Item>());
                }, new Dictionary<int, List<string>>(), Array.Empty<(string, string)>()),
            new Command("tutorial", "Starts a tutorial course: tutorial <course>.", args =>
                {
                    if (args.Length > 1 && TutorialHandler.main != null) TutorialHandler.main.TryStartCourse(args[1]);
                }, new Dictionary<int, List<string>>(), Array.Empty<(string, string)>())
        };
    }

    public void Execute(string line)
    {
        string[] args = (line ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0) return;
        Command found = Commands.FirstOrDefault(command => command.name == args[0]);
        if (found == null)
        {
            Debug.Log("Unknown command '" + args[0] + "'.");
            return;
        }
        try { found.action(args); }
        catch (Exception exception) { Debug.LogException(exception); }
    }
}

public static class Sound
{
    // What was played, newest last, as the stand-in's audio output.
    public static readonly List<string> played = new List<string>();

    public static void Play(AudioClip clip, Vector2 position, bool held = false, bool randomPitch = true)
    {
        if (clip != null) played.Add(clip.name);
    }

    public static void Play(string name, Vector2 position, bool held = false, bool randomPitch = true) => played.Add(name);
}

public class PlayerCamera : MonoBehaviour
{
    public static PlayerCamera main;
    public Body body;

    private void Awake() => main = this;

    private void Update()
    {
        if (body == null || !body.alive || !body.conscious) return;
        if (Input.GetKeyDown(KeyBinds.GetBind("rack"))) GunRack();
        if (Input.GetKeyDown(KeyBinds.GetBind("eject"))) GunEjectMag();
        if (Input.GetKeyDown(KeyBinds.GetBind("safety"))) GunToggleSafety();
    }

    private GunScript HeldGun() => body.GetItem(body.handSlot)?.GetComponent<GunScript>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GunRack()
    {
        GunScript gun = HeldGun();
        if (gun == null) return;
        gun.racked = !gun.racked;
        if (!gun.racked && gun.roundInChamber == GunScript.RoundInChamber.Empty && gun.hasMag && gun.roundsInMag > 0)
        {
            gun.roundsInMag--;
            gun.roundInChamber = GunScript.RoundInChamber.HasBullet;
        }
        Sound.Play(gun.racked ? "gunrack" : "gununrack", gun.transform.position);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GunEjectMag() => HeldGun()?.UnloadMag();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GunToggleSafety()
    {
        GunScript gun = HeldGun();
        if (gun != null) gun.safe = !gun.safe;
    }
}
