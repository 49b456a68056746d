using System;
using System.Collections.Generic;
using System.Linq;
using CUCoreLib.Helpers;
using GunMinigame;
using HarmonyLib;
using LiteNetLib.Utils;
using Newtonsoft.Json;
using Together;
using UnityEngine;

namespace NewFirearms
{
    /// <summary>
    /// A gun of this mod. rounds[0] is the chamber (an ammoTypes index, -1 a jammed round, -2
    /// empty); the later entries are the reserve: the inserted magazine's rounds, or the tube,
    /// barrels or cylinder, with the next round to feed first and empty slots last.
    /// </summary>
    [Saveable, JsonObject(MemberSerialization.OptIn)]
    public sealed class RshGun : RshComponent, IMinigameGun
    {
        internal const string SyncMessageId = "NewFirearms_GunSync";
        internal const string ActionMessageId = "NewFirearms_GunAction";
        internal const string ShootMessageId = "NewFirearms_GunShoot";
        internal const string EjectionMessageId = "NewFirearms_GunEjection";
        internal const sbyte Jammed = -1;
        internal const sbyte Empty = -2;

        /// <summary>
        /// Locale keys of the client actions, indexed by the action code GunNetwork receives.
        /// </summary>
        internal static readonly string[] ACTIONS_NAME =
        {
            "newfirearms.action.shoot", "newfirearms.action.rack", "newfirearms.action.loadRound", "newfirearms.action.removeMag",
            "newfirearms.action.toggleFireMode", "newfirearms.action.releaseTrigger", "newfirearms.action.clearJam",
            "newfirearms.action.toggleFlashlight", "newfirearms.action.shotState", "newfirearms.action.toggleLaser"
        };

        private static readonly Dictionary<(Texture2D, Texture2D, float), Sprite> sprites = new Dictionary<(Texture2D, Texture2D, float), Sprite>();

        public GunJson prop;
        [JsonProperty("rounds")] public List<sbyte> rounds;
        [JsonProperty("mag")] public string mag = "";
        [JsonProperty("racked")] public bool racked;
        [JsonProperty("fireMode")] public byte fireMode;
        [JsonProperty("chamberSpentAmmo")] public sbyte ChamberSpentAmmo = -1;
        [JsonProperty("magazineBatteries")] public List<BatteryCell> magazineBatteries = new List<BatteryCell>();
        [JsonProperty("flashlight")] public bool FlashlightEnabled;
        [JsonProperty("laser")] public bool laserEnabled;
        [JsonProperty("roundsSinceJam")] private ushort roundsSinceJam;
        // Rack half-strokes made on a jammed gun; a full stroke (two halves) clears the jam.
        [JsonProperty("jamHalfPeriod")] private sbyte jamHalfPeriod = -1;

        public float gasTime;
        public bool triggerPressed;
        public bool needsRetraction;
        public Vector2 TetherPosition;
        public Transform TetherTarget;
        private LineRenderer tetherLine;
        private int burstLeft;
        private Body lastShooter;
        private Vector2? remoteShotPosition;
        private uint snapshot, lastSnapshot;
        private bool jamCleared, rackRequested, laserShared;
        private Body nativeEchoBody;
        private float nativeEchoUntil, nextClientShotState;

        /// <summary>
        /// Raised with each magazine item the gun lets go of.
        /// </summary>
        public event Action<GameObject> MagazineCreated;

        public bool IsJammed => rounds != null && rounds.Count > 0 && rounds[0] == Jammed;
        protected override string ActionMessageName => ActionMessageId;
        protected override float SyncRate => Plugin.sett.gunSyncRate;
        protected override void PeriodicSync() => SyncIfHost();

        private void Start()
        {
            if (prop == null && !Plugin.GunDefinitions.TryGetValue(it.id, out prop))
            {
                Debug.LogError("[NewFirearms] No gun definition for '" + it.id + "'.");
                enabled = false;
                return;
            }
            if (!existed)
            {
                rounds = Enumerable.Repeat(Empty, Mathf.Max(1, prop.internalCapacity)).ToList();
                mag = "";
                fireMode = prop.fireModes[0];
                existed = true;
                if (TryGetComponent(out GuardPistolContents contents))
                {
                    GuardPistolContents.Apply(this, contents.Ammo);
                    Destroy(contents);
                }
            }
            if (prop.hasLaser && GetComponent<LaserPointer>() == null) gameObject.AddComponent<LaserPointer>();
            ApplyLaserState(laserEnabled);
            VanillaGunProxy.Attach(this);
            UpdateSprite();
            SyncIfHost();
        }

        protected override void Update()
        {
            base.Update();
            if (prop == null || rounds == null) return;
            gasTime = Mathf.Max(0f, gasTime - Time.deltaTime);
            Body holder = Holder();
            bool localHolder = holder != null && PlayerCamera.main != null && holder == PlayerCamera.main.body;
            if (localHolder && triggerPressed && !Input.GetKey(KeyBinds.GetBind("attack"))) ReleaseTrigger();
            if (laserEnabled != laserShared)
            {
                laserShared = laserEnabled;
                if (!RequestHost(9, writer => writer.Put(laserEnabled))) SyncIfHost();
            }
            if (IsClient())
            {
                // A held trigger on full auto keeps telling the host where the gun is.
                if (localHolder && triggerPressed && fireMode == FireModes.FullAuto && Time.time >= nextClientShotState)
                {
                    nextClientShotState = Time.time + prop.desiredGasTime;
                    RequestHost(8, writer => writer.Put(BarrelPosition()));
                }
                return;
            }
            if (gasTime > 0f || lastShooter == null) return;
            if (burstLeft > 0)
            {
                burstLeft--;
                Discharge(lastShooter, remoteShotPosition);
            }
            else if (triggerPressed && fireMode == FireModes.FullAuto)
                Discharge(lastShooter, remoteShotPosition);
        }

        private void LateUpdate()
        {
            if (!needsRetraction)
            {
                if (tetherLine != null) tetherLine.enabled = false;
                return;
            }
            if (tetherLine == null)
            {
                tetherLine = new GameObject("Tether").AddComponent<LineRenderer>();
                tetherLine.transform.SetParent(transform, false);
                tetherLine.positionCount = 2;
                tetherLine.startWidth = tetherLine.endWidth = 0.05f;
            }
            tetherLine.enabled = true;
            tetherLine.SetPosition(0, BarrelPosition());
            tetherLine.SetPosition(1, TetherTarget != null ? (Vector2)TetherTarget.position : TetherPosition);
        }

        private Body Holder() => transform.parent != null && transform.parent.TryGetComponent(out InventorySlot slot) ? slot.body : null;

        private Vector2 BarrelPosition() => transform.position + transform.up * prop.barrelOffset;

        private void Play(AudioClip clip) => Sound.Play(clip, transform.position, PlayerCamera.main != null && PlayerCamera.main.body != null && PlayerCamera.main.body.HoldingItem(it));

        private float BatteryCharge() => BatteryCells.Charge(magazineBatteries);

        /// <summary>
        /// The trigger does something: not on safe, the slide forward, no tether to retract and
        /// the action done cycling.
        /// </summary>
        private bool CanTrigger() => prop != null && rounds != null && fireMode != FireModes.Safe && !racked && !needsRetraction && gasTime <= 0f;

        /// <summary>
        /// True when a shot would fire now.
        /// </summary>
        public bool IsReady()
        {
            if (!CanTrigger()) return false;
            return prop.feedType == FeedKind.Battery
                ? !string.IsNullOrEmpty(mag) && BatteryCharge() + .000001f >= prop.batteryDrainPerShot
                : rounds[0] >= 0;
        }

        /// <summary>
        /// The minigame aims a gun that is open in it, so the body's own aiming stays vanilla.
        /// </summary>
        internal static bool IsPiggybackAiming(Body body)
        {
            MinigameManager minigame = MinigameManager.instance;
            return minigame != null && minigame.active && minigame.gun is RshGun gun && body.HoldingItem(gun.it);
        }

        public void Shoot(Body shooter, Vector2? clientPosition = null, bool overrideCartridge = false)
        {
            if (prop == null || shooter == null) return;
            triggerPressed = true;
            if (RequestHost(0, writer =>
            {
                writer.Put(BarrelPosition());
                writer.Put(overrideCartridge);
            })) return;
            lastShooter = shooter;
            remoteShotPosition = clientPosition;
            if (Discharge(shooter, clientPosition) && fireMode == FireModes.ThreeRoundBurst) burstLeft = 2;
            if (overrideCartridge) SyncIfHost();
        }

        /// <summary>
        /// A client's trigger is still held: later automatic shots start from where it sees the gun.
        /// </summary>
        public void UpdateClientShotState(Body shooter, Vector2? clientPosition, bool overrideCartridge)
        {
            lastShooter = shooter;
            remoteShotPosition = clientPosition;
            if (overrideCartridge) SyncIfHost();
        }

        /// <summary>
        /// A native client fired this gun through its GunScript proxy; native guns have no held
        /// trigger, so it is one round.
        /// </summary>
        internal void ShootNativeRound(Body shooter)
        {
            triggerPressed = false;
            burstLeft = 0;
            Discharge(shooter, null);
        }

        /// <summary>
        /// Fires one round if the gun can: at a limb when one is given (the shooter's own, for
        /// self-harm), otherwise along the gun's facing. Returns whether it fired.
        /// </summary>
        internal bool Discharge(Body shooter, Vector2? origin, Limb target = null)
        {
            if (!CanTrigger()) return false;
            sbyte index = 0;
            if (prop.feedType == FeedKind.Battery)
            {
                if (!IsReady()) return Click(prop.unshootAudio, 2);
                BatteryCells.Drain(magazineBatteries, prop.batteryDrainPerShot);
            }
            else
            {
                index = rounds[0];
                if (index == Jammed) return Click(prop.jamAudio, 3);
                if (index < 0) return Click(prop.unshootAudio, 2);
            }
            AmmoInfo ammo = prop.ammoTypes[index];
            gasTime = prop.desiredGasTime;
            it.condition = Mathf.Max(0f, it.condition - ammo.conditionLoss);
            Fire(shooter, ammo, origin ?? BarrelPosition(), target);
            CycleAfterShot(index, ammo);
            UpdateSprite();
            SyncIfHost();
            return true;
        }

        /// <summary>
        /// A pull that fires nothing: the click or jam sound once, and the trigger press and the
        /// rest of a burst end.
        /// </summary>
        private bool Click(AudioClip clip, byte action)
        {
            triggerPressed = false;
            burstLeft = 0;
            Play(clip);
            SyncIfHost(action);
            return false;
        }

        private void Fire(Body shooter, AmmoInfo ammo, Vector2 origin, Limb target)
        {
            float facing = shooter != null && !shooter.isRight ? -1f : 1f;
            Vector2 direction = (Vector2)transform.right * facing;
            Play(prop.shootAudio);
            ShootVisuals visuals = new ShootVisuals { start = origin, ends = new List<Vector2>(), hitNumbers = new List<float>(), knockbacks = new List<Vector2>() };
            if (target != null)
                for (int pellet = 0; pellet < Mathf.Max(1, ammo.pellets); pellet++)
                {
                    ShootManager.InduceDamage(target, ammo.playerDamage);
                    visuals.ends.Add(target.transform.position);
                    visuals.hitNumbers.Add(1f);
                    visuals.knockbacks.Add(Vector2.zero);
                }
            else if (ammo.explosionParams != null)
                ExplosiveProjectile.Launch(ammo, origin, direction, shooter, prop.needRetract ? this : null);
            else
                for (int pellet = 0; pellet < Mathf.Max(1, ammo.pellets); pellet++)
                    ShootManager.CastPellet(ammo, origin, direction, shooter, visuals);

            float recoil = ammo.knockback / 10f;
            if (shooter != null)
            {
                if (shooter.rb != null) shooter.rb.velocity -= direction * recoil;
                shooter.lastTimeStepVelocity -= direction * recoil;
                if (shooter.armsAnimator != null) shooter.armsAnimator.SetFloat("gunangle", shooter.armsAnimator.GetFloat("gunangle") + ammo.muzzleRise * 8);
                if (ammo.ragdollRecoil) shooter.Ragdoll();
                if (!NativeGameFeatures.HasHearingProtection(shooter)) shooter.hearingDamage += ammo.loudness / 100f;
                NativeGameFeatures.UnlockFiringAchievement(shooter);
                if (GunMinigame.Plugin.useMinigame && PlayerCamera.main != null && shooter == PlayerCamera.main.body)
                    MinigameManager.GetOrAddInstance().AddRecoil(recoil, ammo.muzzleRise);
            }
            // Creatures within earshot turn toward the noise.
            foreach (Collider2D heard in Physics2D.OverlapCircleAll(transform.position, ammo.loudness, LayerMask.GetMask("Descriptor")))
                if (heard.TryGetComponent(out SpiderHandler spider)) spider.aggro = 1f;

            if (!Plugin.MultiplayerActive || !Plugin.IsDedicated()) ShootManager.DrawVisuals(visuals);
            if (!Plugin.MultiplayerActive || !Plugin.IsHost()) return;
            NetDataWriter writer = CreateWriter(ShootMessageId, true);
            if (writer == null) return;
            writer.Put(recoil);
            writer.Put(ammo.muzzleRise);
            writer.Put(ammo.ragdollRecoil);
            visuals.Serialize(writer);
            SendToClients(writer, LiteNetLib.DeliveryMethod.ReliableUnordered);
            VanillaClientNetwork.RelayShot(this, shooter, origin);
        }

        private static float JamChance(float condition) => Mathf.Clamp01(0.8f - condition) * 0.1f;

        /// <summary>
        /// After a shot: self-loading guns eject and chamber the next round (or jam); manual
        /// actions keep the spent round in the chamber until racked; barrels and cylinders keep
        /// the last spent round and bring the next one up.
        /// </summary>
        private void CycleAfterShot(sbyte index, AmmoInfo ammo)
        {
            if (prop.feedType == FeedKind.Battery) return;
            roundsSinceJam++;
            sbyte spent = ammo.caseless ? (sbyte)-1 : index;
            if (fireMode == FireModes.Manual)
            {
                rounds[0] = Empty;
                ChamberSpentAmmo = spent;
                return;
            }
            if (prop.feedType is FeedKind.Barrel or FeedKind.Revolver)
            {
                if (ChamberSpentAmmo >= 0) EjectCasing(ChamberSpentAmmo);
                ChamberSpentAmmo = spent;
                rounds[0] = Empty;
                ChamberNext();
                return;
            }
            if (UnityEngine.Random.value < JamChance(it.condition))
            {
                rounds[0] = Jammed;
                ChamberSpentAmmo = spent;
                roundsSinceJam = 0;
                jamHalfPeriod = 0;
                Play(prop.jamAudio);
                return;
            }
            if (spent >= 0) EjectCasing(spent);
            rounds[0] = Empty;
            ChamberNext();
        }

        private void ChamberNext()
        {
            if (rounds[0] != Empty) return;
            int next = rounds.FindIndex(1, round => round >= 0);
            if (next < 0) return;
            rounds[0] = rounds[next];
            rounds.RemoveAt(next);
            rounds.Add(Empty);
        }

        private void EjectCasing(sbyte index)
        {
            GameObject casing = Utils.Create("casing", transform.position);
            if (casing == null) return;
            CasingAppearance.Attach(casing, it.id, index);
            Vector2 direction = ((Vector2)transform.up - (Vector2)transform.right * 0.5f).normalized;
            casing.GetComponent<Rigidbody2D>().velocity = direction * 3f;
            if (!Plugin.MultiplayerActive || !Plugin.IsHost()) return;
            NetDataWriter writer = CreateWriter(EjectionMessageId, true);
            if (writer == null) return;
            writer.Put((sbyte)(direction.x * 100f));
            writer.Put((sbyte)(direction.y * 100f));
            SendToClients(writer, LiteNetLib.DeliveryMethod.Unreliable);
        }

        private void EjectLiveRound(sbyte index)
        {
            GameObject round = Utils.Create(prop.ammoTypes[index].round, transform.position);
            if (round != null && Holder() is Body holder) holder.AutoPickUpItem(round.GetComponent<Item>());
        }

        /// <summary>
        /// A client's view of an ejected casing flying off.
        /// </summary>
        public void ShowEjectionVisual(sbyte dirX, sbyte dirY)
        {
            GameObject visual = new GameObject("EjectionVisual");
            visual.transform.position = transform.position;
            visual.AddComponent<SpriteRenderer>().sprite = prop.bulletsSprites != null && prop.bulletsSprites.Length > 1 ? prop.bulletsSprites[1] : null;
            visual.AddComponent<Rigidbody2D>().velocity = new Vector2(dirX, dirY) * 0.03f;
            Destroy(visual, 1f);
        }

        /// <summary>
        /// Racks (slide back: whatever is in the chamber comes out) or unracks (slide forward: the
        /// next round is chambered). A gun waiting on a tether retracts it instead; on a jammed gun
        /// a full stroke clears the jam.
        /// </summary>
        public void Rack(bool sync, Body body)
        {
            if (prop == null || rounds == null) return;
            if (IsClient())
            {
                if (!rackRequested) rackRequested = RequestHost(1, writer => writer.Put(!racked));
                return;
            }
            if (needsRetraction)
            {
                Retract();
                if (sync) SyncIfHost(6);
                return;
            }
            if (prop.feedType == FeedKind.Battery) return;
            if (IsJammed && ++jamHalfPeriod >= 2)
            {
                racked = false;
                ClearJam();
                return;
            }
            racked = !racked;
            if (racked && !IsJammed)
            {
                if (rounds[0] >= 0) EjectLiveRound(rounds[0]);
                rounds[0] = Empty;
                if (ChamberSpentAmmo >= 0) EjectCasing(ChamberSpentAmmo);
                ChamberSpentAmmo = -1;
            }
            else if (!racked) ChamberNext();
            Play(racked ? prop.rackAudio : prop.unrackAudio);
            UpdateSprite();
            if (sync) SyncIfHost(5);
        }

        private void Retract()
        {
            BatteryCells.Drain(magazineBatteries, prop.batteryDrainPerRetract);
            ApplyTetherState(false, Vector2.zero);
            Play(prop.rackAudio);
        }

        public void ClearJam()
        {
            if (!IsJammed || RequestHost(6)) return;
            rounds[0] = Empty;
            if (ChamberSpentAmmo >= 0) EjectCasing(ChamberSpentAmmo);
            ChamberSpentAmmo = -1;
            jamHalfPeriod = -1;
            jamCleared = true;
            if (!racked) ChamberNext();
            Play(prop.rackAudio);
            UpdateSprite();
            SyncIfHost(6);
        }

        public void RemoveMag(Body body)
        {
            if (prop == null || string.IsNullOrEmpty(mag) || RequestHost(3)) return;
            GameObject dropped = Utils.Create(mag, transform.position);
            if (dropped == null) return;
            if (dropped.TryGetComponent(out RshMag magazine) && Plugin.MagazineDefinitions.TryGetValue(mag, out MagJson definition))
            {
                magazine.prop = definition;
                magazine.rounds = rounds.Skip(1).Select(round => round < 0 ? Empty : (sbyte)definition.ammoTypes.IndexOf(prop.ammoTypes[round].round)).ToList();
                magazine.batteries = BatteryCells.Copy(magazineBatteries);
                magazine.existed = true;
                magazine.UpdateSprite();
                magazine.UpdateBatteryCondition();
            }
            rounds.RemoveRange(1, rounds.Count - 1);
            mag = "";
            magazineBatteries = new List<BatteryCell>();
            Play(prop.removeMagAudio);
            UpdateSprite();
            MagazineCreated?.Invoke(dropped);
            if (body != null) body.AutoPickUpItem(dropped.GetComponent<Item>());
            SyncIfHost(1);
            if (magazine != null) magazine.SyncIfHost(0, true);
        }

        public bool CanFitMag(MagJson magazine) =>
            magazine != null && prop.feedType is FeedKind.Magazine or FeedKind.Battery &&
            (magazine.type == MagazineKind.Battery) == (prop.feedType == FeedKind.Battery) &&
            prop.magazineType != null && magazine.magazineType != null && prop.magazineType.Intersect(magazine.magazineType).Any();

        /// <summary>
        /// Loads what was dragged onto the gun: a fitting magazine, or a listed loose round. Returns
        /// whether it was taken (on a client: whether the host was asked).
        /// </summary>
        public bool DragOnto(Item other)
        {
            if (prop == null || rounds == null || other == null || other == it) return false;
            if (other.TryGetComponent(out RshMag magazine))
            {
                if (!string.IsNullOrEmpty(mag) || !magazine.existed || !CanFitMag(magazine.prop)) return false;
                if (RequestHostIfClient(2, other)) return true;
                mag = other.id;
                rounds.RemoveRange(1, rounds.Count - 1);
                rounds.AddRange(magazine.rounds.Select(round => round < 0 ? Empty : (sbyte)prop.ammoTypes.FindIndex(ammo => ammo.round == magazine.prop.ammoTypes[round])));
                magazineBatteries = BatteryCells.Copy(magazine.batteries);
                other.gameObject.SetActive(false);
                Destroy(other.gameObject);
                Play(prop.loadMagAudio);
                UpdateSprite();
                SyncIfHost();
                return true;
            }
            int index = prop.feedType == FeedKind.Battery ? -1 : prop.ammoTypes.FindIndex(ammo => ammo.round == other.id);
            if (index < 0 || FreeSlot() < 0) return false;
            if (RequestHostIfClient(2, other)) return true;
            int slot = FreeSlot();
            if (slot > 0 && prop.feedType == FeedKind.Tube)
            {
                // The tube is loaded from the front: the new round feeds first.
                rounds.RemoveAt(rounds.LastIndexOf(Empty));
                rounds.Insert(1, (sbyte)index);
            }
            else rounds[slot] = (sbyte)index;
            other.gameObject.SetActive(false);
            Destroy(other.gameObject);
            Play(prop.loadRoundAudio);
            SyncIfHost(4);
            return true;
        }

        /// <summary>
        /// Where a loose round goes: a magazine-fed gun takes one only into its chamber, a tube
        /// fills before the chamber, barrels and cylinders take the first empty slot.
        /// </summary>
        private int FreeSlot()
        {
            if (prop.feedType == FeedKind.Magazine) return rounds[0] == Empty ? 0 : -1;
            if (prop.feedType == FeedKind.Tube)
                return rounds.Skip(1).Contains(Empty) ? 1 : rounds[0] == Empty ? 0 : -1;
            return rounds.IndexOf(Empty);
        }

        public void ToggleFireMode()
        {
            if (prop == null || prop.fireModes.Count == 0 || RequestHost(4)) return;
            fireMode = prop.fireModes[(prop.fireModes.IndexOf(fireMode) + 1) % prop.fireModes.Count];
            triggerPressed = false;
            burstLeft = 0;
            Play(prop.toggleFireModeAudio);
            UpdateSprite();
            SyncIfHost();
        }

        public void ReleaseTrigger()
        {
            triggerPressed = false;
            RequestHost(5);
        }

        public bool HasFlashlight() => prop != null && prop.hasFlashlight;

        public void ToggleFlashlight()
        {
            if (!HasFlashlight() || RequestHost(7)) return;
            FlashlightEnabled = !FlashlightEnabled;
            Sound.Play("flashlighttoggle", transform.position);
            SyncIfHost(7);
        }

        public void SetLaserEnabled(bool on)
        {
            ApplyLaserState(on);
            SyncIfHost();
        }

        public void ApplyLaserState(bool on)
        {
            LaserPointer laser = GetComponent<LaserPointer>();
            if (laser != null) laser.enabled = on;
            laserEnabled = laserShared = on && laser != null;
        }

        public void SetBatteryState(List<BatteryCell> cells) => magazineBatteries = cells;

        internal void AttachTether(Transform projectile, Vector2 position) => ApplyTetherState(true, position, projectile);

        /// <summary>
        /// Sets the tether: off, or to a point that follows a target or sits on a world block (the
        /// block only anchors the point, which TetherPosition holds).
        /// </summary>
        public void ApplyTetherState(bool attached, Vector2 position, Transform target = null, Vector2Int? block = null)
        {
            needsRetraction = attached;
            TetherPosition = position;
            TetherTarget = attached ? target : null;
        }

        public void GetJamState(out byte kind, out ushort rounds, out sbyte halfPeriod)
        {
            kind = (byte)(IsJammed ? 1 : 0);
            rounds = roundsSinceJam;
            halfPeriod = jamHalfPeriod;
        }

        public void ApplyJamState(byte kind, ushort rounds, sbyte halfPeriod)
        {
            roundsSinceJam = rounds;
            jamHalfPeriod = halfPeriod;
            if (kind != 0 && this.rounds.Count > 0) this.rounds[0] = Jammed;
        }

        /// <summary>
        /// Snapshots come numbered from the host; one that is not newer than the last is dropped.
        /// </summary>
        public bool AcceptSnapshot(uint number)
        {
            if (lastSnapshot != 0 && number <= lastSnapshot) return false;
            lastSnapshot = number;
            return true;
        }

        /// <summary>
        /// The host's answer ends a client's pending rack request, so the next one can be sent.
        /// </summary>
        public void ObserveRackSnapshot(bool hostRacked) => rackRequested = false;

        /// <summary>
        /// A native client's GunScript echoes a rack request right after its shot; the next rack
        /// request of that body within half a second is that echo.
        /// </summary>
        internal void RecordNativeRackEcho(Body body)
        {
            nativeEchoBody = body;
            nativeEchoUntil = Time.unscaledTime + 0.5f;
        }

        internal bool ConsumeNativeRackEcho(Body body)
        {
            if (nativeEchoBody == null || nativeEchoBody != body || Time.unscaledTime > nativeEchoUntil) return false;
            nativeEchoBody = null;
            return true;
        }

        /// <summary>
        /// The item's sprite: normal or racked, with the inserted magazine's texture on top.
        /// </summary>
        public void UpdateSprite()
        {
            if (prop == null || it == null) return;
            Texture2D body = racked && prop.feedType != FeedKind.Battery ? prop.rackedTexture : prop.normalTexture;
            Texture2D magazine = !string.IsNullOrEmpty(mag) && prop.magazineTextures != null && prop.magazineTextures.TryGetValue(mag, out Texture2D texture) ? texture : null;
            if (body == null) return;
            if (!sprites.TryGetValue((body, magazine, prop.ppu), out Sprite sprite))
                sprites[(body, magazine, prop.ppu)] = sprite = ItemLoader.TextureToSprite(magazine == null ? body : Plugin.CombineTextures(new List<Texture2D> { body, magazine }), prop.ppu);
            CUCoreUtils.SetItemSprite(it, sprite);
        }

        /// <summary>
        /// Opens the gun in the minigame where it has one and the minigame is on; otherwise racks.
        /// </summary>
        public void OnInventoryUse()
        {
            if (prop == null) return;
            if (GunMinigame.Plugin.useMinigame && prop.minigame != null)
                MinigameManager.GetOrAddInstance().Show(prop.minigame, this, GetComponent<LaserPointer>());
            else
                Rack(true, Holder());
        }

        /// <summary>
        /// Takes a reloaded definition and keeps the state; a fire mode the new definition lacks
        /// falls back to its first.
        /// </summary>
        internal void ApplyReimport(GunJson next)
        {
            prop = next;
            if (!next.fireModes.Contains(fireMode)) fireMode = next.fireModes[0];
            VanillaGunProxy.Attach(this);
            UpdateSprite();
        }

        /// <summary>
        /// Sends the gun's whole state to the clients, field for field as GunNetwork.ClientSync
        /// reads it. The action names the sound the clients play.
        /// </summary>
        internal void SyncIfHost(byte action = 0)
        {
            if (!Plugin.MultiplayerActive || !Plugin.IsHost() || !existed || prop == null) return;
            NetDataWriter writer = CreateWriter(SyncMessageId, true);
            if (writer == null) return;
            writer.Put(++snapshot);
            writer.Put(fireMode);
            writer.Put(racked);
            writer.Put(!string.IsNullOrEmpty(mag));
            if (!string.IsNullOrEmpty(mag)) writer.Put(mag);
            writer.Put((ushort)rounds.Count);
            foreach (sbyte round in rounds) writer.Put(round);
            writer.Put((byte)(action | (jamCleared ? 0x80 : 0)));
            jamCleared = false;
            GunNetwork.WriteJamState(this, writer);
            BatteryNetwork.Write(writer, magazineBatteries);
            GunNetwork.WriteTetherState(this, writer);
            writer.Put(FlashlightEnabled);
            writer.Put(ChamberSpentAmmo);
            writer.Put(laserEnabled);
            SendToClients(writer);
        }

        void IMinigameGun.MinigameRack(bool toRacked)
        {
            if (racked != toRacked || needsRetraction || IsJammed) Rack(true, Holder());
        }

        void IMinigameGun.MinigameRemoveMag() => RemoveMag(Holder());
        void IMinigameGun.MinigameToggleFireMode() => ToggleFireMode();
        void IMinigameGun.MinigameClearJam() => ClearJam();
        void IMinigameGun.MinigameToggleFlashlight() => ToggleFlashlight();

        void IMinigameGun.MinigameTrigger(bool pressed)
        {
            if (!pressed) ReleaseTrigger();
            else if (Holder() is Body holder) Shoot(holder);
        }
    }

    /// <summary>
    /// The player's rack, eject and safety keys rack, drop the magazine of and switch the fire mode
    /// of a held gun of this mod.
    /// </summary>
    [HarmonyPatch(typeof(PlayerCamera))]
    internal static class PlayerCameraGunKeysPatch
    {
        private static bool Held(PlayerCamera camera, Action<RshGun, Body> action)
        {
            Body body = camera.body;
            RshGun gun = body != null && body.GetItem(body.handSlot) is Item item ? item.GetComponent<RshGun>() : null;
            if (gun == null || gun.prop == null) return true;
            action(gun, body);
            return false;
        }

        [HarmonyPrefix, HarmonyPatch(nameof(PlayerCamera.GunRack))]
        private static bool Rack(PlayerCamera __instance) => Held(__instance, (gun, body) => gun.Rack(true, body));

        [HarmonyPrefix, HarmonyPatch(nameof(PlayerCamera.GunEjectMag))]
        private static bool Eject(PlayerCamera __instance) => Held(__instance, (gun, body) => gun.RemoveMag(body));

        [HarmonyPrefix, HarmonyPatch(nameof(PlayerCamera.GunToggleSafety))]
        private static bool Safety(PlayerCamera __instance) => Held(__instance, (gun, body) => gun.ToggleFireMode());
    }
}
