/*
 * When Enabled is set, lets the thornslinger gun take the mod's small and rifle magazines and give
 * them back. Loading wraps the RshMag in an AmmoScript for GunScript.LoadMag and records each
 * round's ammo id in a ThornslingerMagazineContents on the gun. Unloading is patched into
 * GunScript.UnloadMag. It rebuilds a magazine from the gun's round count, using the stored ids
 * where they still fit. In multiplayer, loading goes through RequestHostIfClient, and on clients
 * unloading is left to the original method.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace NewFirearms;

internal static class NewDescentsCompatibility
{
    internal static bool Enabled;

    internal static bool IsMagazinePair(Item gun, Item magazine)
    {
        return Enabled && null != gun && "thornslinger" == gun.id && null != magazine &&
               ("smallmagazine" == magazine.id || "riflemagazine" == magazine.id) &&
               null != gun.GetComponent<GunScript>() &&
               null != magazine.GetComponent<RshMag>();
    }

    internal static bool CanLoad(Item target, Item source)
    {
        if (!IsMagazinePair(target, source))
            return false;

        var gun = target.GetComponent<GunScript>();
        var magazine = source.GetComponent<RshMag>();
        if (magazine.prop == null || MagazineKind.Battery == magazine.prop.type || !magazine.existed ||
            null == magazine.rounds || 0 == magazine.rounds.Count)
            return false;

        var ammoType = "smallmagazine" == source.id
            ? GunScript.AmmoType.Pistol
            : GunScript.AmmoType.Rifle;
        // A gun that already holds a magazine of this same ammo type cannot take another.
        if (gun.hasMag && gun.ammoType == ammoType)
            return false;
        // Each round must be RshGun.Empty or an index into the definition's ammoTypes.
        return magazine.rounds.All(round =>
            RshGun.Empty == round || round >= 0 && round < magazine.prop.ammoTypes.Count);
    }

    internal static void LoadMagazine(Item target, Item source)
    {
        if (!CanLoad(target, source))
            return;

        var magazine = source.GetComponent<RshMag>();
        // RequestHostIfClient receives action 2 and the gun as the second item. A true result ends
        // the local load.
        if (Plugin.MultiplayerActive && magazine.RequestHostIfClient(2, target))
            return;

        var gun = target.GetComponent<GunScript>();
        var ammo = source.GetComponent<AmmoScript>();
        // A temporary AmmoScript is added only if the magazine has none, and the finally block
        // destroys only that added one, even if LoadMag throws.
        var createdAmmo = null == ammo;
        if (createdAmmo)
            ammo = source.gameObject.AddComponent<AmmoScript>();

        ammo.ammoType = "smallmagazine" == source.id ? GunScript.AmmoType.Pistol : GunScript.AmmoType.Rifle;
        ammo.itemType = AmmoScript.AmmoItemType.Magazine;
        ammo.maxRounds = magazine.prop.capacity;
        ammo.rounds = magazine.TotalRounds();
        // Non-negative slots are mapped to ammo item ids in order, so an unload can restore them.
        var roundIds = magazine.rounds
            .Where(round => 0 <= round)
            .Select(round => magazine.prop.ammoTypes[round])
            .ToList();
        try
        {
            gun.LoadMag(ammo);
            // Only a load the gun accepted stores the ids, clears the magazine and disables its
            // RshMag. A refused load leaves the magazine as it was.
            if (gun.hasMag && gun.ammoType == ammo.ammoType)
            {
                var contents = target.GetComponent<ThornslingerMagazineContents>() ??
                               target.gameObject.AddComponent<ThornslingerMagazineContents>();
                contents.magazineId = source.id;
                contents.roundIds = roundIds;
                magazine.rounds.Clear();
                magazine.enabled = false;
            }
        }
        finally
        {
            if (createdAmmo)
                Object.Destroy(ammo);
        }
    }

    [HarmonyPatch(typeof(GunScript), nameof(GunScript.UnloadMag))]
    static class UnloadMagazinePatch
    {
        static bool Prepare()
        {
            return Enabled;
        }

        static bool Prefix(GunScript __instance)
        {
            // Other guns, client-side calls and guns without a magazine fall through to the
            // original UnloadMag.
            if (!Enabled || !__instance.TryGetComponent<Item>(out var gun) || "thornslinger" != gun.id)
                return true;
            if (Plugin.MultiplayerActive && !Plugin.IsHost())
                return true;
            if (!__instance.hasMag)
                return true;

            var magazineId = AmmoScript.AmmoTypeToMagazine(__instance.ammoType);
            if (!Plugin.MagazineDefinitions.TryGetValue(magazineId, out var definition))
                return true;

            var itemId = AmmoScript.AmmoTypeToItem(__instance.ammoType);
            var ammoIndex = definition.ammoTypes.IndexOf(itemId);
            if (ammoIndex < 0)
                return true;

            // By default every remaining round uses the gun's current ammo type, with the count
            // clamped to the capacity.
            var currentRounds = Mathf.Clamp(__instance.roundsInMag, 0, definition.capacity);
            var rounds = Enumerable.Repeat((sbyte) ammoIndex, currentRounds).ToList();
            var contents = __instance.GetComponent<ThornslingerMagazineContents>();
            // Stored ids are used only if they belong to this magazine kind and cover the count.
            // The last currentRounds ids are kept, so 10 stored with 7 left keeps ids 3 to 9.
            // Unknown ids fall back to the current ammo.
            if (null != contents && contents.magazineId == magazineId && null != contents.roundIds &&
                contents.roundIds.Count >= currentRounds)
            {
                var storedRoundIds = contents.roundIds.Skip(contents.roundIds.Count - currentRounds).ToList();
                rounds = storedRoundIds
                    .Select(round => definition.ammoTypes.IndexOf(round))
                    .Select(index => (sbyte) (index >= 0 ? index : ammoIndex))
                    .ToList();
            }

            // The rest of the capacity is padded with Empty, so 7 rounds in a 30-round magazine
            // adds 23 Empty slots. Condition then records the fill ratio, about 0.23.
            rounds.AddRange(Enumerable.Repeat(RshGun.Empty, definition.capacity - currentRounds));
            var spawned = Utils.Create(magazineId, __instance.transform.position);
            var item = spawned.GetComponent<Item>();
            item.condition = (float) currentRounds / definition.capacity;
            if (spawned.TryGetComponent<RshMag>(out var spawnedMag))
            {
                spawnedMag.prop = definition;
                spawnedMag.existed = true;
                spawnedMag.rounds = rounds;
                spawnedMag.UpdateSprite();
                if (Plugin.MultiplayerActive)
                    spawnedMag.SyncIfHost(0, true);
            }
            else
            {
                // If the spawned object has no RshMag, the rounds are parked on a
                // MagazineSpawnContents component instead.
                spawned.AddComponent<MagazineSpawnContents>().Rounds = rounds;
            }

            // Stored ids are cleared so that a later unload cannot reuse them.
            if (null != contents)
            {
                contents.magazineId = null;
                contents.roundIds = null;
            }

            __instance.hasMag = false;
            __instance.roundsInMag = 0;
            Sound.Play("gununloadmag", __instance.transform.position);
            if (__instance.body != null)
                __instance.body.AutoPickUpItem(item);
            // Returning false skips the original UnloadMag.
            return false;
        }
    }
}

internal sealed class MagazineSpawnContents : MonoBehaviour
{
    internal List<sbyte> Rounds;
}

/// <summary>
/// Opt-in Json serialization covers only the two marked fields.
/// </summary>
[Saveable]
[JsonObject(MemberSerialization.OptIn)]
internal sealed class ThornslingerMagazineContents : MonoBehaviour
{
    [JsonProperty("magazineId")]
    public string magazineId;

    [JsonProperty("roundIds")]
    public List<string> roundIds;
}
