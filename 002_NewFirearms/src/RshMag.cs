using System.Collections.Generic;
using System.Linq;
using CUCoreLib.Helpers;
using LiteNetLib.Utils;
using Newtonsoft.Json;
using UnityEngine;

namespace NewFirearms
{
    /// <summary>
    /// A magazine, ammo box or battery of this mod. rounds holds one entry per slot: an ammoTypes
    /// index of the definition, or -2 for an empty slot; the round that feeds next comes first.
    /// A battery holds cells instead.
    /// </summary>
    [Saveable, JsonObject(MemberSerialization.OptIn)]
    public sealed class RshMag : RshComponent
    {
        internal const string SyncMessageId = "NewFirearms_MagSync";
        internal const string ActionMessageId = "NewFirearms_MagAction";

        /// <summary>
        /// Locale keys of the client actions, indexed by the action code MagazineNetwork receives.
        /// </summary>
        internal static readonly string[] ACTIONS_NAME = { "newfirearms.action.mag.removeRound", "newfirearms.action.mag.loadRound", "newfirearms.action.mag.loadIntoGun" };

        public MagJson prop;
        [JsonProperty("rounds")] public List<sbyte> rounds;
        [JsonProperty("batteries")] public List<BatteryCell> batteries = new List<BatteryCell>();

        protected override string ActionMessageName => ActionMessageId;
        protected override float SyncRate => Plugin.sett.magSyncRate;
        protected override void PeriodicSync() => SyncIfHost(0, true);

        private void Start()
        {
            if (prop == null) LoadDefinition();
            if (prop == null)
            {
                Debug.LogError("[NewFirearms] No magazine definition for '" + it.id + "'.");
                enabled = false;
                return;
            }
            if (!existed)
            {
                rounds = TryGetComponent(out MagazineSpawnContents contents) ? contents.Rounds : Enumerable.Repeat(RshGun.Empty, prop.capacity).ToList();
                if (contents != null) Destroy(contents);
                existed = true;
            }
            UpdateSprite();
            UpdateBatteryCondition();
            VanillaMagazineProxy.Attach(this);
            SyncIfHost();
        }

        internal void LoadDefinition()
        {
            Item item = it != null ? it : GetComponent<Item>();
            if (item != null && Plugin.MagazineDefinitions.TryGetValue(item.id, out MagJson definition)) prop = definition;
        }

        public int TotalRounds() => rounds?.Count(round => round >= 0) ?? 0;

        /// <summary>
        /// Loads amount rounds of one ammo type and leaves the other slots empty.
        /// </summary>
        public void Fill(int ammoIndex, int amount)
        {
            amount = Mathf.Clamp(amount, 0, prop.capacity);
            rounds = Enumerable.Repeat((sbyte)ammoIndex, amount).Concat(Enumerable.Repeat(RshGun.Empty, prop.capacity - amount)).ToList();
            UpdateSprite();
            SyncIfHost();
        }

        /// <summary>
        /// A listed round while a slot is free, or a listed cell while a battery slot is free.
        /// </summary>
        public bool CanAccept(Item item)
        {
            if (prop == null || rounds == null || item == null || item == it || prop.ammoTypes == null || !prop.ammoTypes.Contains(item.id)) return false;
            return prop.type == MagazineKind.Battery ? batteries.Count < prop.capacity : TotalRounds() < prop.capacity;
        }

        public bool DragOnto(Item other)
        {
            if (!CanAccept(other)) return false;
            if (RequestHostIfClient(1, other)) return true;
            if (prop.type == MagazineKind.Battery)
                batteries.Add(new BatteryCell { id = other.id, charge = Mathf.Clamp01(other.condition) });
            else
            {
                // The loaded round goes on top, so it feeds first.
                rounds.RemoveAt(rounds.LastIndexOf(RshGun.Empty));
                rounds.Insert(0, (sbyte)prop.ammoTypes.IndexOf(other.id));
            }
            other.gameObject.SetActive(false);
            Destroy(other.gameObject);
            Sound.Play(prop.loadRoundAudio, transform.position);
            UpdateSprite();
            UpdateBatteryCondition();
            SyncIfHost(1);
            return true;
        }

        /// <summary>
        /// Takes the top round (or the last cell) out as an item and gives it to the body.
        /// </summary>
        public void RemoveRound(Body body)
        {
            if (prop == null || rounds == null) return;
            GameObject taken;
            if (prop.type == MagazineKind.Battery)
            {
                if (batteries.Count == 0) return;
                BatteryCell cell = batteries[batteries.Count - 1];
                batteries.RemoveAt(batteries.Count - 1);
                taken = Utils.Create(cell.id, transform.position);
                if (taken != null) taken.GetComponent<Item>().condition = cell.charge;
            }
            else
            {
                int top = rounds.FindIndex(round => round >= 0);
                if (top < 0) return;
                taken = Utils.Create(prop.ammoTypes[rounds[top]], transform.position);
                rounds.RemoveAt(top);
                rounds.Add(RshGun.Empty);
            }
            if (taken != null && body != null) body.AutoPickUpItem(taken.GetComponent<Item>());
            Sound.Play(prop.unloadRoundAudio, transform.position);
            UpdateSprite();
            UpdateBatteryCondition();
            SyncIfHost(2);
        }

        public void OnInventoryUse(Body body)
        {
            if (!RequestHostIfClient(0, null)) RemoveRound(body);
        }

        /// <summary>
        /// Empty or loaded sprite; a magazine's condition shows how full it is.
        /// </summary>
        public void UpdateSprite()
        {
            if (prop == null || it == null) return;
            bool loaded = prop.type == MagazineKind.Battery ? batteries.Count > 0 : TotalRounds() > 0;
            CUCoreUtils.SetItemSprite(it, loaded && prop.nonEmptySprite != null ? prop.nonEmptySprite : prop.emptySprite);
            if (prop.type != MagazineKind.Battery && prop.capacity > 0) it.condition = TotalRounds() / (float)prop.capacity;
        }

        /// <summary>
        /// A battery's condition shows its charge.
        /// </summary>
        public void UpdateBatteryCondition()
        {
            if (prop != null && it != null && prop.type == MagazineKind.Battery) it.condition = BatteryCells.Condition(batteries, prop.capacity);
        }

        /// <summary>
        /// Sends rounds, action and cells as MagazineNetwork.ClientSync reads them; every call
        /// sends, forced or not.
        /// </summary>
        internal void SyncIfHost(byte action = 0, bool force = false)
        {
            if (!Plugin.MultiplayerActive || !Plugin.IsHost() || !existed || prop == null || rounds == null || rounds.Count == 0) return;
            NetDataWriter writer = CreateWriter(SyncMessageId, true);
            if (writer == null) return;
            writer.Put((ushort)rounds.Count);
            foreach (sbyte round in rounds) writer.Put(round);
            writer.Put(action);
            BatteryNetwork.Write(writer, batteries);
            SendToClients(writer);
        }
    }
}
