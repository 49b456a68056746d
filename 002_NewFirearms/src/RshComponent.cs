using System;
using LiteNetLib;
using LiteNetLib.Utils;
using Newtonsoft.Json;
using Together;
using UnityEngine;

namespace NewFirearms
{
    /// <summary>
    /// What guns and magazines share: their item, whether their state has been set up (by spawning,
    /// a save or the host), the host's periodic sync, and the requests a client sends to the host.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public abstract class RshComponent : MonoBehaviour
    {
        public Item it;
        [JsonProperty("existed")] public bool existed;
        private float nextSync;

        protected abstract string ActionMessageName { get; }
        protected abstract float SyncRate { get; }
        protected abstract void PeriodicSync();

        /// <summary>
        /// A multiplayer client: it asks the host instead of changing state itself.
        /// </summary>
        internal static bool IsClient() => Plugin.MultiplayerActive && !Plugin.IsHost();

        protected virtual void Awake() => it = GetComponent<Item>();

        protected virtual void Update()
        {
            if (!existed || !Plugin.MultiplayerActive || !Plugin.IsHost() || Time.time < nextSync) return;
            nextSync = Time.time + SyncRate;
            PeriodicSync();
        }

        /// <summary>
        /// The multiplayer mod's tracker of this object; the host registers one when asked to.
        /// </summary>
        internal Component GetMpTracker(bool register)
        {
            if (TryGetComponent(out SyncInfoGameObjectTracker tracker)) return tracker;
            return register && Plugin.IsHost() ? NetObjectRegistry.Register(gameObject).go.GetComponent<SyncInfoGameObjectTracker>() : null;
        }

        protected NetDataWriter CreateWriter(string message, bool register)
        {
            if (GetMpTracker(register) is not SyncInfoGameObjectTracker tracker) return null;
            NetDataWriter writer = Multiplayer.CreateNamedWriter(message);
            writer.Put((ushort)tracker.syncId);
            return writer;
        }

        protected static void SendToClients(NetDataWriter writer, DeliveryMethod delivery = DeliveryMethod.ReliableOrdered)
        {
            System.Collections.Generic.IEnumerable<knetid> recipients = ServerMain.AllClientIdsExceptHost;
            Net.Server_SendToClients(ref delivery, ref writer, ref recipients);
        }

        /// <summary>
        /// On a client, sends the action to the host and returns true; elsewhere returns false and
        /// the caller acts itself.
        /// </summary>
        internal bool RequestHostIfClient(byte action, Item other) => RequestHost(action, other == null ? null : writer =>
        {
            SyncInfoGameObjectTracker target = other.GetComponent<SyncInfoGameObjectTracker>();
            writer.Put(target != null ? (ushort)target.syncId : (ushort)0);
        });

        protected bool RequestHost(byte action, Action<NetDataWriter> payload = null)
        {
            if (!IsClient()) return false;
            NetDataWriter writer = CreateWriter(ActionMessageName, false);
            if (writer == null) return true;
            writer.Put(action);
            payload?.Invoke(writer);
            DeliveryMethod delivery = DeliveryMethod.ReliableOrdered;
            Net.Client_SendToServer(ref delivery, ref writer);
            return true;
        }
    }
}
