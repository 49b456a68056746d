/*
 * Harmony prefixes on Body that take over item use and combining for this mod's guns and
 * magazines. Each prefix returns false to skip the game's own method once it has handled the case,
 * and true to let the original run for other items.
 */
using System.Linq;
using GunMinigame;
using HarmonyLib;
using UnityEngine;

namespace NewFirearms
{
    [HarmonyPatch(typeof(Body), "UseItemInHand")]
    public class UseItemInHandPatch
    {
        public static bool Prefix(Body __instance)
        {
            if (!__instance.HoldingItem(__instance.handSlot))
                return true;

            Item item = __instance.GetItem(__instance.handSlot);
            if (!item.Stats.HasTag("gun"))
                return true;

            RshGun firearm = item.GetComponent<RshGun>();

            if (firearm == null) return true;
            // An unconscious body holding one of these guns does nothing, and the original method
            // is skipped too.
            if (!__instance.conscious) return false;

#pragma warning disable CS0252
            // Direct firing applies when the minigame is off, the gun has none, or the hand has
            // faded. Otherwise this prefix still skips the original without firing.
            if (!GunMinigame.Plugin.useMinigame || firearm.prop.minigame == null || MinigameManager.GetOrAddInstance().handFaded)
            {
                if (Input.GetKeyDown(KeyBinds.GetBind("attack")))
                {
                    if (MinigameManager.IsAnyGameUIOpen()) return false;
                    firearm.Shoot(__instance);
                    // Only for the local player's body: holding the fire-both key also fires a gun
                    // in the other hand, if there is one.
                    if (__instance == PlayerCamera.main.body && Input.GetKey(Plugin.fireBothKey)) __instance.GetItem(1 - __instance.handSlot)?.GetComponent<RshGun>()?.Shoot(__instance);
                }
            }

            return false;
        }
    }

    [HarmonyPatch(typeof(Body), "CanCombine")]
    public class CanCombinePatch
    {
        public static bool Prefix(Body __instance, ref bool __result, Item it1, Item it2)
        {
            if (NewDescentsCompatibility.IsMagazinePair(it1, it2))
            {
                __result = NewDescentsCompatibility.CanLoad(it1, it2);
                return false;
            }

            if (it1.TryGetComponent(out RshGun gun))
            {
                // A gun accepts a magazine it can fit, or a loose round whose id matches one of
                // its ammo types, unless the gun is battery-fed.
                if ((it2.TryGetComponent(out RshMag mag) && gun.CanFitMag(mag.prop)) || (gun.prop.feedType != FeedKind.Battery && gun.prop.ammoTypes.Any(ammo => ammo.round == it2.id)))
                {
                    __result = true;
                    return false;
                }
            }
            if (it1.TryGetComponent(out RshMag magazine) && magazine.CanAccept(it2))
            {
                __result = true;
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Runs after CasualtiesMP's patch. If an earlier prefix already cancelled the original, this
    /// one does nothing either.
    /// </summary>
    [HarmonyPatch(typeof(Body), nameof(Body.CombineItems))]
    [HarmonyAfter(new[] { "CasualtiesMP" })]
    public class CombineItemsPatch
    {
        public static bool Prefix(Body __instance, Item it1, Item it2, bool __runOriginal = true)
        {
            if (!__runOriginal) return false;
            if (NewDescentsCompatibility.IsMagazinePair(it1, it2))
            {
                NewDescentsCompatibility.LoadMagazine(it1, it2);
                return false;
            }

            if (it1.TryGetComponent(out RshGun gun))
            {
                gun.DragOnto(it2);
                return false;
            }
            if (it1.TryGetComponent(out RshMag magazine))
            {
                magazine.DragOnto(it2);
                return false;
            }
            return true;
        }
    }
}
