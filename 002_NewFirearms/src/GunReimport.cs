/*
 * Adds an nf_reload console command that re-reads one gun definition from its gun.json and applies
 * it to every live instance of that gun. A Harmony postfix on console setup registers the command,
 * with gun ids offered as completions for its first argument. Run checks the arguments and the
 * minigame state, then refuses to proceed if live guns exist and the state layout changed, unless
 * --destroy is given. It re-prepares and re-registers the definition between
 * ItemLoader.BeginReimport and EndReimport, swaps the recipe and updates or destroys the
 * instances. HasCompatibleState decides which definition changes existing instances can absorb.
 */
using HarmonyLib;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace NewFirearms {
    // Development console command that reloads a gun definition from disk
    // without restarting the game. Single-player only.
    [HarmonyPatch(typeof(ConsoleScript), "RegisterAllCommands")]
    internal static class GunReimport {
        private static void Postfix() {
            ConsoleScript.Commands.Add(new Command(
                "nf_reload",
                ModLocale.Get("newfirearms.command.reload.description"),
                new Command.Action(Run),
                new Dictionary<int, List<string>> {
                    [1] = Plugin.GunDefinitions.Keys.OrderBy(id => id).ToList()
                },
                System.Array.Empty<(string, string)>()));
        }

        internal static void Run(string[] args) {
            if (Plugin.MultiplayerActive) {
                Debug.LogWarning(ModLocale.Get("newfirearms.command.reload.multiplayer"));
                return;
            }

            Body body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
            // The first element is skipped and only the rest are treated as command arguments. For
            // example, "nf_reload --destroy pistol" yields destroy true and ids ["pistol"].
            string[] commandArgs = args != null ? args.Skip(1).ToArray() : null;
            if (commandArgs == null) {
                commandArgs = new string[0];
            }

            // Optional --destroy plus at most one gun id; without an id the held item is used.
            bool destroy = commandArgs.Contains("--destroy");
            string[] ids = commandArgs.Where(arg => arg != "--destroy").ToArray();
            string id = ids.Length == 0 ? body?.GetItem(body.handSlot)?.id : ids[0];

            // Rejects more than two arguments, more than one id, ids that are unknown or empty,
            // and any id containing a path part. For example, "a/b" fails because GetFileName
            // returns "b", so the id cannot step outside the Guns folder.
            if (commandArgs.Length > 2 || ids.Length > 1 || string.IsNullOrWhiteSpace(id)
                || id != Path.GetFileName(id) || id.Contains("\\")
                || !Plugin.GunDefinitions.TryGetValue(id, out GunJson previous)) {
                Debug.LogWarning(ModLocale.Get("newfirearms.command.reload.usage"));
                return;
            }

            GunMinigame.MinigameManager minigame = GunMinigame.MinigameManager.instance;
            RshGun activeGun = minigame != null && minigame.active ? minigame.gun as RshGun : null;
            bool reloadsActiveGun = activeGun != null && activeGun.it != null && activeGun.it.id == id;
            if (reloadsActiveGun) {
                // Reloading is refused while the minigame is manipulating or holding something for
                // the gun being reloaded, because that gun is hidden and reshown below.
                if (minigame.IsManipulatingGun || minigame.holding != null || minigame.holdingInMinigame != null) {
                    Debug.LogWarning(ModLocale.Get("newfirearms.command.reload.busy"));
                    return;
                }
            }

            string gunPath = Path.Combine("BepInEx/plugins/NewFirearms/Guns", id);
            try {
                GunJson next = JsonConvert.DeserializeObject<GunJson>(File.ReadAllText(Path.Combine(gunPath, "gun.json")));
                RshGun[] instances = Resources.FindObjectsOfTypeAll<RshGun>()
                    .Where(gun => gun.it != null && gun.it.id == id && gun.gameObject.scene.IsValid())
                    .ToArray();

                // An incompatible layout only blocks the reload when live instances would have to
                // absorb it; with no instances, or with --destroy, any change is allowed.
                if (!destroy && instances.Length != 0 && !HasCompatibleState(previous, next)) {
                    Debug.LogWarning(ModLocale.Get("newfirearms.command.reload.structure"));
                    return;
                }

                ItemLoader.BeginReimport();
                try {
                    ItemLoader.PrepareGun(gunPath, next);
                    if (!destroy && previous.minigame != null && next.minigame != null) {
                        // Carries the selected ammo index over, clamped to the last index of the
                        // new list. For example, previous 3 with two new ammo types gives min(3,
                        // 1) = 1.
                        next.minigame.dCurrentAmmo = (ushort)System.Math.Min(
                            previous.minigame.dCurrentAmmo, next.ammoTypes.Count - 1);
                    }
                    // The recipe is looked up before and after registration so that RefreshRecipe
                    // can replace the old entry with the new one.
                    Recipe previousRecipe = Plugin.recipes.FirstOrDefault(recipe => recipe.result.id == id);
                    ItemLoader.RegisterPreparedGun(id, next);
                    Recipe nextRecipe = Plugin.recipes.FirstOrDefault(recipe => recipe.result.id == id);
                    RefreshRecipe(previousRecipe, nextRecipe);
                    VanillaGunProxy.FinalizeDefinitions();

                    if (reloadsActiveGun) {
                        minigame.Hide();
                    }

                    foreach (RshGun instance in instances) {
                        if (destroy) {
                            Container container = instance.it.ParentContainer();
                            if (container != null) {
                                container.UnloadItem(instance.it, null);
                            }
                            // The object is deactivated first because Object.Destroy only takes
                            // effect later in the frame.
                            instance.gameObject.SetActive(false);
                            Object.Destroy(instance.gameObject);
                        } else {
                            instance.ApplyReimport(next);
                        }
                    }

                    if (!destroy && reloadsActiveGun && next.minigame != null) {
                        minigame.Show(
                            next.minigame,
                            activeGun,
                            activeGun.GetComponent<LaserPointer>());
                    }
                    Debug.Log(ModLocale.Get(destroy ? "newfirearms.command.reload.destroyed" : "newfirearms.command.reload.success", id, instances.Length));
                } finally {
                    ItemLoader.EndReimport();
                    Resources.UnloadUnusedAssets();
                }
            } catch (System.Exception exception) {
                Debug.LogError(ModLocale.Get("newfirearms.command.reload.failed", id, exception.Message));
            }
        }

        internal static bool HasCompatibleState(GunJson previous, GunJson next) {
            // Existing instances can only take the new definition if the feed type, capacity,
            // laser, retraction and ordered round ids all match. A null next or null next ammo
            // list counts as incompatible.
            if (next == null || previous.feedType != next.feedType ||
                previous.internalCapacity != next.internalCapacity ||
                previous.hasLaser != next.hasLaser ||
                previous.needRetract != next.needRetract ||
                next.ammoTypes == null ||
                !previous.ammoTypes.Select(ammo => ammo.round)
                    .SequenceEqual(next.ammoTypes.Select(ammo => ammo?.round))) {
                return false;
            }

            // A null magazine list counts as empty, so null on one side and an empty list on the
            // other still match.
            return (previous.magazineType ?? new System.Collections.Generic.List<string>())
                .SequenceEqual(next.magazineType ?? new System.Collections.Generic.List<string>());
        }

        // Swaps the reloaded recipe into Recipes.recipes, keeping its known state.
        private static void RefreshRecipe(Recipe previous, Recipe next) {
            // Without a live recipe list there is nothing to update.
            if (Recipes.recipes == null) {
                return;
            }

            int existingIndex = previous != null ? Recipes.recipes.IndexOf(previous) : -1;
            if (next != null) {
                // The made-before and special-known flags are copied from the old recipe, so a
                // reload does not reset what the player has already unlocked.
                next.hasMadeBefore = previous?.hasMadeBefore ?? false;
                next.specialKnown = previous?.specialKnown ?? false;
                if (existingIndex >= 0) {
                    Recipes.recipes[existingIndex] = next;
                } else {
                    Recipes.recipes.Add(next);
                }
            } else if (existingIndex >= 0) {
                Recipes.recipes.RemoveAt(existingIndex);
            }
            // Every recipe is renumbered so that its index always equals its list position after a
            // replace, append or removal.
            for (int i = 0; i < Recipes.recipes.Count; i++) {
                Recipes.recipes[i].index = i;
            }
        }
    }
}
