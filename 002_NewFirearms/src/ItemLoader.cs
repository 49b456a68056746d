/*
 * Loads the mod's gun, magazine and round content from per-item folders under
 * BepInEx/plugins/NewFirearms. Each JSON config becomes an ItemInfo with sprites, textures, audio
 * and an optional crafting recipe, which is handed to the Plugin registration methods. LoadConfigs
 * walks one category folder, deserializes each config and passes it to LoadGun, LoadMag or
 * LoadRound; these validate it, resolve asset paths through the LoadConfig* wrappers and register
 * the item. Sprite files are read through LoadSprite, which caches each sprite under a COPY__ key
 * so later configs can reuse it by that key. SetupResourcesDict or BeginReimport must run before
 * any sprite is loaded, and LoadFallbackResources before any config, because configs fall back to
 * its defaults.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using CUCoreLib.Helpers;

namespace NewFirearms
{
    public static class ItemLoader
    {
        /// <summary>
        /// Cache of every sprite read from a file, keyed by "COPY__" plus the path relative to the
        /// plugin root. It is null until SetupResourcesDict runs, and LoadSprite writes into it
        /// unconditionally.
        /// </summary>
        private static Dictionary<string, Sprite> sprites;

        /// <summary>
        /// While true, a COPY__ reference that is not yet cached is loaded from disk instead of
        /// rejected. Both LoadSprite and the CreateValidation predicate honour this.
        /// </summary>
        private static bool reimporting;

        /// <summary>
        /// The dictionary is created before the flag is set. LoadSprite and CreateValidation can
        /// therefore rely on it during the whole reimport window.
        /// </summary>
        internal static void BeginReimport()
        {
            SetupResourcesDict();
            reimporting = true;
        }

        /// <summary>
        /// Clears the flag first and then drops the cache. Any later LoadSprite call needs a fresh
        /// SetupResourcesDict or BeginReimport.
        /// </summary>
        internal static void EndReimport()
        {
            reimporting = false;
            ClearResourcesDict();
        }

        /// <summary>
        /// Replaces any existing cache with an empty one. COPY__ keys cached earlier stop resolving
        /// after this call.
        /// </summary>
        public static void SetupResourcesDict()
        {
            sprites = new Dictionary<string, Sprite>();
        }

        /// <summary>
        /// After this call, LoadSprite and the grab-hand lookup in PrepareGun cannot run until the
        /// cache is set up again.
        /// </summary>
        public static void ClearResourcesDict()
        {
            sprites = null;
        }

        /// <summary>
        /// Rewrites JSON configs in the Guns and Mags folders of the given root, including all
        /// subfolders, so they use the nf. item prefix. A file is written back only when its text
        /// actually changed.
        /// </summary>
        public static void MigrateLegacyPrefixes(string root)
        {
            int migrated = 0;
            foreach (string category in new[] { "Guns", "Mags" })
            {
                string dir = Path.Combine(root, category);
                // A missing category folder is simply skipped, so a root that has only Guns or
                // only Mags still works.
                if (!Directory.Exists(dir)) continue;
                foreach (string file in Directory.EnumerateFiles(dir, "*.json", SearchOption.AllDirectories))
                {
                    try
                    {
                        string original = File.ReadAllText(file);
                        // The longer prefix is replaced first. For example,
                        // "newfirearms.9mmhollow" becomes "nf.9mmhollow" here, and the quoted-id
                        // pass below no longer matches it because no quote sits directly before
                        // 9mmhollow.
                        string json = original.Replace("newfirearms.", "nf.");
                        // Only exact quoted strings are touched: "\"9mmhollow\"" becomes
                        // "\"nf.9mmhollow\"". Running the migration again finds nothing to change,
                        // because the quote is now followed by nf.
                        foreach (string id in new[] { "9mmhollow", "9mmvenomus", "12gaugebird", "12gaugeslug" })
                            json = json.Replace("\"" + id + "\"", "\"nf." + id + "\"");
                        // An unchanged file keeps its timestamp and is not counted.
                        if (json == original) continue;
                        File.WriteAllText(file, json);
                        migrated++;
                    }
                    catch (Exception x) when (x is IOException || x is UnauthorizedAccessException)
                    {
                        // Only I/O and permission failures are logged and skipped here. Any other
                        // exception leaves the method.
                        Debug.LogError("[NewFirearms] Could not migrate prefixes in '" + file + "': " + x.Message);
                    }
                }
            }
            if (migrated > 0)
                Debug.Log("[NewFirearms] Migrated legacy item prefixes in " + migrated + " JSON configs.");
        }

        /// <summary>
        /// Default sounds from the game's own Resources, assigned by LoadFallbackResources.
        /// PrepareGun and LoadMag use them when a config gives no audio path of its own.
        /// </summary>
        public static AudioClip shootAudioFallback;
        public static AudioClip unshootAudioFallback;
        public static AudioClip jamAudioFallback;
        public static AudioClip rackAudioFallback;
        public static AudioClip unrackAudioFallback;
        public static AudioClip loadRoundAudioFallback;
        public static AudioClip loadMagAudioFallback;
        public static AudioClip removeMagAudioFallback;
        public static AudioClip toggleFireModeAudioFallback;
        public static AudioClip unloadRoundAudioFallback;
        /// <summary>
        /// Default action icons loaded from the plugin's Resources folder. A gun gets these when
        /// its config has no rack, unrack or remove-magazine sprite path.
        /// </summary>
        public static Sprite rackSpriteFallback;
        public static Sprite unrackSpriteFallback;
        public static Sprite removeMagSpriteFallback;
        /// <summary>
        /// The fixed order is: [0] empty slot, [1] spent casing, [2] live round. PrepareGun copies
        /// entries by these indices when a gun has no bulletsSpritesPath.
        /// </summary>
        public static Sprite[] bulletsSpritesFallback;
        /// <summary>
        /// Five icons in this order: safe, pump, semi, full, burst. Every gun without its own
        /// fireModesSpritePath receives this same list object.
        /// </summary>
        public static List<Sprite> fireModesFallback;
        /// <summary>
        /// Damage profile given to any ammo type whose config has no playerDamage.
        /// </summary>
        public static PlayerDamage playerDamageFallback;

        /// <summary>
        /// For each of the three vanilla round ids, loads a replacement sprite from the plugin's
        /// Resources folder. It then edits that vanilla item to register it again with that sprite.
        /// A round whose sprite comes back null is left untouched.
        /// </summary>
        public static void LoadVanillaAmmoSprites()
        {
            string[] vanillaRounds = new[] { "12gauge", "9mmround", "556round" };
            foreach (string vanillaRound in vanillaRounds)
            {
                Sprite spr = LoadSprite("BepInEx/plugins/NewFirearms/", "Resources/" + vanillaRound);
                if (spr == null) continue;
                CUCoreUtils.EditVanillaItem(vanillaRound, info => Plugin.RegisterRoundCuCore(vanillaRound, info, spr));
            }
        }

        /// <summary>
        /// Blank placeholder that stands in for optional minigame parts which have no configured
        /// path.
        /// </summary>
        public static Sprite emptySprite;

        /// <summary>
        /// Loads every shared default used by the config loaders. Sprite loads here go through
        /// LoadSprite, so the cache must already exist. The sprites are also cached under
        /// COPY__Resources/... keys, where configs can then reference them.
        /// </summary>
        public static void LoadFallbackResources()
        {
            emptySprite = LoadSprite("BepInEx/plugins/NewFirearms/", "Resources/bulletEmpty");
            shootAudioFallback = Resources.Load<AudioClip>("sounds/gunrifleshot");
            unshootAudioFallback = Resources.Load<AudioClip>("sounds/guntrigger");
            jamAudioFallback = Resources.Load<AudioClip>("sounds/gunjam");
            rackAudioFallback = Resources.Load<AudioClip>("sounds/gunrack");
            unrackAudioFallback = Resources.Load<AudioClip>("sounds/gununrack");
            loadRoundAudioFallback = Resources.Load<AudioClip>("sounds/gunloadshell");
            loadMagAudioFallback = Resources.Load<AudioClip>("sounds/gunloadmag");
            removeMagAudioFallback = Resources.Load<AudioClip>("sounds/gununloadmag");
            toggleFireModeAudioFallback = Resources.Load<AudioClip>("sounds/gunsafety");
            unloadRoundAudioFallback = Resources.Load<AudioClip>("sounds/gunloadshell");
            rackSpriteFallback = LoadSprite("BepInEx/plugins/NewFirearms/", "Resources/rack");
            unrackSpriteFallback = LoadSprite("BepInEx/plugins/NewFirearms/", "Resources/unrack");
            removeMagSpriteFallback = LoadSprite("BepInEx/plugins/NewFirearms/", "Resources/removeMag");
            // Five sprites whose order must match the fire-mode order that fireModesFallback
            // consumers expect.
            fireModesFallback = new List<Sprite>
            {
                LoadSprite("BepInEx/plugins/NewFirearms/", "Resources/fireSafe"),
                LoadSprite("BepInEx/plugins/NewFirearms/", "Resources/firePump"),
                LoadSprite("BepInEx/plugins/NewFirearms/", "Resources/fireSemi"),
                LoadSprite("BepInEx/plugins/NewFirearms/", "Resources/fireFull"),
                LoadSprite("BepInEx/plugins/NewFirearms/", "Resources/fireBurst")
            };
            // Built from exactly three files. This gives the index layout that PrepareGun relies
            // on.
            bulletsSpritesFallback = LoadSpriteArray(
                "BepInEx/plugins/NewFirearms/",
                new[] { "Resources/bulletEmpty", "Resources/bulletCasing", "Resources/bulletRound" }
            );

            // Values used for any ammo type that omits playerDamage.
            playerDamageFallback = new PlayerDamage {
                traumaAmount = 4f, pain = 100f, adrenaline = 100f, skinDamage = 85f, muscleDamage = 85f,
                bleedAmount = 35f, wearableDamage = 1f, shrapnelChance = 1f, fractureChance = 0.3f,
                internalBleed = 20f, brainDamage = 45f, disfigureChance = 1f
            };
        }

        /// <summary>
        /// The predicate tells ConfigValidation whether a COPY__ key is usable. It accepts a key
        /// when it is already cached. During reimport it also accepts a key when its PNG exists
        /// under the plugin root: "COPY__Resources/rack" checks
        /// BepInEx/plugins/NewFirearms/Resources/rack.png.
        /// </summary>
        private static ConfigValidation CreateValidation(string folder)
        {
            return new ConfigValidation(folder, (key) => (sprites != null && sprites.ContainsKey(key)) ||
                (reimporting && key.StartsWith("COPY__", StringComparison.Ordinal) &&
                 File.Exists(Path.Combine("BepInEx/plugins/NewFirearms", key.Substring("COPY__".Length) + ".png"))));
        }

        /// <summary>
        /// Shared loop for one content category. Every subfolder of
        /// BepInEx/plugins/NewFirearms/&lt;category&gt; is one item, its folder name becomes the
        /// item id, and its config file is deserialized as T and passed to load. A failure in one
        /// folder is logged and the loop moves on to the next folder.
        /// </summary>
        private static void LoadConfigs<T>(string category, string fileName, Action<string,string,T> load)
        {
            string directory = Path.Combine("BepInEx/plugins/NewFirearms", category);
            if (!Directory.Exists(directory))
            {
                // A missing category folder only warns. The category then simply contributes no
                // items.
                Debug.LogWarning("[NewFirearms] Content directory '" + directory + "' does not exist.");
                return;
            }
            string[] itemFolders = Directory.GetDirectories(directory);
            // Gun folders are processed in sorted order rather than the order the file system
            // returns. This makes it predictable which gun caches a sprite first for COPY__
            // references from later guns.
            if (category == "Guns") Array.Sort(itemFolders);
            foreach (string folder in itemFolders)
            {
                string config = Path.Combine(folder, fileName);
                // A folder without the expected config file is skipped with a warning, not treated
                // as an error.
                if (!File.Exists(config)) { Debug.LogWarning("[NewFirearms] '" + folder + "' contains no " + fileName + "."); continue; }
                try
                {
                    // Both the deserialization and the load callback are inside the try. JSON
                    // syntax errors, validation failures and asset failures are all caught below.
                    T json = JsonConvert.DeserializeObject<T>(File.ReadAllText(config));
                    load(Path.GetFileName(folder), folder, json);
                }
                catch (ConfigValidationException x)
                {
                    // Asset-loading errors arrive here too, because LoadConfigAsset rewraps them
                    // as ConfigValidationException.
                    Debug.LogError("[NewFirearms] Invalid config '" + config + "':\n" + x.Message);
                }
                catch (JsonException x)
                {
                    Debug.LogError("[NewFirearms] Invalid JSON in '" + config + "': " + x.Message);
                }
                catch (Exception ex)
                {
                    Debug.LogError("[NewFirearms] Error loading '" + config + "':\n" + ex);
                }
            }
        }



        /// <summary>
        /// The milky sale list is reset before loading. Only guns loaded in this pass can end up on
        /// it.
        /// </summary>
        public static void LoadGuns()
        {
            Plugin.milkyGuns = new List<string>();
            LoadConfigs<GunJson>("Guns", "gun.json", LoadGun);
        }

        /// <summary>
        /// Splits the work into asset preparation and registration. If preparation throws, nothing
        /// is registered for this id.
        /// </summary>
        public static void LoadGun(string itemId, string folder, GunJson prop)
        {
            PrepareGun(folder, prop);
            RegisterPreparedGun(itemId, prop);
        }

        /// <summary>
        /// Validates the config and fills every runtime asset field on prop from its path fields,
        /// using the fallback resources wherever a path is absent. It throws on the first asset
        /// that fails to load, and a field name such as "ammoTypes[1].casingSprite" ends up in the
        /// error message.
        /// </summary>
        internal static void PrepareGun(string folder, GunJson prop)
        {
            CreateValidation(folder).Gun(prop);
            // Ammo types are patched in place: a missing damage profile gets the fallback, and the
            // optional casing sprites are loaded.
            for (int index = 0; index < prop.ammoTypes.Count; index++)
            {
                AmmoInfo ammo = prop.ammoTypes[index];
                if (ammo.playerDamage == null) ammo.playerDamage = playerDamageFallback;
                if (!string.IsNullOrEmpty(ammo.casingSprite))
                    ammo.loadedCasingSprite = LoadConfigSprite(folder, ammo.casingSprite, "ammoTypes[" + index + "].casingSprite");
                if (!string.IsNullOrEmpty(ammo.minigameCasingSprite))
                    ammo.loadedMinigameCasingSprite = LoadConfigSprite(folder, ammo.minigameCasingSprite, "ammoTypes[" + index + "].minigameCasingSprite");
            }
            // Texture paths are not checked for blank values, so both textures must be given.
            // LoadConfigTexture throws when the file cannot be loaded.
            prop.normalTexture = LoadConfigTexture(folder, prop.normalTexturePath, nameof(prop.normalTexturePath));
            prop.rackedTexture = LoadConfigTexture(folder, prop.rackedTexturePath, nameof(prop.rackedTexturePath));
            // An explicit sprite list is loaded index for index, and blank entries stay null. The
            // minigame section later reads index ammo+2, so the list should have at least
            // ammoTypes.Count + 2 entries when the gun has a minigame.
            if (prop.bulletsSpritesPath != null && prop.bulletsSpritesPath.Count() > 0)
            {
                // we have sprite paths - load them like all is in the order
                prop.bulletsSprites = new Sprite[prop.bulletsSpritesPath.Count];
                for (int i = 0; i < prop.bulletsSpritesPath.Count; i++)
                    if (!string.IsNullOrEmpty(prop.bulletsSpritesPath[i]))
                        prop.bulletsSprites[i] = LoadConfigSprite(folder, prop.bulletsSpritesPath[i], "bulletsSpritesPath[" + i + "]");
            }
            else
            {
                // we don't have them. load standard ones (useful for hunting rifle copy)
                prop.bulletsSprites = new Sprite[prop.ammoTypes.Count + 2];
                prop.bulletsSprites[0] = bulletsSpritesFallback[0];
                prop.bulletsSprites[1] = bulletsSpritesFallback[1];
                for (int i = 2; i < prop.bulletsSprites.Length; i++)
                    prop.bulletsSprites[i] = bulletsSpritesFallback[2];
            }
            // A fresh dictionary is created even when no paths are configured, so consumers can
            // rely on it being non-null. Entries with blank paths are left out.
            prop.magazineTextures = new Dictionary<string, Texture2D>();
            if (prop.magazineTexturesPath != null && 0 < prop.magazineTexturesPath.Count())
            {
                foreach (var kv in prop.magazineTexturesPath)
                    if (!string.IsNullOrEmpty(kv.Value))
                        prop.magazineTextures.Add(kv.Key, LoadConfigTexture(folder, kv.Value, "magazineTexturesPath['" + kv.Key + "']"));
            }
            if (prop.fireModesSpritePath != null && prop.fireModesSpritePath.Count() > 0)
            {
                // Blank entries are kept as null so that list positions stay aligned with
                // fire-mode indices. The Count used in the label equals the current loop index.
                prop.fireModesSprite = new List<Sprite>();
                foreach (string path in prop.fireModesSpritePath)
                    if (!string.IsNullOrEmpty(path))
                        prop.fireModesSprite.Add(LoadConfigSprite(folder, path, "fireModesSpritePath[" + prop.fireModesSprite.Count + "]"));
                    else
                        prop.fireModesSprite.Add(null);
            }
            else
            {
                // The fallback is shared by reference, so it must not be modified per gun.
                prop.fireModesSprite = fireModesFallback;
            }
            if (!string.IsNullOrEmpty(prop.rackSpritePath)) prop.rackSprite = LoadConfigSprite(folder, prop.rackSpritePath, nameof(prop.rackSpritePath)); else prop.rackSprite = rackSpriteFallback;
            if (!string.IsNullOrEmpty(prop.unrackSpritePath)) prop.unrackSprite = LoadConfigSprite(folder, prop.unrackSpritePath, nameof(prop.unrackSpritePath)); else prop.unrackSprite = unrackSpriteFallback;
            if (!string.IsNullOrEmpty(prop.removeMagSpritePath)) prop.removeMagSprite = LoadConfigSprite(folder, prop.removeMagSpritePath, nameof(prop.removeMagSpritePath)); else prop.removeMagSprite = removeMagSpriteFallback;
            // Each sound is delivered through a setter lambda, together with its fallback clip and
            // the config field name used for error reporting.
            AudioLoader.LoadAudio(folder, prop.shootAudioPath, clip => prop.shootAudio = clip, shootAudioFallback, nameof(prop.shootAudioPath));
            AudioLoader.LoadAudio(folder, prop.unshootAudioPath, clip => prop.unshootAudio = clip, unshootAudioFallback, nameof(prop.unshootAudioPath));
            AudioLoader.LoadAudio(folder, prop.jamAudioPath, clip => prop.jamAudio = clip, jamAudioFallback, nameof(prop.jamAudioPath));
            AudioLoader.LoadAudio(folder, prop.rackAudioPath, clip => prop.rackAudio = clip, rackAudioFallback, nameof(prop.rackAudioPath));
            AudioLoader.LoadAudio(folder, prop.unrackAudioPath, clip => prop.unrackAudio = clip, unrackAudioFallback, nameof(prop.unrackAudioPath));
            AudioLoader.LoadAudio(folder, prop.loadRoundAudioPath, clip => prop.loadRoundAudio = clip, loadRoundAudioFallback, nameof(prop.loadRoundAudioPath));
            AudioLoader.LoadAudio(folder, prop.loadMagAudioPath, clip => prop.loadMagAudio = clip, loadMagAudioFallback, nameof(prop.loadMagAudioPath));
            AudioLoader.LoadAudio(folder, prop.removeMagAudioPath, clip => prop.removeMagAudio = clip, removeMagAudioFallback, nameof(prop.removeMagAudioPath));
            AudioLoader.LoadAudio(folder, prop.toggleFireModeAudioPath, clip => prop.toggleFireModeAudio = clip, toggleFireModeAudioFallback, nameof(prop.toggleFireModeAudioPath));
            // load minigame
            if (prop.minigame != null)
            {
                // These four main sprites are required whenever a minigame block is present. A
                // blank one rejects the whole gun.
                string[] paths = new string[] {
                    prop.minigame.mainExperimentPath,
                    prop.minigame.mainMilkyTriggerOnPath,
                    prop.minigame.mainMilkyTriggerOffPath,
                    prop.minigame.mainDunePath
                };
                if (paths.Any(string.IsNullOrEmpty))
                    throw new InvalidOperationException("Minigame requires mainExperimentPath, mainMilkyTriggerOnPath, mainMilkyTriggerOffPath and mainDunePath");
                string[] fields = new string[] { nameof(prop.minigame.mainExperimentPath), nameof(prop.minigame.mainMilkyTriggerOnPath), nameof(prop.minigame.mainMilkyTriggerOffPath), nameof(prop.minigame.mainDunePath) };
                // Paths that repeat are loaded once and shared. If the on-trigger and off-trigger
                // paths are the same, both fields get one sprite object. IndexOf finds that path's
                // first position, which is the one that triggered the load.
                Dictionary<string, Sprite> minigameSprites = new Dictionary<string, Sprite>();
                foreach (string path in paths)
                {
                    if (!minigameSprites.ContainsKey(path))
                    {
                        Sprite sprite = LoadConfigSprite(folder, path, "minigame."+fields[Array.IndexOf(paths, path)]);
                        if (sprite == null) throw new InvalidOperationException("Could not load minigame main sprite '" + path + "'.");
                        minigameSprites.Add(path, sprite);
                    }
                }
                prop.minigame.mainExperimentSprite = minigameSprites[paths[0]];
                prop.minigame.mainMilkyTriggerOnSprite = minigameSprites[paths[1]];
                prop.minigame.mainMilkyTriggerOffSprite = minigameSprites[paths[2]];
                prop.minigame.mainDuneSprite = minigameSprites[paths[3]];
                if (!string.IsNullOrEmpty(prop.minigame.sliderFrontPath))
                    prop.minigame.sliderFrontSprite = LoadConfigSprite(folder, prop.minigame.sliderFrontPath, "minigame." + nameof(prop.minigame.sliderFrontPath));
                else
                    prop.minigame.sliderFrontSprite = emptySprite;
                // A separate grab-trigger sprite is loaded only when grabbing is not on the
                // slider.
                if (!prop.minigame.grabOnSlider && !string.IsNullOrWhiteSpace(prop.minigame.grabTrigger))
                    prop.minigame.grabTriggerSprite = LoadConfigSprite(folder, prop.minigame.grabTrigger, "minigame." + nameof(prop.minigame.grabTrigger));
                if (prop.minigame.grabOnSlider || !string.IsNullOrWhiteSpace(prop.minigame.grabTrigger))
                {
                    // The hand sprite comes from the plugin's Resources folder and is chosen by
                    // grabType. The cache is checked first under its COPY__ key, because
                    // LoadSprite stores it under exactly that key, so guns after the first reuse
                    // the same sprite.
                    string key = "Resources/minigameGrab" + prop.minigame.grabType.ToString();
                    prop.minigame.grabHandSprite = sprites.TryGetValue("COPY__" + key, out Sprite shared)
                        ? shared : LoadConfigSprite("BepInEx/plugins/NewFirearms/", key, "minigame." + nameof(prop.minigame.grabType));
                }
                if (!string.IsNullOrEmpty(prop.minigame.sliderBackPath))
                    prop.minigame.sliderBackSprite = LoadConfigSprite(folder, prop.minigame.sliderBackPath, "minigame." + nameof(prop.minigame.sliderBackPath));
                else
                    prop.minigame.sliderBackSprite = emptySprite;
                // Back layers and the barrel have no fallback. When unset, these fields keep
                // whatever value they already had.
                if (!string.IsNullOrEmpty(prop.minigame.backLayerPath))
                    prop.minigame.backLayerSprite = LoadConfigSprite(folder, prop.minigame.backLayerPath, "minigame." + nameof(prop.minigame.backLayerPath));
                if (!string.IsNullOrEmpty(prop.minigame.magazineBackLayerPath))
                    prop.minigame.magazineBackLayerSprite = LoadConfigSprite(folder, prop.minigame.magazineBackLayerPath, "minigame." + nameof(prop.minigame.magazineBackLayerPath));
                if (!string.IsNullOrWhiteSpace(prop.minigame.barrelPath))
                    prop.minigame.barrelSprite = LoadConfigSprite(folder, prop.minigame.barrelPath, "minigame." + nameof(prop.minigame.barrelPath));
                if (!string.IsNullOrEmpty(prop.minigame.rackedOnlyPath))
                    prop.minigame.rackedOnlySprite = LoadConfigSprite(folder, prop.minigame.rackedOnlyPath, "minigame." + nameof(prop.minigame.rackedOnlyPath));
                else
                    prop.minigame.rackedOnlySprite = emptySprite;
                if (!string.IsNullOrEmpty(prop.minigame.unrackedOnlyPath))
                    prop.minigame.unrackedOnlySprite = LoadConfigSprite(folder, prop.minigame.unrackedOnlyPath, "minigame." + nameof(prop.minigame.unrackedOnlyPath));
                else
                    prop.minigame.unrackedOnlySprite = emptySprite;
                // A supplied ammos array must hold at least ammoTypes.Count entries, because its
                // first entries are overwritten below with the round ids.
                if (prop.minigame.ammos == null) prop.minigame.ammos = new string[prop.ammoTypes.Count];
                // An empty or missing list sets the field to null rather than to an empty array.
                // Blank entries inside the list load as null.
                if (prop.minigame.ammosInHandPaths != null && prop.minigame.ammosInHandPaths.Length != 0)
                {
                    prop.minigame.ammosInHand = new Sprite[prop.minigame.ammosInHandPaths.Length];
                    for (int i = 0; i < prop.minigame.ammosInHandPaths.Length; i++)
                        prop.minigame.ammosInHand[i] = LoadConfigSprite(folder, prop.minigame.ammosInHandPaths[i], "minigame.ammosInHandPaths[" + i + "]");
                }
                else
                {
                    prop.minigame.ammosInHand = null;
                }
                if (prop.minigame.ammosInPtrPaths != null && prop.minigame.ammosInPtrPaths.Length != 0)
                {
                    prop.minigame.ammosInPtr = new Sprite[prop.minigame.ammosInPtrPaths.Length];
                    for (int i = 0; i < prop.minigame.ammosInPtrPaths.Length; i++)
                        prop.minigame.ammosInPtr[i] = LoadConfigSprite(folder, prop.minigame.ammosInPtrPaths[i], "minigame.ammosInPtrPaths[" + i + "]");
                }
                else
                {
                    prop.minigame.ammosInPtr = null;
                }
                if (!string.IsNullOrEmpty(prop.minigame.receiverPath))
                    prop.minigame.receiverTrigger = LoadConfigSprite(folder, prop.minigame.receiverPath, "minigame." + nameof(prop.minigame.receiverPath));
                else
                    prop.minigame.receiverTrigger = emptySprite;
                // Position n of the minigame ammo list mirrors ammoTypes[n].round.
                for (int ammoIndex = 0; ammoIndex < prop.ammoTypes.Count; ammoIndex++)
                    prop.minigame.ammos[ammoIndex] = prop.ammoTypes[ammoIndex].round;
                // Icons are taken from bulletsSprites, skipping its two leading non-round entries.
                prop.minigame.ammosIcons = new Sprite[prop.ammoTypes.Count()];
                for (int ammoIndex = 0; ammoIndex < prop.ammoTypes.Count(); ammoIndex++)
                    prop.minigame.ammosIcons[ammoIndex] = prop.bulletsSprites[ammoIndex + 2];
                if (!string.IsNullOrEmpty(prop.minigame.magReleasePath))
                    prop.minigame.magReleaseTrigger = LoadConfigSprite(folder, prop.minigame.magReleasePath, "minigame." + nameof(prop.minigame.magReleasePath));
                else
                    prop.minigame.magReleaseTrigger = emptySprite;
                // Unlike the emptySprite fallbacks used elsewhere, a blank rack trigger stays
                // null.
                prop.minigame.rackTrigger = string.IsNullOrWhiteSpace(prop.minigame.rackTriggerPath) ? null :
                    LoadConfigSprite(folder, prop.minigame.rackTriggerPath, "minigame." + nameof(prop.minigame.rackTriggerPath));
                if (prop.minigame.magazinePaths != null)
                {
                    // Each magazine key maps to its sprite, and the key set doubles as the list of
                    // magazines this minigame accepts.
                    prop.minigame.magazineSprites = prop.minigame.magazinePaths
                        .ToDictionary(pair => pair.Key, pair => LoadConfigSprite(folder, pair.Value, "minigame.magazinePaths['" + pair.Key + "']"));
                    prop.minigame.magazines = prop.minigame.magazineSprites.Keys.ToArray();
                }
                if (!string.IsNullOrEmpty(prop.minigame.magazineDragPath))
                    prop.minigame.magazineDragTrigger = LoadConfigSprite(folder, prop.minigame.magazineDragPath, "minigame." + nameof(prop.minigame.magazineDragPath));
                else
                    prop.minigame.magazineDragTrigger = emptySprite;
                if (prop.minigame.casingsPath != null && prop.minigame.casingsPath.Length != 0)
                {
                    prop.minigame.casingsSprite = new Sprite[prop.minigame.casingsPath.Length];
                    for (int i = 0; i < prop.minigame.casingsPath.Length; i++)
                        if (!string.IsNullOrEmpty(prop.minigame.casingsPath[i]))
                            prop.minigame.casingsSprite[i] = LoadConfigSprite(folder, prop.minigame.casingsPath[i], "minigame.casingsPath[" + i + "]");
                }
                // Each magazine key maps to an array of sprites, one per configured path. The
                // field labels include both the key and the index.
                if (prop.minigame.ammosInMagazinePaths != null)
                {
                    prop.minigame.ammosInMagazine = prop.minigame.ammosInMagazinePaths
                        .ToDictionary(pair => pair.Key, pair => LoadConfigSpriteArray(folder, pair.Value, "minigame.ammosInMagazinePaths['" + pair.Key + "']"));
                }
                if (!string.IsNullOrEmpty(prop.minigame.laserTogglePath))
                    prop.minigame.laserToggleTrigger = LoadConfigSprite(folder, prop.minigame.laserTogglePath, "minigame." + nameof(prop.minigame.laserTogglePath));
                else
                    prop.minigame.laserToggleTrigger = emptySprite;
                // A blank flashlight toggle path gives null, not emptySprite.
                prop.minigame.flashlightToggleTrigger = string.IsNullOrWhiteSpace(prop.minigame.flashlightTogglePath) ? null :
                    LoadConfigSprite(folder, prop.minigame.flashlightTogglePath, "minigame." + nameof(prop.minigame.flashlightTogglePath));
                if (!string.IsNullOrEmpty(prop.minigame.laserPath))
                    prop.minigame.laserImage = LoadConfigSprite(folder, prop.minigame.laserPath, "minigame." + nameof(prop.minigame.laserPath));
                else
                    prop.minigame.laserImage = emptySprite;
                // With no path, fireToggleTrigger is left unchanged.
                if (!string.IsNullOrEmpty(prop.minigame.fireTogglePath))
                {
                    prop.minigame.fireToggleTrigger = LoadConfigSprite(folder, prop.minigame.fireTogglePath, "minigame." + nameof(prop.minigame.fireTogglePath));
                }
                // Blank entries stay null so that indices still match the fire modes.
                if (prop.minigame.fireModePaths != null)
                {
                    prop.minigame.fireModeSprites = new Sprite[prop.minigame.fireModePaths.Length];
                    for (int i = 0; i < prop.minigame.fireModePaths.Length; i++)
                        if (!string.IsNullOrEmpty(prop.minigame.fireModePaths[i]))
                            prop.minigame.fireModeSprites[i] = LoadConfigSprite(folder, prop.minigame.fireModePaths[i], "minigame.fireModePaths[" + i + "]");
                }
                if (prop.minigame.coverAnimationPaths != null && prop.minigame.coverAnimationPaths.Length != 0)
                {
                    prop.minigame.coverAnimation = new Sprite[prop.minigame.coverAnimationPaths.Length];
                    for (int i = 0; i < prop.minigame.coverAnimationPaths.Length; i++)
                        prop.minigame.coverAnimation[i] = LoadConfigSprite(folder, prop.minigame.coverAnimationPaths[i], "minigame.coverAnimationPaths[" + i + "]");
                }
            }
        }

        /// <summary>
        /// Builds and registers the item for a gun whose assets PrepareGun has already filled in.
        /// It is written so that running it again for the same id replaces the sale entry and the
        /// recipe instead of duplicating them.
        /// </summary>
        internal static void RegisterPreparedGun(string itemId, GunJson prop)
        {
            ItemInfo item = new ItemInfo
            {
                category = prop.category,
                slotRotation = prop.slotRotation,
                usable = true,
                usableOnLimb = false,
                destroyAtZeroCondition = false,
                combineable = false,
                weight = prop.weight,
                useAction = delegate (Body body, Item item)
                {
                    // Inventory use is forwarded to the RshGun component on the item's object.
                    item.GetComponent<RshGun>().OnInventoryUse();
                },
                value = prop.value,
                rec = new Recognition(prop.recognition),
                tags = "cangetwet,gun",
                fullName = prop.fullName,
                description = prop.description,
                onlyHoldInHands = prop.onlyHoldInHands
            };
            item.SetTags();
            // The inventory sprite is made directly from the normal texture at the config's ppu,
            // so it is not placed in the COPY__ cache.
            Plugin.RegisterGunCuCore(itemId, item, TextureToSprite(prop.normalTexture, prop.ppu), prop);
            // Removing before the conditional add keeps at most one entry per id, and removes it
            // when milkyCanSell is now false.
            Plugin.milkyGuns.Remove(itemId);
            if (prop.milkyCanSell) Plugin.milkyGuns.Add(itemId);
            // Any earlier recipe for this id is dropped before the craftable check. Turning
            // craftable off therefore also removes an existing recipe.
            Plugin.recipes.RemoveAll(recipe => recipe.result.id == itemId);
            if (!prop.craftable) return;
            Recipe rec = new Recipe
            {
                INT = prop.craftInt,
                result = new RecipeResult { id = itemId },
                items = new List<RecipeItem>(),
                isRepair = false,
                category = Recipes.RecipeCategory.Combat
            };
            // Each listed component is one specific item. Hammering and cutting are added as tool
            // qualities with destroyItem false, so the tool is not used up.
            foreach (string comp in prop.recipe) rec.items.Add(new RecipeItem(0) { specificId = comp, specific = true });
            // Biochem is a liquid whose amount and minimum condition both equal craftBiochem.
            if (prop.craftBiochem > 0) rec.items.Add(new RecipeItem(prop.craftBiochem) { isLiquid = true, specificId = "biochem", specific = true, minimumCondition = prop.craftBiochem });
            if (prop.craftHammering > 0) rec.items.Add(new RecipeItem(0) { quality = new CraftingQuality("hammering", prop.craftHammering), destroyItem = false });
            if (prop.craftCutting > 0) rec.items.Add(new RecipeItem(0) { quality = new CraftingQuality("cutting", prop.craftCutting), destroyItem = false });
            Plugin.recipes.Add(rec);
        }



        /// <summary>
        /// Resets the sale list and then loads every magazine folder through LoadMag.
        /// </summary>
        public static void LoadMags()
        {
            Plugin.milkyMags = new List<string>();
            LoadConfigs<MagJson>("Mags", "mag.json", LoadMag);
        }

        /// <summary>
        /// Validates a magazine config, loads its sounds and sprites, registers the item and
        /// optionally adds a recipe. Magazines have no separate prepare step.
        /// </summary>
        public static void LoadMag(string itemId, string folder, MagJson prop)
        {
            CreateValidation(folder).Magazine(prop);
            AudioLoader.LoadAudio(folder, prop.loadRoundAudioPath, clip => prop.loadRoundAudio = clip, loadRoundAudioFallback, nameof(prop.loadRoundAudioPath));
            AudioLoader.LoadAudio(folder, prop.unloadRoundAudioPath, clip => prop.unloadRoundAudio = clip, unloadRoundAudioFallback, nameof(prop.unloadRoundAudioPath));
            ItemInfo item = new ItemInfo
            {
                category = prop.category,
                slotRotation = prop.slotRotation,
                usable = prop.type != MagazineKind.Pseudo,
                usableOnLimb = false,
                destroyAtZeroCondition = false,
                combineable = false,
                weight = prop.weight,
                scaleWeightWithCondition = prop.type != MagazineKind.Battery,
                useAction = delegate (Body body, Item item)
                {
                    // Inventory use is forwarded to RshMag, which also receives the acting body.
                    item.GetComponent<RshMag>().OnInventoryUse(body);
                },
                value = prop.value,
                rec = new Recognition(prop.recognition),
                tags = "belttool",
                fullName = prop.fullName,
                description = prop.description
            };
            item.SetTags();
            // The empty-state sprite always comes from item.png in the item's folder, so that file
            // is required. The non-empty sprite is optional.
            prop.emptySprite = LoadConfigSprite(folder, "item", "item sprite");
            if (!string.IsNullOrEmpty(prop.nonEmptySpritePath))
                prop.nonEmptySprite = LoadConfigSprite(folder, prop.nonEmptySpritePath, nameof(prop.nonEmptySpritePath));
            Plugin.RegisterMagCuCore(itemId, item, prop.emptySprite, prop);
            if (prop.milkyCanSell) Plugin.milkyMags.Add(itemId);
            if (!prop.craftable) return;
            Recipe rec = new Recipe
            {
                INT = prop.craftInt,
                result = new RecipeResult { id = itemId, resultCondition = 0f },
                items = new List<RecipeItem>(),
                isRepair = false,
                category = Recipes.RecipeCategory.Combat
            };
            foreach (string comp in prop.recipe) rec.items.Add(new RecipeItem(0) { specificId = comp, specific = true });
            if (prop.craftBiochem > 0) rec.items.Add(new RecipeItem(prop.craftBiochem) { isLiquid = true, specificId = "biochem", specific = true, minimumCondition = prop.craftBiochem });
            if (prop.craftHammering > 0) rec.items.Add(new RecipeItem(0) { quality = new CraftingQuality("hammering", prop.craftHammering), destroyItem = false });
            if (prop.craftCutting > 0) rec.items.Add(new RecipeItem(0) { quality = new CraftingQuality("cutting", prop.craftCutting), destroyItem = false });
            Plugin.recipes.Add(rec);
        }

        /// <summary>
        /// Loads every round folder through LoadRound. Rounds keep no sale list.
        /// </summary>
        public static void LoadRounds()
        {
            LoadConfigs<RoundJson>("Rounds", "round.json", LoadRound);
        }

        /// <summary>
        /// Registers a round item with its item.png sprite and spawn frequency, plus an optional
        /// recipe that yields craftAmount rounds.
        /// </summary>
        public static void LoadRound(string itemId, string folder, RoundJson prop)
        {
            CreateValidation(folder).Round(prop);
            ItemInfo item = new ItemInfo
            {
                category = prop.category,
                slotRotation = prop.slotRotation,
                usable = false,
                usableOnLimb = false,
                destroyAtZeroCondition = true,
                weight = prop.weight,
                value = prop.value,
                tags = "bullet",
                rec = new Recognition(prop.recognition),
                fullName = prop.fullName,
                description = prop.description
            };
            item.SetTags();
            Plugin.RegisterRoundCuCore(itemId, item, LoadConfigSprite(folder, "item", "item sprite"), prop.spawnFrequency);
            if (!prop.craftable) return;
            Recipe rec = new Recipe
            {
                INT = prop.craftInt,
                result = new RecipeResult { id = itemId, amount = prop.craftAmount },
                items = new List<RecipeItem>(),
                isRepair = false,
                category = Recipes.RecipeCategory.Combat
            };
            // Round recipes use components and tool qualities, with no biochem ingredient.
            foreach (string comp in prop.recipe) rec.items.Add(new RecipeItem(0) { specificId = comp, specific = true });
            if (prop.craftHammering > 0) rec.items.Add(new RecipeItem(0) { quality = new CraftingQuality("hammering", prop.craftHammering), destroyItem = false });
            if (prop.craftCutting > 0) rec.items.Add(new RecipeItem(0) { quality = new CraftingQuality("cutting", prop.craftCutting), destroyItem = false });
            Plugin.recipes.Add(rec);
        }

        /// <summary>
        /// Turns any failure while loading an asset into a ConfigValidationException labelled with
        /// the config field. A missing rack sprite, for example, reads "rackSpritePath:
        /// InvalidDataException: Could not load sprite 'rack'.", and LoadConfigs logs it as an
        /// invalid config.
        /// </summary>
        private static T LoadConfigAsset<T>(string field, Func<T> load)
        {
            try { return load(); }
            catch (Exception x) { throw new ConfigValidationException(new[] { field + ": " + x.GetType().Name + ": " + x.Message }, x); }
        }

        /// <summary>
        /// A blank path is not an error here and yields null. Callers decide whether to substitute
        /// a fallback. A non-blank path that loads as null is turned into an error.
        /// </summary>
        private static Sprite LoadConfigSprite(string folder, string path, string field)
        {
            return LoadConfigAsset(field, () => {
                if (string.IsNullOrWhiteSpace(path)) return null;
                Sprite sprite = LoadSprite(folder, path);
                if (sprite == null) throw new InvalidDataException("Could not load sprite '" + path + "'.");
                return sprite;
            });
        }

        /// <summary>
        /// The path is resolved against the item folder, and LoadTexture adds the .png extension. A
        /// null result is raised as an error instead of being passed on.
        /// </summary>
        private static Texture2D LoadConfigTexture(string folder, string path, string field)
        {
            return LoadConfigAsset(field, () => {
                Texture2D tex = LoadTexture(Path.Combine(folder, path));
                if (tex == null) throw new InvalidDataException("Could not load texture '" + path + "'.");
                return tex;
            });
        }

        /// <summary>
        /// Loads each entry through LoadConfigSprite with an indexed field label. Blank entries
        /// therefore become null, and the first failing entry stops the whole array.
        /// </summary>
        private static Sprite[] LoadConfigSpriteArray(string folder, string[] paths, string field)
        {
            Sprite[] sprites = new Sprite[paths.Length];
            for (int index = 0; index < paths.Length; index++) sprites[index] = LoadConfigSprite(folder, paths[index], field + "[" + index + "]");
            return sprites;
        }

        /// <summary>
        /// Unlike the config variant, failures are not wrapped, and a missing file leaves a null
        /// entry.
        /// </summary>
        public static Sprite[] LoadSpriteArray(string baseFolder, string[] paths)
        {
            Sprite[] sprites = new Sprite[paths.Length];
            for (int i = 0; i < paths.Length; i++) sprites[i] = LoadSprite(baseFolder, paths[i]);
            return sprites;
        }

        /// <summary>
        /// Resolves a sprite path relative to baseFolder. A path starting with COPY__ is a
        /// reference into the cache and is never combined with baseFolder. Any other path is loaded
        /// from disk and cached. The combined path must begin with the 28-character plugin root and
        /// separator, because the cache key is cut from position 28.
        /// </summary>
        public static Sprite LoadSprite(string baseFolder, string path, float ppu = 8f)
        {
            if (string.IsNullOrEmpty(path)) return null;
            if (path.StartsWith("COPY__"))
            {
                // The ppu argument is ignored on a cache hit. The returned sprite keeps the ppu it
                // was created with.
                if (sprites.TryGetValue(path, out Sprite sharedSprite)) return sharedSprite;
                // During reimport, the prefix is removed and the file is loaded from the plugin
                // root. "COPY__Guns/A/item" loads BepInEx/plugins/NewFirearms/Guns/A/item.png,
                // which is cached under the same key again.
                if (reimporting) return LoadSprite("BepInEx/plugins/NewFirearms", path.Substring(6), ppu);
                throw new Exception($"[NewFirearms] {path} refer to non-existing asset! Did you got the loading order wrong?");
            }
            path = Path.Combine(baseFolder, path);
            Sprite spr = TextureToSprite(LoadTexture(path), ppu);
            // Example: the path <plugin root>/Guns/A/item yields the key "COPY__Guns/A/item".
            // Backslashes are turned into slashes so that keys written in configs with forward
            // slashes match on any separator.
            string tag = "COPY__" + path.Substring(28).Replace("\\", "/");
            // Indexer assignment overwrites the entry, so loading the same file again replaces the
            // cached sprite.
            sprites[tag] = spr;
            return spr;
        }

        /// <summary>
        /// Reads &lt;path&gt;.png into a point-filtered texture. A missing file is logged and
        /// returns null, while a file that cannot be decoded throws.
        /// </summary>
        public static Texture2D LoadTexture(string path)
        {
            path += ".png";
            if (!File.Exists(path))
            {
                Debug.LogError("[NewFirearms] " + path + " is expected, but doesn't exist!");
                return null;
            }
            byte[] bytes = File.ReadAllBytes(path);
            // The 8x8 size is only a starting size, because LoadImage resizes the texture to the
            // image's dimensions.
            Texture2D tex = new Texture2D(8, 8);
            if (!ImageConversion.LoadImage(tex, bytes))
            {
                // The texture is destroyed before throwing, so a failed decode does not leave an
                // orphaned texture behind.
                UnityEngine.Object.Destroy(tex);
                throw new InvalidDataException("Could not decode PNG file '" + path + "'.");
            }
            // Point filtering keeps pixel edges sharp when the sprite is scaled.
            tex.filterMode = FilterMode.Point;
            return tex;
        }

        /// <summary>
        /// Wraps the whole texture in a sprite with a centred pivot, and a null texture passes
        /// through as null. With the default ppu of 8, a 64x32 texture becomes 8 by 4 world units.
        /// </summary>
        public static Sprite TextureToSprite(Texture2D texture, float ppu = 8f)
        {
            if (null == texture) return null;
            return Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height),
                new Vector2(0.5f, 0.5f), ppu);
        }
    }
}
