/*
 * Gives an ejected casing item the loaded-casing sprite of the ammo type it came from, chosen by a
 * gun definition id and an ammo index that are saved with the item. The sprite is resolved on
 * attach and in Start, then reapplied every LateUpdate. In multiplayer the server resends the id
 * and index each second to every client except the host, and CasingNetwork.ClientSync attaches the
 * same component on the receiving side.
 */
using CUCoreLib.Helpers;
using System.Collections.Generic;
using LiteNetLib;
using LiteNetLib.Utils;
using Newtonsoft.Json;
using Together;
using UnityEngine;

namespace NewFirearms {
    /// <summary>
    /// Opt-in serialization stores only gunId and ammoIndex; the sprite is rebuilt from them in
    /// Start.
    /// </summary>
    [Saveable, JsonObject(MemberSerialization.OptIn)]
    public sealed class CasingAppearance : MonoBehaviour {
        internal const string MessageId = "NewFirearms_CasingAppearance";
        [JsonProperty("gunId")] public string gunId;
        [JsonProperty("ammoIndex")] public sbyte ammoIndex;

        private Sprite sprite;
        private SpriteRenderer spriteRenderer;

        internal static void Attach(GameObject casing, string definitionId, sbyte index) {
            if (!casing.TryGetComponent(out CasingAppearance appearance)) appearance = casing.AddComponent<CasingAppearance>();
            appearance.gunId = definitionId;
            appearance.ammoIndex = index;
            appearance.ResolveSprite();
        }

        private void Start() {
            ResolveSprite();
            if (Plugin.MultiplayerActive) StartSync();
        }

        private void ResolveSprite() {
            sprite = null;
            // An unknown id or an index outside the definition's ammo types leaves sprite null,
            // and nothing is changed.
            if (!string.IsNullOrEmpty(gunId) && Plugin.GunDefinitions.TryGetValue(gunId, out GunJson definition) && ammoIndex >= 0 && ammoIndex < definition.ammoTypes.Count)
                sprite = definition.ammoTypes[ammoIndex].loadedCasingSprite;
            spriteRenderer = GetComponent<SpriteRenderer>();
            if (sprite != null) {
                CUCoreUtils.SetItemSprite(GetComponent<Item>(), sprite);
                ApplySprite();
            }
        }

        private void LateUpdate() {
            // Reapplied every frame so the casing keeps this sprite even if the renderer's sprite
            // is changed elsewhere.
            ApplySprite();
        }

        private void ApplySprite() {
            if (sprite != null && spriteRenderer != null && spriteRenderer.sprite != sprite) spriteRenderer.sprite = sprite;
        }

        private void StartSync() {
            if (Plugin.MultiplayerActive && Net.IsServer) InvokeRepeating("Sync", .1f, 1f);
        }

        private void Sync() {
            if (!Plugin.MultiplayerActive || !Net.IsServer || string.IsNullOrEmpty(gunId) || !TryGetComponent(out SyncInfoGameObjectTracker tracker) || !tracker.isVisible) return;
            NetDataWriter writer = Multiplayer.CreateNamedWriter(MessageId);
            // Field order here must match the reads in ClientSync: a ushort sync id, then a
            // string, then an sbyte.
            writer.Put((ushort)tracker.syncId);
            writer.Put(gunId);
            writer.Put(ammoIndex);
            DeliveryMethod delivery = DeliveryMethod.ReliableUnordered;
            IEnumerable<knetid> recipients = ServerMain.AllClientIdsExceptHost;
            Net.Server_SendToClients(ref delivery, ref writer, ref recipients);
        }
    }

    internal static class CasingNetwork {
        internal static void ClientSync(NetDataReader reader) {
            reader.Get(out ushort syncId); string definitionId = reader.GetString(); reader.Get(out sbyte index);
            // Ignored unless the synced item is found and has the id 'casing'.
            if (ItemSync.TryGetItem(new knetid(syncId), out _, out Item item) && item != null && item.id == "casing")
                CasingAppearance.Attach(item.gameObject, definitionId, index);
        }
    }
}
