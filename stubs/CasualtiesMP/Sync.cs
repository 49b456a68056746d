// Stand-in for the multiplayer mod: the registry of synced objects, item lookups by sync id, and
// the vanilla gun handlers that native (unmodded) clients use.
using System.Collections.Generic;
using HarmonyLib;
using LiteNetLib;
using LiteNetLib.Utils;
using UnityEngine;

namespace Together
{
    public class SyncInfo
    {
        public knetid id;
        public GameObject go;
        public Item item;
        public bool IsItem() => item != null;
    }

    public class SyncInfoGameObjectTracker : MonoBehaviour
    {
        public knetid syncId;
        public bool isVisible = true;
        public SyncInfo info;
    }

    public static class NetObjectRegistry
    {
        private static readonly Dictionary<knetid, SyncInfo> objects = new Dictionary<knetid, SyncInfo>();
        private static ushort nextId = 1;
        // How many times each sync id was announced to the clients.
        public static readonly Dictionary<knetid, int> announced = new Dictionary<knetid, int>();

        public static SyncInfo Register(GameObject go)
        {
            if (go.TryGetComponent(out SyncInfoGameObjectTracker existing)) return existing.info;
            SyncInfo info = new SyncInfo { id = new knetid(nextId++), go = go, item = go.GetComponent<Item>() };
            SyncInfoGameObjectTracker tracker = go.AddComponent<SyncInfoGameObjectTracker>();
            tracker.syncId = info.id;
            tracker.info = info;
            objects[info.id] = info;
            return info;
        }

        public static bool TryGetSyncInfo(knetid id, out SyncInfo info)
        {
            if (objects.TryGetValue(id, out info) && info.go != null) return true;
            info = null;
            return false;
        }

        // Announces the object's state to every client again.
        public static void SafeNewGO(GameObject go)
        {
            if (!Net.IsServer) return;
            SyncInfo info = Register(go);
            System.Enum id = NetmsgId.NewGO;
            NetDataWriter writer = Net.CreateWriter(ref id);
            writer.Put((ushort)info.id);
            DeliveryMethod method = DeliveryMethod.ReliableOrdered;
            Net.Server_SendToClients(ref method, ref writer, ServerMain.AllClientIdsExceptHost);
        }

        internal static void ReceiveNewGO(NetDataReader reader)
        {
            knetid id = new knetid(reader.GetUShort());
            announced[id] = (announced.TryGetValue(id, out int count) ? count : 0) + 1;
        }

        internal static void Clear()
        {
            objects.Clear();
            announced.Clear();
        }
    }

    public static class ItemSync
    {
        public static bool TryGetItem(knetid id, out SyncInfo info, out Item item)
        {
            item = NetObjectRegistry.TryGetSyncInfo(id, out info) ? info.item : null;
            return info != null;
        }

        public static bool CheckIfBodyReachThisItem(SyncInfo info, Body body, float distance = 8f)
        {
            if (info == null || info.go == null || body == null) return false;
            return body.HoldingItem(info.item) || Vector2.Distance(info.go.transform.position, body.transform.position) <= distance;
        }
    }

    // Every item the host spawns during a session is synced.
    [HarmonyPatch(typeof(Utils), nameof(Utils.Create))]
    internal static class Utils_Create_MultiplayerPatch
    {
        private static void Postfix(GameObject __result)
        {
            if (Net.IsServer && __result != null) NetObjectRegistry.Register(__result);
        }
    }

    public static class GunScript_Fire_MultiplayerPatch
    {
        // A native client fired its GunScript: shooter, item, origin, direction, recoil-only.
        public static void ServerReceiver__PlayerBodyShoot(knetid clientId, NetDataReader reader)
        {
            ushort shooter = reader.GetUShort(), itemId = reader.GetUShort();
            Vector2 origin = default, direction = default;
            reader.Get(ref origin);
            reader.Get(ref direction);
            if (!ItemSync.TryGetItem(new knetid(itemId), out _, out Item item) || item == null || !item.TryGetComponent(out GunScript gun)) return;
            gun.Fire();
            System.Enum relay = NetmsgId.Client_PlayerBodyShoot_Relay;
            NetDataWriter writer = Net.CreateWriter(ref relay);
            writer.Put(shooter);
            writer.Put(itemId);
            writer.Put(origin);
            writer.Put(direction);
            DeliveryMethod method = DeliveryMethod.ReliableUnordered;
            Net.Server_SendToClients(ref method, ref writer, ServerMain.GetListOfClientIdsExceptThisAndHost(clientId));
        }

        // Another player's shot: the client plays it.
        public static void Client_PlayerBodyShoot_Relay(knetid sender, NetDataReader reader) => PlayRelayedShot(reader);

        // A client without the mod has no patch on the handler above and runs only this.
        internal static void PlayRelayedShot(NetDataReader reader)
        {
            reader.GetUShort();
            ushort itemId = reader.GetUShort();
            if (ItemSync.TryGetItem(new knetid(itemId), out _, out Item item) && item != null) Sound.Play("gunpistolshot", item.transform.position);
        }
    }

    public static class CombatStuff
    {
        private static GunScript HeldGun(knetid clientId)
        {
            if (!ScavPlayer.TryGetPlayerAndNetBodyFromClientId(clientId, out _, out NetBody body)) return null;
            Item item = body.body.GetItem(body.body.handSlot);
            return item != null ? item.GetComponent<GunScript>() : null;
        }

        public static void ServerReceiver__GunRack(knetid clientId, NetDataReader reader)
        {
            GunScript gun = HeldGun(clientId);
            if (gun != null && reader.AvailableBytes > 0) gun.racked = reader.GetBool();
        }

        public static void ServerReceiver__GunEjectMag(knetid clientId, NetDataReader reader) => HeldGun(clientId)?.UnloadMag();

        public static void ServerReceiver__GunToggleSafety(knetid clientId, NetDataReader reader)
        {
            GunScript gun = HeldGun(clientId);
            if (gun != null && reader.AvailableBytes > 0) gun.safe = reader.GetBool();
        }

        // A client's key press on its held GunScript becomes a request to the host.
        internal static void Request(PlayerCamera camera, NetmsgId message, bool? value)
        {
            if (!Net.IsClient || camera == null || camera.body == null) return;
            System.Enum id = message;
            NetDataWriter writer = Net.CreateWriter(ref id);
            if (value.HasValue) writer.Put(value.Value);
            DeliveryMethod method = DeliveryMethod.ReliableOrdered;
            Net.Client_SendToServer(ref method, ref writer);
        }

        internal static GunScript Held(PlayerCamera camera) => camera?.body?.GetItem(camera.body.handSlot)?.GetComponent<GunScript>();
    }

    [HarmonyPatch(typeof(PlayerCamera), nameof(PlayerCamera.GunRack))]
    public static class PlayerCamera_GunRack_MultiplayerPatch
    {
        public static void Postfix(PlayerCamera __instance) => CombatStuff.Request(__instance, NetmsgId.GunRack, CombatStuff.Held(__instance)?.racked ?? false);
    }

    [HarmonyPatch(typeof(PlayerCamera), nameof(PlayerCamera.GunEjectMag))]
    public static class PlayerCamera_GunEjectMag_MultiplayerPatch
    {
        public static void Postfix(PlayerCamera __instance) => CombatStuff.Request(__instance, NetmsgId.GunEjectMag, null);
    }

    [HarmonyPatch(typeof(PlayerCamera), nameof(PlayerCamera.GunToggleSafety))]
    public static class PlayerCamera_GunToggleSafety_MultiplayerPatch
    {
        public static void Postfix(PlayerCamera __instance) => CombatStuff.Request(__instance, NetmsgId.GunToggleSafety, CombatStuff.Held(__instance)?.safe ?? false);
    }
}
