/*
 * Carries magazine state over the network. The client applies a full magazine snapshot, and the
 * server checks a client's magazine action before running it. The server accepts action codes 0
 * (remove a round), 1 (DragOnto) and 2 (load into a gun through NewDescentsCompatibility). A
 * Harmony postfix also scales an item's value by how full its magazine is.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using LiteNetLib.Utils;
using Together;
using UnityEngine;

namespace NewFirearms;

internal static class MagazineNetwork
{
    public static void ClientSync(NetDataReader reader)
    {
        // The payload is the item id, a round count, that many sbyte rounds, an action byte and
        // then the battery cells. All of it is read before the item lookup, so it is read in full
        // whether or not the item is found.
        reader.Get(out ushort itemNetId);
        reader.Get(out ushort length);
        if (length == 0)
            throw new Exception("[NewFirearms] Attempt to initalize rounds with count of 0!");
        var rounds = new List<sbyte>(length);
        for (ushort i = 0; i < length; i++)
        {
            reader.Get(out sbyte round);
            rounds.Add(round);
        }

        reader.Get(out byte action);
        List<BatteryCell> batteries = BatteryNetwork.Read(reader);

        if (!ItemSync.TryGetItem(new knetid(itemNetId), out var syncInfo, out var item) || null == item ||
            !item.TryGetComponent<RshMag>(out var mag))
            return;

        mag.rounds = rounds;
        mag.existed = true;
        // A magazine without a definition tries to load one. If it still has none, batteries,
        // sprite and sound are skipped.
        if (null == mag.prop) mag.LoadDefinition();
        if (null == mag.prop) return;
        mag.batteries = batteries;
        mag.UpdateBatteryCondition();
        mag.UpdateSprite();
        // Action 1 plays the load sound and action 2 plays the unload sound. Any other value plays
        // nothing.
        if (1 == action)
            Sound.Play(mag.prop.loadRoundAudio, mag.transform.position, PlayerCamera.main.body.HoldingItem(item));
        else if (2 == action)
            Sound.Play(mag.prop.unloadRoundAudio, mag.transform.position, PlayerCamera.main.body.HoldingItem(item));
    }

    public static void ServerReceiver(ScavPlayer plr, NetDataReader reader)
    {
        reader.Get(out ushort itemNetId);
        reader.Get(out byte action);
        // Codes 3 and up are refused here, before ACTIONS_NAME is indexed with them in the
        // messages below.
        if (action >= 3)
        {
            NetworkAction.DenyAction(plr, ModLocale.Get("newfirearms.denied.mag.unknown"));
            return;
        }

        if (!ItemSync.TryGetItem(new knetid(itemNetId), out var syncInfo, out var item))
        {
            NetworkAction.DenyAction(plr,
                ModLocale.Get("newfirearms.denied.mag.unregistered", ModLocale.Get(RshMag.ACTIONS_NAME[action])));
            return;
        }

        if (!item.TryGetComponent<RshMag>(out var mag))
        {
            NetworkAction.DenyAction(plr,
                ModLocale.Get("newfirearms.denied.mag.invalid", ModLocale.Get(RshMag.ACTIONS_NAME[action])));
            return;
        }

        if (!plr.TryGetNetBody(out var netBody))
        {
            NetworkAction.DenyAction(plr,
                ModLocale.Get("newfirearms.denied.mag.noBody", ModLocale.Get(RshMag.ACTIONS_NAME[action])));
            return;
        }

        // With strictSync on, the player's body must be able to reach the magazine. The denial
        // carries the hint about toggling strictSync.
        if (Plugin.sett.strictSync && !ItemSync.CheckIfBodyReachThisItem(syncInfo, netBody.body))
        {
            NetworkAction.DenyAction(plr,
                ModLocale.Get("newfirearms.denied.mag.outOfReach", ModLocale.Get(RshMag.ACTIONS_NAME[action])),
                true);
            return;
        }

        if (0 == action)
        {
            mag.RemoveRound(netBody.body);
        }
        else if (1 == action || 2 == action)
        {
            // Actions 1 and 2 carry a second item id. It is the item passed to DragOnto, or the
            // gun handed to LoadMagazine as the target. That item gets its own reach check.
            reader.Get(out ushort itemNetId1);

            if (!ItemSync.TryGetItem(new knetid(itemNetId1), out var syncInfo1, out var item1))
            {
                NetworkAction.DenyAction(plr, ModLocale.Get("newfirearms.denied.mag.roundUnregistered"));
                return;
            }

            if (Plugin.sett.strictSync && !ItemSync.CheckIfBodyReachThisItem(syncInfo1, netBody.body))
            {
                NetworkAction.DenyAction(plr, ModLocale.Get("newfirearms.denied.mag.roundOutOfReach"), true);
                return;
            }

            if (action == 1)
                mag.DragOnto(item1);
            else
                NewDescentsCompatibility.LoadMagazine(item1, item);
        }
    }
}

[HarmonyPatch(typeof(ItemInfo), nameof(ItemInfo.GetValue))]
class MagazineValuePatch
{
    static void Postfix(ItemInfo __instance, ref int __result, Item item)
    {
        // Value scales by loaded rounds over capacity. Battery magazines and zero capacity are
        // skipped. For example, a value of 100 with 15 of 30 rounds becomes 50.
        if (item != null && item.TryGetComponent<RshMag>(out var mag) && mag.prop != null && mag.prop.type != MagazineKind.Battery && mag.prop.capacity > 0)
            __result = Mathf.RoundToInt(__result * (mag.TotalRounds() / (float)mag.prop.capacity));
    }
}
