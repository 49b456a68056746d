// Stand-in for the CUCoreLib modding library: helpers for vanilla items, sprites, building health,
// the game build, and its guard against self-harm with custom guns.
using System;
using HarmonyLib;
using UnityEngine;

namespace CUCoreLib.Helpers
{
    public static class CUCoreUtils
    {
        public static void EditVanillaItem(string id, Action<ItemInfo> edit)
        {
            if (Item.GlobalItems.TryGetValue(id, out ItemInfo info)) edit(info);
            else Debug.LogWarning("[CUCoreLib] No vanilla item '" + id + "' to edit.");
        }

        public static void SetItemSprite(Item item, Sprite sprite)
        {
            if (item != null && item.TryGetComponent(out SpriteRenderer renderer)) renderer.sprite = sprite;
        }
    }

    public static class BuildingEntityHealth
    {
        private static readonly AccessTools.FieldRef<BuildingEntity, float> health = AccessTools.FieldRefAccess<BuildingEntity, float>("health");
        public static float GetHealth(BuildingEntity entity) => health(entity);
    }

    public static class GameBuildInfo
    {
        // The stand-in game is the full build, not the demo.
        public static bool IsFullGame = true;
    }
}

namespace CUCoreLib.Patches
{
    public static class ItemRegistryPatches
    {
        // A custom gun's GunScript adapter does not take part in self-harm: returns false (skip)
        // for self-harm with a registered custom item's GunScript.
        public static bool PreventCustomGunSelfHarm(GunScript gun, bool selfHarm)
        {
            Data.CustomItemInfo info = null;
            return !(selfHarm && gun != null && gun.TryGetComponent(out Item item) && Registries.ItemRegistry.TryGetCustomInfo(item.id, ref info));
        }
    }
}
