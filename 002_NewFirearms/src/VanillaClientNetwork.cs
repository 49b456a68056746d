/*
 * Lets a host running modded guns serve clients that only understand CasualtiesMP's native gun
 * messages. CanInstall checks by reflection that the native receivers and postfixes have the
 * expected signatures. Install, which does nothing unless
 * Plugin.nativeClientCompatibilityAvailable is set, attaches Harmony prefixes that handle shots,
 * racks, magazine ejects and safety toggles for RshGun items on the host; other items fall through
 * to the native code. VanillaGunProxy and VanillaMagazineProxy keep a disabled GunScript or
 * AmmoScript on each modded item and copy its state into the native fields every LateUpdate,
 * publishing the object when the host sees a change. Two snapshot patches adjust the magazine
 * usable flags in the outgoing and the received item snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using CUCoreLib.Data;
using CUCoreLib.Registries;
using GunMinigame;
using HarmonyLib;
using LiteNetLib;
using LiteNetLib.Utils;
using Newtonsoft.Json.Linq;
using Together;
using UnityEngine;

namespace NewFirearms;
/// <summary>
/// Bridges modded guns into vanilla clients without changing the meaning of CasualtiesMP's native gun commands.
/// Every patch is capability-guarded; unavailable seams leave modded-client support untouched.
/// </summary>
internal static class VanillaClientNetwork
{
    /// <summary>
    /// Checks each name in Type:Method form. A name ending in Postfix must be a static method
    /// taking one PlayerCamera. Every other name must be a static method taking a knetid named
    /// clientId and a NetDataReader named reader; the relay is exempt from the clientId name check.
    /// The first mismatch logs a warning and returns false.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static bool CanInstall()
    {
        string[] required =
        [
            "Together.GunScript_Fire_MultiplayerPatch:ServerReceiver__PlayerBodyShoot",
            "Together.GunScript_Fire_MultiplayerPatch:Client_PlayerBodyShoot_Relay",
            "Together.CombatStuff:ServerReceiver__GunRack",
            "Together.CombatStuff:ServerReceiver__GunEjectMag",
            "Together.CombatStuff:ServerReceiver__GunToggleSafety",
            "Together.PlayerCamera_GunRack_MultiplayerPatch:Postfix",
            "Together.PlayerCamera_GunEjectMag_MultiplayerPatch:Postfix",
            "Together.PlayerCamera_GunToggleSafety_MultiplayerPatch:Postfix"
        ];
        foreach (string name in required)
        {
            var method = AccessTools.Method(name);
            var parameters = method?.GetParameters();
            bool postfix = name.EndsWith(":Postfix", StringComparison.Ordinal);
            bool monoReceiver = name.EndsWith(":Client_PlayerBodyShoot_Relay", StringComparison.Ordinal);
            // The null-forgiving parameters! is only reached when method is non-null, because the
            // && chain stops at a null method first.
            bool valid = method != null && method.IsStatic
                && (postfix
                    ? parameters!.Length == 1 && parameters[0].ParameterType == typeof(PlayerCamera)
                    : parameters!.Length == 2 && parameters[0].ParameterType == typeof(knetid)
                      && (monoReceiver || parameters[0].Name == "clientId")
                      && parameters[1].ParameterType == typeof(NetDataReader)
                      && parameters[1].Name == "reader");
            if (valid) continue;
            Debug.LogWarning("[NewFirearms] Native-client compatibility disabled: " + name + " is unavailable. Modded clients remain supported.");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Each target goes through Patch, which logs and skips a missing method, so one absent target
    /// leaves the others patched.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void Install(Harmony harmony)
    {
        if (!Plugin.nativeClientCompatibilityAvailable) return;
        Patch(harmony, "Together.GunScript_Fire_MultiplayerPatch", "ServerReceiver__PlayerBodyShoot", nameof(ReceiveShot));
        Patch(harmony, "Together.GunScript_Fire_MultiplayerPatch", "Client_PlayerBodyShoot_Relay", nameof(SkipNativeShotRelay));
        Patch(harmony, "Together.CombatStuff", "ServerReceiver__GunRack", nameof(ReceiveRack));
        Patch(harmony, "Together.CombatStuff", "ServerReceiver__GunEjectMag", nameof(ReceiveEject));
        Patch(harmony, "Together.CombatStuff", "ServerReceiver__GunToggleSafety", nameof(ReceiveSafety));
        foreach (string native in new[] { "PlayerCamera_GunRack_MultiplayerPatch", "PlayerCamera_GunEjectMag_MultiplayerPatch", "PlayerCamera_GunToggleSafety_MultiplayerPatch" })
        {
            Patch(harmony, "Together." + native, "Postfix", nameof(SkipNativeRequest));
        }
        // CUCoreLib's self-harm check is wrapped only when Plugin.catPatchActive is set and the
        // method exists; otherwise it is left untouched.
        var selfHarm = AccessTools.Method("CUCoreLib.Patches.ItemRegistryPatches:PreventCustomGunSelfHarm");
        if (Plugin.catPatchActive && selfHarm != null)
            harmony.Patch(selfHarm, prefix: new HarmonyMethod(typeof(VanillaClientNetwork), nameof(KeepModdedGunAdapter)));
    }

    /// <summary>
    /// Resolves Type:Method through AccessTools and attaches the named static method of this class
    /// as a Harmony prefix; a missing target only logs a warning.
    /// </summary>
    private static void Patch(Harmony harmony, string type, string method, string prefix)
    {
        var target = AccessTools.Method(type + ":" + method);
        if (target == null)
        {
            Debug.LogWarning("[NewFirearms] Native-client compatibility: " + type + "." + method + " is unavailable.");
            return;
        }
        harmony.Patch(target, prefix: new HarmonyMethod(typeof(VanillaClientNetwork), prefix));
    }

    /// <summary>
    /// Prefix for the native PlayerCamera postfixes. It returns true, which lets the native postfix
    /// run, unless the camera's body holds an RshGun in its hand slot. A null camera or body also
    /// lets it run.
    /// </summary>
    private static bool SkipNativeRequest(PlayerCamera __0)
    {
        if (__0 == null || __0.body == null) return true;
        return __0.body.GetItem(__0.body.handSlot)?.GetComponent<RshGun>() == null;
    }

    /// <summary>
    /// Prefix on CUCoreLib's self-harm check. When the second argument is true and the GunScript
    /// carries an RshGun, it forces the result to true and skips the original. Any other call,
    /// including a null gun or a false flag, runs the original unchanged.
    /// </summary>
    private static bool KeepModdedGunAdapter(GunScript? __0, bool __1, ref bool __result)
    {
        if (!__1 || __0 == null || __0.GetComponent<RshGun>() == null) return true;
        __result = true;
        return false;
    }

    /// <summary>
    /// Peeks the shooter and item ids, two ushorts or 4 bytes, and rewinds to the start position so
    /// the native relay, if it runs, reads from the same point. It is skipped only when the item id
    /// resolves through ItemSync to an object with an RshGun; short packets and unknown items fall
    /// through.
    /// </summary>
    private static bool SkipNativeShotRelay(NetDataReader __1)
    {
        if (__1.AvailableBytes < 4) return true;
        int start = __1.Position;
        __1.Get(out ushort shooter);
        __1.Get(out ushort item);
        __1.SetPosition(start);
        return !ItemSync.TryGetItem(new knetid(item), out _, out var cachedItem) || cachedItem == null || cachedItem.GetComponent<RshGun>() == null;
    }

    /// <summary>
    /// Used by the proxies when mirrored state changes on the host; objects without a
    /// SyncInfoGameObjectTracker are not republished.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void PublishState(GameObject item)
    {
        if (item.GetComponent<SyncInfoGameObjectTracker>() != null) NetObjectRegistry.SafeNewGO(item);
    }

    /// <summary>
    /// Sends a Client_PlayerBodyShoot_Relay to native clients: shooter id and item sync id as
    /// ushorts, then the origin and a direction. The direction is the gun's right axis, negated
    /// when the body faces left; for example a right axis of (1, 0) on a left-facing body gives
    /// (-1, 0). Nothing is sent unless compatibility is on, the body belongs to a player and the
    /// gun has a sync tracker. Recipients are every client except the host and the shooter.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void RelayShot(RshGun gun, Body body, Vector2 origin)
    {
        if (!Plugin.nativeClientCompatibilityAvailable) return;
        if (body == null || !ScavPlayer.BodyToPlayerDict.ContainsKey(body)) return;
        var tracker = gun.GetMpTracker(false) as SyncInfoGameObjectTracker;
        if (tracker == null) return;
        knetid shooter = ScavPlayer.GetClientIdFromBody(body);
        Enum messageId = NetmsgId.Client_PlayerBodyShoot_Relay;
        NetDataWriter packet = Net.CreateWriter(ref messageId);
        packet.Put((ushort)shooter);
        packet.Put((ushort)tracker.syncId);
        packet.Put(origin);
        packet.Put((Vector2)gun.transform.right * (body.isRight ? 1f : -1f));
        DeliveryMethod delivery = DeliveryMethod.ReliableUnordered;
        IEnumerable<knetid> recipients = ServerMain.GetListOfClientIdsExceptThisAndHost(shooter);
        Net.Server_SendToClients(ref delivery, ref packet, ref recipients);
    }

    /// <summary>
    /// Resolves the sender's networked body and the RshGun in its hand slot. Returns false when the
    /// client has no body, the hand holds no RshGun, or the gun has no prop; body can be set even
    /// when it returns false.
    /// </summary>
    private static bool TryGetGun(knetid clientId, out Body? body, out RshGun? gun)
    {
        body = null;
        gun = null;
        if (!ScavPlayer.TryGetPlayerAndNetBodyFromClientId(clientId, out _, out var netBody) || netBody.body == null) return false;
        body = netBody.body;
        gun = body.GetItem(body.handSlot)?.GetComponent<RshGun>();
        return gun != null && gun.prop != null;
    }

    /// <summary>
    /// Host-side prefix on the native shot receiver. Non-hosts, packets under 4 bytes and items
    /// that are not RshGuns rewind the reader and return true, so the native receiver handles them.
    /// Once the item is an RshGun, every later branch returns false and the native receiver is
    /// skipped.
    /// </summary>
    private static bool ReceiveShot(knetid clientId, NetDataReader reader)
    {
        if (!Plugin.IsHost() || reader.AvailableBytes < 4) return true;
        int start = reader.Position;
        reader.Get(out ushort shooter);
        reader.Get(out ushort item);
        if (!ItemSync.TryGetItem(new knetid(item), out _, out var cachedItem) || cachedItem == null || !cachedItem.TryGetComponent<RshGun>(out var gun))
        {
            reader.SetPosition(start);
            return true;
        }
        // The 17 bytes cover two Vector2 values of 8 bytes each plus a 1-byte bool. The shot is
        // dropped if the packet's gun differs from the one in the sender's hand or the sender is
        // unconscious.
        if (reader.AvailableBytes < 17 || !TryGetGun(clientId, out var body, out var heldGun) || gun != heldGun || !body!.conscious) return false;
        Vector2 origin = default, direction = default;
        reader.Get(ref origin);
        reader.Get(ref direction);
        reader.Get(out bool recoilOnly);
        // Rejects NaN or infinite vectors, directions shorter than about 0.032 (squared length
        // 0.001), origins more than 10 units from the gun, and recoil-only shots, which fire no
        // round.
        if (recoilOnly || !Finite(origin) || !Finite(direction) || direction.sqrMagnitude < 0.001f || Vector2.Distance(origin, gun.transform.position) > 10f) return false;
        // Records a rack echo for this body before firing. ReceiveRack drops the next rack packet
        // whenever ConsumeNativeRackEcho returns true.
        gun.RecordNativeRackEcho(body);
        gun.ShootNativeRound(body);
        return false;
    }

    /// <summary>
    /// Host-side prefix on the native rack receiver. Non-hosts and senders not holding an RshGun
    /// fall through to native code; otherwise every branch returns false. Unconscious senders and
    /// empty payloads are ignored.
    /// </summary>
    private static bool ReceiveRack(knetid clientId, NetDataReader reader)
    {
        if (!Plugin.IsHost() || !TryGetGun(clientId, out var body, out var gun)) return true;
        if (!body!.conscious || reader.AvailableBytes < 1) return false;
        bool rack = reader.GetBool();
        if (gun!.ConsumeNativeRackEcho(body)) return false;
        // A jammed gun only clears its jam, and a gun needing retraction only racks, when the
        // value is false. Otherwise the gun racks only when the value differs from its racked
        // state, and a false value also waits for gasTime to reach 0. For example, racked true,
        // value false and gasTime 0.1 does nothing.
        if (gun.IsJammed) { if (!rack) gun.ClearJam(); }
        else if (gun.needsRetraction) { if (!rack) gun.Rack(true, body); }
        else if (gun.racked != rack && (rack || gun.gasTime <= 0f)) gun.Rack(true, body);
        gun.SyncIfHost(); return false;
    }

    /// <summary>
    /// Removes the held gun's magazine for a conscious sender without reading the payload. The
    /// native receiver is skipped whenever the sender holds an RshGun.
    /// </summary>
    private static bool ReceiveEject(knetid clientId, NetDataReader reader)
    {
        if (!Plugin.IsHost() || !TryGetGun(clientId, out var body, out var gun)) return true;
        if (body!.conscious) gun!.RemoveMag(body);
        return false;
    }

    /// <summary>
    /// Releases the trigger before changing mode. A true value selects FireModes.Safe; a false
    /// value selects the highest entry in prop.fireModes. The new sprite and state are then synced.
    /// </summary>
    private static bool ReceiveSafety(knetid clientId, NetDataReader reader)
    {
        if (!Plugin.IsHost() || !TryGetGun(clientId, out var body, out var gun)) return true;
        if (!body!.conscious || reader.AvailableBytes < 1) return false;
        bool safe = reader.GetBool();
        gun!.ReleaseTrigger();
        gun.fireMode = safe ? FireModes.Safe : gun.prop.fireModes.Max();
        gun.UpdateSprite();
        gun.SyncIfHost(); return false;
    }

    // Native packets are untrusted data; vectors must be finite before use.
    private static bool Finite(Vector2 value) => !float.IsNaN(value.x) && !float.IsInfinity(value.x) && !float.IsNaN(value.y) && !float.IsInfinity(value.y);
}

/// <summary>
/// Keeps a disabled native GunScript on a modded gun in step with its RshGun, so native clients can
/// read the gun's state from the native fields.
/// </summary>
internal sealed class VanillaGunProxy : MonoBehaviour
{
    private RshGun? gun;
    private GunScript? native;

    /// <summary>
    /// Builds native GunProperties from a gun definition, taking damage, sound, spread and pellet
    /// values from the first ammo type and the highest fire mode. Magazine and battery guns get a
    /// provisional capacity of 30, which FinalizeDefinitions later replaces. Other feeds use
    /// internalCapacity minus the chambered round, not below 0; for example 5 gives 4. When
    /// magazine textures exist, the first one is layered over the normal and racked textures to
    /// make the with-magazine sprites. DesiredGasTime is at least 0.05 and ShotsPerFire at least 1.
    /// </summary>
    internal static GunProperties CreateDefinition(GunJson definition, Sprite normal)
    {
        var ammo = definition.ammoTypes[0];
        var rackedBase = ItemLoader.TextureToSprite(definition.rackedTexture, definition.ppu);
        var magazine = definition.magazineTextures?.Values.FirstOrDefault();
        var normalWithMagazine = magazine == null ? normal : ItemLoader.TextureToSprite(Plugin.CombineTextures(new() { definition.normalTexture, magazine }), definition.ppu);
        var rackedWithMagazine = magazine == null ? rackedBase : ItemLoader.TextureToSprite(Plugin.CombineTextures(new() { definition.rackedTexture, magazine }), definition.ppu);
        int cartridgeCapacity = definition.feedType is FeedKind.Magazine or FeedKind.Battery ? 30 : Mathf.Max(0, definition.internalCapacity - 1);
        return new() {
            AmmoType = GetAmmoType(ammo.round),
            FiringMode = GetFiringMode(definition.fireModes.Max()),
            // CasualtiesMP models one in-chamber cartridge; proxy state supplies the real reserve for display and sync.
            FeedType = definition.feedType is FeedKind.Magazine or FeedKind.Battery ? GunScript.FeedType.MagAmount : GunScript.FeedType.SingleAmount,
            MagCapacity = cartridgeCapacity,
            KnockBack = ammo.knockback,
            StructureDamage = ammo.structureDamage,
            AnimalDamage = ammo.animalDamage,
            Loudness = ammo.loudness,
            DesiredGasTime = Mathf.Max(0.05f, definition.desiredGasTime),
            ShotsPerFire = Mathf.Max(1, ammo.pellets),
            VerticalSpread = ammo.verticalSpread,
            ConditionLossPerShot = ammo.conditionLoss,
            FireSound = definition.shootAudio,
            CustomRack = definition.rackAudio,
            CustomUnrack = definition.unrackAudio,
            NormalSprite = normalWithMagazine,
            RackedSprite = rackedWithMagazine,
            NormalSpriteNoMag = normal,
            RackedSpriteNoMag = rackedBase,
            BarrelOffset = new(0, definition.barrelOffset)
        };
    }

    /// <summary>
    /// Maps 12gauge and nf.12gauge* to Buckshot, 556round and nf.556* to FivefiveSix, and every
    /// other round name to ninemm.
    /// </summary>
    internal static GunScript.AmmoType GetAmmoType(string round)
        => round == "12gauge" || round.StartsWith("nf.12gauge") ? GunScript.AmmoType.Buckshot
            : round == "556round" || round.StartsWith("nf.556") ? GunScript.AmmoType.FivefiveSix
                : GunScript.AmmoType.ninemm;

    /// <summary>
    /// For each magazine- or battery-fed gun with registered gun info, MagCapacity becomes the
    /// largest capacity among magazines sharing at least one magazineType with the gun, or 0 if
    /// none match. Battery guns divide that by batteryDrainPerShot and round down; for example
    /// capacity 100 and drain 3 give 33.
    /// </summary>
    internal static void FinalizeDefinitions()
    {
        CustomItemInfo info = default;
        foreach (var pair in Plugin.GunDefinitions)
        {
            if (!ItemRegistry.TryGetCustomInfo(pair.Key, ref info) || info.Gun == null) continue;
            var definition = pair.Value;
            if (definition.feedType is FeedKind.Magazine or FeedKind.Battery)
            {
                int capacity = Plugin.MagazineDefinitions.Values.Where(mag => definition.magazineType != null && mag.magazineType != null && definition.magazineType.Intersect(mag.magazineType).Any()).Select(mag => mag.capacity).DefaultIfEmpty(0).Max();
                info.Gun.MagCapacity = definition.feedType == FeedKind.Battery ? Mathf.FloorToInt(capacity / definition.batteryDrainPerShot) : capacity;
            }
        }
    }

    /// <summary>
    /// Maps 1 to SemiAutomatic and 3 to Burst; every other value, including 0 and 2, maps to
    /// FullAutomatic.
    /// </summary>
    private static GunScript.FiringMode GetFiringMode(byte mode)
        => mode == 3 ? GunScript.FiringMode.Burst : mode == 1 ? GunScript.FiringMode.SemiAutomatic : GunScript.FiringMode.FullAutomatic;

    /// <summary>
    /// Hides a child named Laser whose sprite is laserpointer even when compatibility is off. With
    /// compatibility on, it reuses or adds the proxy and a GunScript and keeps the GunScript
    /// disabled. It adds a barrel transform at the gun's barrel offset if the GunScript lacks one,
    /// then mirrors state once.
    /// </summary>
    internal static void Attach(RshGun gun)
    {
        if (gun.transform.Find("Laser") is { } laser && laser.TryGetComponent(out SpriteRenderer renderer) && renderer.sprite is { name: "laserpointer" })
            laser.gameObject.SetActive(false);
        if (!Plugin.nativeClientCompatibilityAvailable) return;
        var proxy = gun.GetComponent<VanillaGunProxy>() ?? gun.gameObject.AddComponent<VanillaGunProxy>();
        proxy.gun = gun;
        proxy.native = gun.GetComponent<GunScript>() ?? gun.gameObject.AddComponent<GunScript>();
        proxy.native.enabled = false;
        if (proxy.native.barrel == null)
        {
            var barrel = new GameObject("VanillaClientBarrel");
            barrel.transform.SetParent(gun.transform, false);
            barrel.transform.localPosition = new(0, gun.prop.barrelOffset);
            proxy.native.barrel = barrel.transform;
        }
        proxy.Refresh();
    }

    /// <summary>
    /// Runs after the frame's Update calls, so the native fields reflect the RshGun state from that
    /// frame.
    /// </summary>
    private void LateUpdate() => Refresh();

    /// <summary>
    /// rounds[0] is the chamber and later entries are the reserve, with negative values counted as
    /// empty. For example, rounds {5, -1, 2, 3} gives HasBullet and a reserve of 2. A jammed gun or
    /// one needing retraction is shown as racked. The changed flag is taken before the fields are
    /// overwritten, so a multiplayer host publishes only on a real difference.
    /// </summary>
    private void Refresh()
    {
        if (gun == null || native == null || gun.prop == null || gun.rounds == null || gun.rounds.Count == 0) return;
        bool racked = gun.racked || gun.IsJammed || gun.needsRetraction;
        bool magazine = !string.IsNullOrEmpty(gun.mag);
        int reserve = gun.rounds.Skip(1).Count(round => round >= 0);
        var chamber = gun.rounds[0] >= 0 ? GunScript.RoundInChamber.HasBullet : gun.IsJammed ? GunScript.RoundInChamber.Jammed : GunScript.RoundInChamber.Empty;
        if (gun.prop.feedType == FeedKind.Battery)
        {
            // Battery guns show shots left instead: charge divided by drain per shot, rounded
            // down. The small epsilon keeps an exact multiple from dropping a shot through float
            // error. For example, charge 10 and drain 2.5 give 4 shots, shown as one chambered and
            // a reserve of 3.
            int shots = Mathf.FloorToInt((BatteryCells.Charge(gun.magazineBatteries) + .000001f) / gun.prop.batteryDrainPerShot);
            chamber = shots > 0 ? GunScript.RoundInChamber.HasBullet : GunScript.RoundInChamber.Empty;
            reserve = Mathf.Max(0, shots - 1);
        }
        bool safe = gun.fireMode == FireModes.Safe;
        bool changed = native.racked != racked || native.hasMag != magazine || native.roundsInMag != reserve || native.roundInChamber != chamber || native.safe != safe;
        native.enabled = false;
        native.ammoType = GetAmmoType(gun.prop.ammoTypes[0].round);
        native.firingMode = GetFiringMode(gun.fireMode);
        // CasualtiesMP exposes one in-chamber bool while clients serialize reserve capacity for sprites and shots.
        native.feedType = gun.prop.feedType is FeedKind.Magazine or FeedKind.Battery ? GunScript.FeedType.MagAmount : GunScript.FeedType.SingleAmount;
        // The capacity comes from the inserted magazine's definition when gun.mag names a known
        // magazine; otherwise it is internalCapacity minus one, not below 0.
        native.magCapacity = !string.IsNullOrEmpty(gun.mag) && Plugin.MagazineDefinitions.TryGetValue(gun.mag, out var magazineDefinition) ? magazineDefinition.capacity : Mathf.Max(0, gun.prop.internalCapacity - 1);
        native.racked = native.lastRacked = racked;
        native.hasMag = magazine;
        native.roundsInMag = reserve;
        native.roundInChamber = chamber;
        native.safe = safe;
        native.triggerPressed = false;
        if (changed && Plugin.MultiplayerActive && Plugin.IsHost()) VanillaClientNetwork.PublishState(gameObject);
    }

    /// <summary>
    /// Skips GunScript.Update on any object that also carries an RshGun, so the native script does
    /// not simulate modded guns even if enabled. Plain native guns update as usual.
    /// </summary>
    [HarmonyPatch(typeof(GunScript), nameof(GunScript.Update))]
    private static class DisableNativeSimulation
    {
        private static bool Prefix(GunScript __instance) => __instance.GetComponent<RshGun>() == null;
    }
}

[HarmonyPatch]
internal static class VanillaMagazineDefinitionsPatch
{
    private static MethodBase? target;

    /// <summary>
    /// Returning false makes Harmony skip this patch, either when compatibility is off or when
    /// CaptureNetworkSnapshot is missing. The method found here is what TargetMethod returns.
    /// </summary>
    private static bool Prepare()
    {
        if (!Plugin.nativeClientCompatibilityAvailable) return false;
        target = AccessTools.Method(typeof(ItemRegistry), "CaptureNetworkSnapshot");
        if (target == null)
            Debug.LogWarning("[NewFirearms] Native magazine actions cannot be preserved: CUCoreLib's item snapshot method is unavailable.");
        return target != null;
    }

    private static MethodBase TargetMethod() => target!;

    /// <summary>
    /// When the mod defines magazines named smallmagazine, riflemagazine or boxof12gauge, those
    /// entries are dropped from the outgoing snapshot. Entries that are not JObjects are left as
    /// they are.
    /// </summary>
    private static void Postfix(JObject __result)
    {
        if (__result == null) return;
        foreach (string legacy in new[] { "smallmagazine", "riflemagazine", "boxof12gauge" })
            if (Plugin.MagazineDefinitions.ContainsKey(legacy)) __result.Remove(legacy);
        // Native clients get modded magazines as non-usable items.
        foreach (string name in Plugin.MagazineDefinitions.Keys)
        {
            if (__result[name] is JObject definition)
                definition["usable"] = false;
        }
    }
}

[HarmonyPatch]
internal static class LocalMagazineActionsPatch
{
    private static MethodBase? target;

    /// <summary>
    /// Unlike the outgoing snapshot patch, this one does not check native-client compatibility.
    /// </summary>
    private static bool Prepare()
    {
        target = AccessTools.Method(typeof(ItemRegistry), "ApplyNetworkSnapshot");
        if (target == null)
            Debug.LogWarning("[NewFirearms] Local magazine actions cannot be preserved: CUCoreLib's item snapshot receiver is unavailable.");
        return target != null;
    }

    private static MethodBase TargetMethod() => target!;

    /// <summary>
    /// For each modded magazine in the received snapshot that has a local useAction, writes the
    /// locally registered usable flag into a clone. The clone is made once, on the first match, and
    /// replaces the argument through ref; with no match the argument passes through as is.
    /// </summary>
    private static void Prefix(ref JObject __0)
    {
        // Copy-on-write leaves the received snapshot unchanged.
        if (__0 == null) return;
        JObject? localized = null;
        CustomItemInfo info = default;
        foreach (string name in Plugin.MagazineDefinitions.Keys)
        {
            if (__0[name] is not JObject definition) continue;
            if (!ItemRegistry.TryGetCustomInfo(name, ref info) || info == null || info.useAction == null) continue;
            localized ??= (JObject)__0.DeepClone();
            localized[name]!["usable"] = info.usable;
        }
        if (localized != null) __0 = localized;
    }
}

internal sealed class VanillaMagazineProxy : MonoBehaviour
{
    private RshMag? magazine;
    private AmmoScript? native;

    /// <summary>
    /// Attaches only when compatibility is on and the magazine is not a battery and already carries
    /// an AmmoScript. That AmmoScript is disabled and mirrored at once.
    /// </summary>
    internal static void Attach(RshMag magazine)
    {
        if (!Plugin.nativeClientCompatibilityAvailable) return;
        var native = magazine.GetComponent<AmmoScript>();
        if (native == null || magazine.prop.type == MagazineKind.Battery) return;
        var proxy = magazine.GetComponent<VanillaMagazineProxy>() ?? magazine.gameObject.AddComponent<VanillaMagazineProxy>();
        proxy.magazine = magazine;
        proxy.native = native;
        native.enabled = false;
        proxy.LateUpdate();
    }

    /// <summary>
    /// Mirrors the total rounds, capacity and first ammo type into the native AmmoScript. Only the
    /// round count is compared, so a multiplayer host publishes only when that count changes.
    /// </summary>
    private void LateUpdate()
    {
        if (magazine == null || native == null || magazine.prop == null) return;
        int rounds = magazine.TotalRounds();
        bool changed = native.rounds != rounds;
        native.ammoType = VanillaGunProxy.GetAmmoType(magazine.prop.ammoTypes[0]);
        native.itemType = AmmoScript.AmmoItemType.Magazine;
        native.maxRounds = magazine.prop.capacity;
        native.rounds = rounds;
        if (changed && Plugin.MultiplayerActive && Plugin.IsHost()) VanillaClientNetwork.PublishState(gameObject);
    }
}
