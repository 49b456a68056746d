/*
 * Registers a fire-both keybind and rewrites how a guard's dropped pistol is initialized. A
 * postfix on the default settings list appends a Mouse4 keybind whose apply callback copies its
 * key into Plugin.fireBothKey. A transpiler on GuardScript.Die removes the inline field setup
 * after the pistol is created and instead passes the new object and the guard's ammo to
 * InitializeDrop. That method randomizes the pistol's condition. It then either sets the vanilla
 * GunScript fields directly or attaches a GuardPistolContents, whose Apply loads the same count
 * into a magazine-fed custom gun.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace NewFirearms;

/// <summary>
/// Adds the fire-both keybind to the default settings list.
/// </summary>
[HarmonyPatch(typeof(Settings), "DefaultSettings")]
internal static class FireBothKeybindPatch
{
    /// <summary>
    /// Used both as the keybind's name and as the key for the duplicate check in Postfix.
    /// </summary>
    private const string Name = "newfirearms.fireboth";

    private static SettingKeybind CreateKeybind()
    {
        SettingKeybind keybind = new SettingKeybind();
        keybind.name = Name;
        keybind.value = KeyCode.Mouse4;
        keybind.category = Setting.SettingCategory.Misc;
        // The delegate captures the keybind itself, so applying it later copies whatever value it
        // holds then, not the Mouse4 default.
        keybind.apply = delegate { Plugin.fireBothKey = keybind.value; };
        return keybind;
    }

    private static void Postfix(ref List<Setting> __result)
    {
        // Adds the keybind only when no setting with this name is already in the list, so repeated
        // calls never add a second copy.
        if (!__result.Exists(setting => setting.name == Name)) __result.Add(CreateKeybind());
    }
}

/// <summary>
/// Replaces the initialization of the pistol a guard drops on death with a call that sets its condition
/// and hands the guard's ammo over to the dropped gun.
/// </summary>
[HarmonyPatch]
internal static class GuardPistolDropPatch
{
    private static System.Reflection.MethodBase target;

    /// <summary>
    /// Returning false makes Harmony skip this patch when GuardScript or a parameterless Die cannot
    /// be found.
    /// </summary>
    private static bool Prepare()
    {
        System.Type guard = AccessTools.TypeByName("GuardScript");
        target = guard == null ? null : AccessTools.DeclaredMethod(guard, "Die", System.Type.EmptyTypes);
        return target != null;
    }

    private static System.Reflection.MethodBase TargetMethod() => target;

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, System.Reflection.MethodBase __originalMethod)
    {
        List<CodeInstruction> code = new List<CodeInstruction>(instructions);
        System.Reflection.MethodInfo create = AccessTools.Method(typeof(Utils), "Create",
            new[] { typeof(string), typeof(Vector2), typeof(float) });
        System.Reflection.FieldInfo ammo = AccessTools.Field(__originalMethod.DeclaringType, "ammo");
        var hasMagField = AccessTools.Field(typeof(GunScript), nameof(GunScript.hasMag));
        var magazineRoundsField = AccessTools.Field(typeof(GunScript), nameof(GunScript.roundsInMag));
        var chamberField = AccessTools.Field(typeof(GunScript), nameof(GunScript.roundInChamber));
        // Each index is the first store to that field; the checks below require the hasMag,
        // roundsInMag and roundInChamber stores in that order.
        int hasMagIndex = code.FindIndex(instruction => instruction.StoresField(hasMagField));
        int magazineIndex = code.FindIndex(instruction => instruction.StoresField(magazineRoundsField));
        int chamberIndex = code.FindIndex(instruction => instruction.StoresField(chamberField));
        // The pistol is the last object created before its hasMag field is assigned.
        int pistolIndex = hasMagIndex < 0 ? -1 : code.FindLastIndex(hasMagIndex,
            instruction => instruction.Calls(create));
        // Checks for the expected shape: a Dup right after the Create call, and this plus its ammo
        // field at offsets 3 and 4. If anything differs, the method is returned unchanged.
        if (pistolIndex < 0 || ammo == null || pistolIndex + 4 >= hasMagIndex ||
            code[pistolIndex + 1].opcode != System.Reflection.Emit.OpCodes.Dup ||
            code[pistolIndex + 3].opcode != System.Reflection.Emit.OpCodes.Ldarg_0 ||
            !code[pistolIndex + 4].LoadsField(ammo) || magazineIndex <= hasMagIndex ||
            chamberIndex <= magazineIndex)
        {
            Debug.LogWarning("[NewFirearms] Could not find the guard's pistol initialization.");
            return code;
        }

        CodeInstruction moveAmmo = new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0);
        // The Dup is removed, so any labels and exception blocks on it move to the first inserted
        // instruction; branches that targeted it still land in the right place.
        moveAmmo.labels.AddRange(code[pistolIndex + 1].labels);
        moveAmmo.blocks.AddRange(code[pistolIndex + 1].blocks);
        // Removes everything from the Dup through the roundInChamber store. For example,
        // pistolIndex 10 and chamberIndex 30 removes instructions 11 through 30.
        code.RemoveRange(pistolIndex + 1, chamberIndex - pistolIndex);
        // The Create result is still on the stack, so loading this.ammo and calling InitializeDrop
        // passes both as its two arguments.
        code.InsertRange(pistolIndex + 1, new[]
        {
            moveAmmo,
            new CodeInstruction(System.Reflection.Emit.OpCodes.Ldfld, ammo),
            new CodeInstruction(System.Reflection.Emit.OpCodes.Call,
                AccessTools.Method(typeof(GuardPistolDropPatch), nameof(InitializeDrop)))
        });
        return code;
    }

    private static void InitializeDrop(GameObject pistol, int ammo)
    {
        // Only the non-client side initializes the drop.
        if (pistol == null || RshComponent.IsClient()) return;
        if (pistol.TryGetComponent<Item>(out Item item)) item.condition = Random.Range(0.5f, 0.9f);
        // When a "pistol" custom definition exists, the ammo is stored in a GuardPistolContents
        // component instead of being written to GunScript fields.
        if (Plugin.GunDefinitions.ContainsKey("pistol"))
        {
            pistol.AddComponent<GuardPistolContents>().Ammo = ammo;
        }
        else if (pistol.TryGetComponent<GunScript>(out GunScript gun))
        {
            // Negative ammo means no magazine. Otherwise one round goes to the chamber and the
            // rest to the magazine: 5 gives a chambered round and 4 in the magazine, and 0 gives
            // an empty magazine and chamber.
            gun.hasMag = ammo >= 0;
            gun.roundsInMag = ammo > 0 ? ammo - 1 : 0;
            gun.roundInChamber = ammo > 0 ? GunScript.RoundInChamber.Good : GunScript.RoundInChamber.Empty;
        }
    }
}

/// <summary>
/// Holds the ammo a guard's dropped pistol should get and loads it into a magazine-fed custom gun.
/// </summary>
internal sealed class GuardPistolContents : MonoBehaviour
{
    internal int Ammo;

    /// <summary>
    /// Returns false when the gun is not magazine-fed or when the required definitions are missing
    /// or incompatible.
    /// </summary>
    internal static bool Apply(RshGun gun, int ammo)
    {
        if (gun.prop.feedType != FeedKind.Magazine) return false;
        if (ammo >= 0)
        {
            // The index is stored in the sbyte rounds list, so it must not exceed sbyte.MaxValue.
            int roundIndex = gun.prop.ammoTypes.FindIndex(round => round.round == "9mmround");
            if (roundIndex < 0 || roundIndex > sbyte.MaxValue || !Plugin.MagazineDefinitions.TryGetValue("smallmagazine",
                out MagJson magazine) || !gun.CanFitMag(magazine))
            {
                Debug.LogWarning("[NewFirearms] The guard's pistol needs compatible smallmagazine and 9mmround definitions.");
                return false;
            }

            gun.mag = "smallmagazine";
            // This assumes rounds already holds a first entry. That entry gets a round whenever
            // ammo is positive, matching the vanilla split of one round plus ammo minus one.
            gun.rounds[0] = ammo > 0 ? (sbyte)roundIndex : RshGun.Empty;
            // Adds one entry per magazine slot. With ammo 5 and capacity 8, slots 1 to 4 are
            // filled and slots 5 to 8 are empty.
            for (int index = 1; index <= magazine.capacity; index++)
                gun.rounds.Add(index < ammo ? (sbyte)roundIndex : RshGun.Empty);
        }

        // Runs for negative ammo as well, so a gun without a magazine is still marked unracked and
        // reported as applied.
        gun.racked = false;
        return true;
    }
}
