/*
 * BepInEx plugin whose Awake runs once at startup. It loads Settings.json and Locale.json, runs
 * the item loaders in a fixed order that fills the static definition tables, and detects optional
 * mods by type name. It then applies every Harmony patch and, when the multiplayer mod is present,
 * registers that mod's message handlers. The static fields stay as shared state for the patches
 * and other classes. The Register helpers tie each item id to its definition and to ItemRegistry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using CUCoreLib.Registries;
using HarmonyLib;
using Newtonsoft.Json;
using Together;
using UnityEngine;

namespace NewFirearms
{
    [BepInPlugin(Id, "New Firearms", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Serves as both the BepInEx plugin id and the Harmony instance id, so every patch applied
        /// by PatchAll is owned under this string.
        /// </summary>
        internal const string Id = "com.fennebex.newfirearms";
        /// <summary>
        /// A relative path, so File.Exists and File.ReadAllText resolve it against the process's
        /// current directory.
        /// </summary>
        internal const string Root = "BepInEx/plugins/NewFirearms/";

        internal static List<string> milkyGuns = new List<string>();
        internal static List<string> milkyMags = new List<string>();
        internal static List<Recipe> recipes = new List<Recipe>();
        internal static Dictionary<string, GunJson> GunDefinitions = new Dictionary<string, GunJson>();
        internal static Dictionary<string, MagJson> MagazineDefinitions = new Dictionary<string, MagJson>();
        internal static SettingsJson sett = new SettingsJson();
        internal static KeyCode fireBothKey = KeyCode.Mouse4;
        /// <summary>
        /// The multiplayer mod is installed; MultiplayerActive tells whether a session runs.
        /// </summary>
        internal static bool catPatchActive;
        internal static bool nativeClientCompatibilityAvailable;

        /// <summary>
        /// Checks catPatchActive first, so SessionRunning is called only when the mod was found.
        /// SessionRunning is the only part here that touches the mod's Net class, and NoInlining
        /// keeps it from being inlined.
        /// </summary>
        internal static bool MultiplayerActive => catPatchActive && SessionRunning();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool SessionRunning() => Net.IsServer || Net.IsClient;

        /// <summary>
        /// The authoritative side of a session: a listen host or a dedicated server.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool IsHost() => catPatchActive && Net.IsServer;

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool IsDedicated() => catPatchActive && Net.IsServer && Net.IsDedicated;

        private void Awake()
        {
            // Settings load first because the compatibility check below reads
            // sett.compatabilityMode.
            sett = LoadJson(Root + "Settings.json", new SettingsJson());
            // Every locale key goes under the "other" category. A missing or invalid Locale.json
            // gives an empty dictionary and registers nothing.
            foreach (var entry in LoadJson(Root + "Locale.json", new Dictionary<string, string>()))
                LocaleRegistry.Register("other", entry.Key, entry.Value);

            ItemLoader.MigrateLegacyPrefixes(Root);
            // SetupResourcesDict and ClearResourcesDict bracket every loading call, so a new
            // loading step belongs between them.
            ItemLoader.SetupResourcesDict();
            ItemLoader.LoadFallbackResources();
            ItemLoader.LoadVanillaAmmoSprites();
            ItemLoader.LoadRounds();
            ItemLoader.LoadMags();
            ItemLoader.LoadGuns();
            VanillaGunProxy.FinalizeDefinitions();
            ItemLoader.ClearResourcesDict();

            // Both must be known before PatchAll: patch classes check them in Prepare.
            NewDescentsCompatibility.Enabled = Type.GetType("CUExpansionMod.CUScripts.WoundView, CUExpansionMod") != null;
            catPatchActive = Type.GetType("Together.Multiplayer, CasualtiesMP") != null;
            // Needs all three conditions: the multiplayer mod, compatabilityMode on in the
            // settings, and VanillaClientNetwork.CanInstall agreeing.
            nativeClientCompatibilityAvailable = catPatchActive && sett.compatabilityMode && VanillaClientNetwork.CanInstall();

            Harmony harmony = new Harmony(Id);
            VanillaClientNetwork.Install(harmony);
            harmony.PatchAll();
            if (catPatchActive) RegisterNetworkHandlers();
            TutorialHandler.courses.Add(typeof(FirearmHandlingCourse));
            Logger.LogInfo($"Registered {GunDefinitions.Count} guns ({string.Join(", ", GunDefinitions.Keys)}), {MagazineDefinitions.Count} magazines ({string.Join(", ", MagazineDefinitions.Keys)}) and {recipes.Count} recipes.");
        }

        /// <summary>
        /// The fallback is returned in three cases: a missing file, content that deserializes to
        /// null (such as the literal null), and any JsonException, which covers malformed JSON and
        /// type mismatches. Only the JSON errors are logged, and IO errors still throw.
        /// </summary>
        private static T LoadJson<T>(string path, T fallback)
        {
            if (!File.Exists(path)) return fallback;
            try { return JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) ?? fallback; }
            catch (JsonException exception)
            {
                Debug.LogError("[NewFirearms] Invalid JSON in '" + path + "': " + exception.Message);
                return fallback;
            }
        }

        /// <summary>
        /// NoInlining keeps this code out of Awake, so Awake's body holds no reference to the
        /// Multiplayer class; the method runs only when catPatchActive is true.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RegisterNetworkHandlers()
        {
            Multiplayer.RegisterClientHandler(RshGun.SyncMessageId, GunNetwork.ClientSync);
            Multiplayer.RegisterServerHandler(RshGun.ActionMessageId, GunNetwork.ServerReceiver);
            Multiplayer.RegisterClientHandler(RshGun.ShootMessageId, GunNetwork.ReceiveShoot);
            Multiplayer.RegisterClientHandler(RshGun.EjectionMessageId, GunNetwork.ReceiveEjectionVisual);
            Multiplayer.RegisterClientHandler(RshMag.SyncMessageId, MagazineNetwork.ClientSync);
            Multiplayer.RegisterServerHandler(RshMag.ActionMessageId, MagazineNetwork.ServerReceiver);
            Multiplayer.RegisterClientHandler(CasingAppearance.MessageId, CasingNetwork.ClientSync);
            Multiplayer.RegisterClientHandler(ExplosiveProjectileNetwork.MessageId, ExplosiveProjectileNetwork.Receive);
            Multiplayer.RegisterServerHandler(SelfHarmerPatch.MessageId, SelfHarmerPatch.ReceiveGunSuicide);
        }

        internal static void RegisterGunCuCore(string itemId, ItemInfo item, Sprite sprite, GunJson prop)
        {
            // The indexer replaces any earlier definition with the same id rather than throwing.
            GunDefinitions[itemId] = prop;
            // The factory adds RshGun to each GameObject made for this id, while
            // VanillaGunProxy.CreateDefinition runs only once, here at registration.
            ItemRegistry.RegisterItem(itemId, item, sprite, prop.spawnFrequency, go => go.AddComponent<RshGun>(), VanillaGunProxy.CreateDefinition(prop, sprite));
        }

        internal static void RegisterMagCuCore(string itemId, ItemInfo item, Sprite sprite, MagJson prop)
        {
            MagazineDefinitions[itemId] = prop;
            ItemRegistry.RegisterItem(itemId, item, sprite, prop.spawnFrequency, go => go.AddComponent<RshMag>());
        }

        internal static void RegisterRoundCuCore(string itemId, ItemInfo item, Sprite sprite, float spawnFrequency)
        {
            ItemRegistry.RegisterItem(itemId, item, sprite, spawnFrequency, null);
        }

        /// <summary>
        /// Vanilla rounds: the game's own item with a new sprite, at the default loot weight.
        /// </summary>
        internal static void RegisterRoundCuCore(string itemId, ItemInfo item, Sprite sprite) => RegisterRoundCuCore(itemId, item, sprite, 1f);

        /// <summary>
        /// Layers the textures over the first one; each later layer covers what is below it by its
        /// alpha. The result has the first texture's size.
        /// </summary>
        internal static Texture2D CombineTextures(List<Texture2D> layers)
        {
            // layers must hold at least one texture, and every texture must be CPU-readable for
            // GetPixels and GetPixel.
            Texture2D bottom = layers[0];
            Color[] pixels = bottom.GetPixels();
            foreach (Texture2D layer in layers.Skip(1))
                for (int y = 0; y < bottom.height; y++)
                    for (int x = 0; x < bottom.width; x++)
                    {
                        // A layer smaller than the bottom one is read outside its bounds, where
                        // Unity clamps or repeats coordinates according to the texture's wrap
                        // mode.
                        Color top = layer.GetPixel(x, y);
                        Color below = pixels[y * bottom.width + x];
                        // Each layer's colour is lerped in by its own alpha, with the target alpha
                        // raised to the higher of the two. For example, opaque red (1,0,0,1) below
                        // and blue at alpha 0.5 on top gives Lerp((1,0,0,1), (0,0,1,1), 0.5) =
                        // (0.5,0,0.5,1).
                        pixels[y * bottom.width + x] = Color.Lerp(below, new Color(top.r, top.g, top.b, Mathf.Max(top.a, below.a)), top.a);
                    }
            // Building a new texture leaves the inputs unchanged. Point filtering keeps hard pixel
            // edges, and Apply uploads the pixels.
            Texture2D combined = new Texture2D(bottom.width, bottom.height, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
            combined.SetPixels(pixels);
            combined.Apply();
            return combined;
        }
    }

    /// <summary>
    /// The trader sells the guns and magazines whose configs allow it.
    /// </summary>
    [HarmonyPatch(typeof(Trader), nameof(Trader.Restock))]
    internal static class TraderStockPatch
    {
        private static void Postfix(Trader __instance)
        {
            // Runs after every Restock and skips ids already in stock, so repeated restocks don't
            // add an id twice.
            __instance.stock.AddRange(Plugin.milkyGuns.Concat(Plugin.milkyMags).Where(id => !__instance.stock.Contains(id)));
        }
    }

    /// <summary>
    /// ignoreCourseLock opens the firearm course without the game's tutorial lock.
    /// </summary>
    [HarmonyPatch(typeof(TutorialHandler), nameof(TutorialHandler.CourseUnlocked))]
    internal static class FirearmCourseLockPatch
    {
        private static void Postfix(Type course, ref bool __result)
        {
            // Only ever turns the result on, and only for this course; with the setting off, the
            // game's answer stands.
            if (course == typeof(FirearmHandlingCourse) && Plugin.sett.ignoreCourseLock) __result = true;
        }
    }
}
