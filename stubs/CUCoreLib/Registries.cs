// Stand-in for the CUCoreLib modding library: the item registry (custom items in the game's item
// table, their loot weights and the snapshot multiplayer hosts send) and the locale registry.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CUCoreLib.Data;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace CUCoreLib.Data
{
    public class GunProperties
    {
        public GunScript.AmmoType AmmoType;
        public GunScript.FiringMode FiringMode;
        public GunScript.FeedType FeedType;
        public int MagCapacity, ShotsPerFire = 1;
        public float KnockBack, StructureDamage, AnimalDamage, Loudness, DesiredGasTime, VerticalSpread, ConditionLossPerShot;
        public AudioClip FireSound, CustomRack, CustomUnrack;
        public Sprite NormalSprite, RackedSprite, NormalSpriteNoMag, RackedSpriteNoMag;
        public Vector2 BarrelOffset;
    }

    public class CustomItemInfo
    {
        public string id;
        public ItemInfo info;
        public Sprite sprite;
        public int lootWeight;
        public GunProperties Gun;
        // As registered here, whatever a received snapshot later sets on the item.
        public bool usable;
        public Action<Body, Item> useAction;
    }
}

namespace CUCoreLib.Registries
{
    public static class ItemRegistry
    {
        private static readonly Dictionary<string, CustomItemInfo> items = new Dictionary<string, CustomItemInfo>();
        private static readonly Dictionary<string, Action<GameObject>> vanillaSetups = new Dictionary<string, Action<GameObject>>();
        // Loot pool entries per item id.
        public static readonly Dictionary<string, int> LootPool = new Dictionary<string, int>();

        // Puts the item into the game's item table; every spawned copy gets the sprite and setup. An
        // item that redefines a vanilla id keeps the vanilla components and gets the setup on top.
        public static CustomItemInfo RegisterItem(string id, ItemInfo info, Sprite sprite, float spawnFrequency, Action<GameObject> setup, GunProperties gun = null)
        {
            if (!items.ContainsKey(id) && !vanillaSetups.ContainsKey(id) && Item.GlobalItems.TryGetValue(id, out ItemInfo vanilla)) vanillaSetups[id] = vanilla.prefabSetup;
            Action<GameObject> vanillaSetup = vanillaSetups.TryGetValue(id, out Action<GameObject> kept) ? kept : null;
            info.sprite = sprite;
            info.prefabSetup = go => { vanillaSetup?.Invoke(go); setup?.Invoke(go); };
            Item.GlobalItems[id] = info;
            CustomItemInfo custom = new CustomItemInfo { id = id, info = info, sprite = sprite, lootWeight = (int)spawnFrequency, Gun = gun, usable = info.usable, useAction = info.useAction };
            items[id] = custom;
            LootPool[id] = custom.lootWeight;
            return custom;
        }

        public static bool TryGetCustomInfo(string id, ref CustomItemInfo info)
        {
            if (id == null || !items.TryGetValue(id, out CustomItemInfo found)) return false;
            info = found;
            return true;
        }

        // What a host sends joining players about the custom items.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static JObject CaptureNetworkSnapshot()
        {
            JObject snapshot = new JObject();
            foreach (CustomItemInfo custom in items.Values)
                snapshot[custom.id] = new JObject { ["usable"] = custom.info.usable, ["fullName"] = custom.info.fullName, ["weight"] = custom.info.weight };
            return snapshot;
        }

        // A joining player takes the host's item definitions.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ApplyNetworkSnapshot(JObject snapshot)
        {
            foreach (JProperty entry in snapshot.Properties())
                if (Item.GlobalItems.TryGetValue(entry.Name, out ItemInfo info) && entry.Value is JObject values)
                {
                    info.usable = (bool?)values["usable"] ?? info.usable;
                    info.fullName = (string)values["fullName"] ?? info.fullName;
                }
        }
    }

    public static class LocaleRegistry
    {
        private static readonly Dictionary<string, Dictionary<string, string>> tables = new Dictionary<string, Dictionary<string, string>>();

        static LocaleRegistry() => new Harmony("net.cucorelib").Patch(AccessTools.Method(typeof(Locale), nameof(Locale.LoadLanguage)),
            postfix: new HarmonyMethod(typeof(LocaleRegistry), nameof(MergeIntoLanguage)));

        public static void Register(string table, string key, string value)
        {
            if (!tables.TryGetValue(table, out Dictionary<string, string> entries)) tables[table] = entries = new Dictionary<string, string>();
            entries[key] = value;
            MergeIntoLanguage();
        }

        public static string Get(string table, string key, string fallback)
        {
            if (Locale.currentLang != null && Table(Locale.currentLang, table) is { } lang && lang.TryGetValue(key, out string text)) return text;
            return tables.TryGetValue(table, out Dictionary<string, string> entries) && entries.TryGetValue(key, out text) ? text : fallback;
        }

        private static Dictionary<string, string> Table(Language language, string table) => table == "items" ? language.items : table == "other" ? language.other : null;

        // Registered strings go into every language the game loads.
        private static void MergeIntoLanguage()
        {
            if (Locale.currentLang == null) return;
            foreach (var table in tables)
                if (Table(Locale.currentLang, table.Key) is { } lang)
                    foreach (var entry in table.Value) lang[entry.Key] = entry.Value;
        }
    }
}
