/*
 * Runs a scripted firearms tutorial as one coroutine chain, followed by an open-ended survival
 * round. The chain covers a staged leg wound and its treatment, equipping two containers, gun
 * handling, target practice with each weapon, three enemy waves, and finally survival until death.
 * Each phase chains the ones after it by yielding nested coroutines. Update runs alongside the
 * chain: it watches the turrets, advances the survival clock and waves, and starts timed ammo
 * resupply. The replenish and supplying flags keep resupply from overlapping a phase that is
 * clearing guns and ammo. Every spawned object goes into one shared list so CleanupCourse can
 * remove it and restore the handler and body flags saved at the start.
 */
using CUExpansionMod.CUScripts;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace NewFirearms
{
    public class FirearmHandlingCourse : TutorialCourse
    {
        /// <summary>
        /// Index into trainee.limbs of the limb the instructor shoots and the trainee must then
        /// treat.
        /// </summary>
        public const int LEFT_PAW = 14;
        /// <summary>
        /// The first entry is the demonstration and lesson gun; target, combat and survival phases
        /// go through all entries in this order.
        /// </summary>
        private static readonly string[] Weapons = { "nf.m1911", "nf.mp5", "nf.saiga" };
        /// <summary>
        /// Enemy type is picked by (i + wave) modulo this length, so consecutive spawns alternate
        /// between entries.
        /// </summary>
        private static readonly string[] EnemyTypes = { "wallbiter", "thornbackyoung" };
        /// <summary>
        /// PlayerPrefs key holding the longest survival time in seconds; FinishSurvival only ever
        /// raises it.
        /// </summary>
        internal const string BestTimeKey = "NewFirearms.FirearmHandling.BestSurvivalSeconds";

        private TutorialHandler handler;
        private Body trainee;
        private FirearmCourseResults results;
        /// <summary>
        /// Objects created or picked up by the course, including magazines a gun creates;
        /// CleanupCourse destroys what is still alive.
        /// </summary>
        private readonly List<GameObject> spawned = new();
        /// <summary>
        /// The medkit and its supplies, destroyed when survival starts so they cannot be used
        /// there.
        /// </summary>
        private readonly List<GameObject> medicine = new();
        /// <summary>
        /// Tracked enemies, oldest first; SpawnWave evicts from the front to stay within sixteen.
        /// </summary>
        private readonly List<BuildingEntity> enemies = new();
        private readonly List<FirearmCourseTarget> targets = new();
        private readonly List<GunJson> supplyWeapons = new();
        /// <summary>
        /// Magazine ids and round ids of every gun that passed WaitForGun; RemoveCourseAmmo uses
        /// them to recognize loose ammunition.
        /// </summary>
        private readonly HashSet<string> ammunitionIds = new();
        /// <summary>
        /// Captured at the start of Sequence and written back in CleanupCourse.
        /// </summary>
        private bool previousForceAlive, previousEscapeCheck, previousForceWalk;
        /// <summary>
        /// replenish allows Update to start resupply; supplying is true while a resupply coroutine
        /// runs, and phases wait for it to clear before removing guns and ammo so nothing is added
        /// after the removal.
        /// </summary>
        private bool initialized, replenish, survival, finished, supplying;
        /// <summary>
        /// survivalSeconds counts unscaled time, nextEnemyWave counts down in scaled time, and
        /// nextSupply is an absolute Time.time deadline.
        /// </summary>
        private float survivalSeconds, nextSupply, nextEnemyWave;
        private int survivalWave;

        public override string LocaleName() => "newfirearms.firearmhandlingcourse";

        /// <summary>
        /// The phase order matters: the containers must be worn before the weapon lesson, because
        /// PutInWearable silently does nothing when a slot is empty.
        /// </summary>
        public override IEnumerator Sequence()
        {
            handler = TutorialCourse.tutorial;
            trainee = TutorialCourse.body;
            // Saved before being overridden so CleanupCourse can restore them even if the course
            // is interrupted.
            previousForceAlive = handler.forcePlayerAlive;
            previousEscapeCheck = handler.checkForEscape;
            previousForceWalk = trainee.forceWalk;
            initialized = true;
            // The trainee is kept alive until survival begins, which allows death.
            handler.forcePlayerAlive = true;
            handler.checkForEscape = false;
            trainee.forceWalk = true;
            trainee.skills.AddExp((int)SkillsType.firearms, 1000f);
            // The results object survives scene loads, so earlier runs may have left one behind;
            // they are removed before a new one is made.
            foreach (var old in UnityEngine.Object.FindObjectsOfType<FirearmCourseResults>())
                UnityEngine.Object.Destroy(old.gameObject);
            results = new GameObject("FirearmCourseResults").AddComponent<FirearmCourseResults>();
            UnityEngine.Object.DontDestroyOnLoad(results.gameObject);

            yield return Say(ModLocale.Course("dialogue.intro"));
            yield return MedicalLesson();
            yield return EquipContainer("fannypack", "torsofront");
            yield return EquipContainer("bandolier", "bandolier");
            yield return WeaponLesson();
            yield return MoveToRange();
            replenish = true;
            yield return TargetPractice();
            yield return CombatPractice();
            yield return BeginSurvival();
        }

        /// <summary>
        /// Speaks and then waits for the speaker, with a timeout of text.Length / 18 + 6 seconds (a
        /// 180-character line gives 16 s). The outer Max never raises it above that, since the
        /// length is never negative. Only unpaused frames count, each capped at 0.2 s so a hitch
        /// does not use up the budget. On timeout the speech is skipped and a warning logged.
        /// </summary>
        private IEnumerator Say(string text)
        {
            handler.Speak(text);
            var remaining = Mathf.Max(6f, text.Length / 18f + 6f);
            // Gives the handler one frame after Speak before finishedTalking is read.
            yield return null;
            while (handler != null && !handler.finishedTalking && remaining > 0f)
            {
                if (!PauseHandler.paused && Time.timeScale > 0f) remaining -= Mathf.Min(Time.unscaledDeltaTime, 0.2f);
                yield return null;
            }
            if (handler != null && !handler.finishedTalking)
            {
                Debug.LogWarning("[NewFirearms] Course speaker did not finish; continuing after the dialogue timeout.");
                handler.speakerTalker.Skip();
            }
        }

        /// <summary>
        /// Yields before the first check, so even zero seconds waits one frame; paused frames and
        /// frame steps over 0.2 s do not count fully.
        /// </summary>
        private static IEnumerator WaitUnpausedSeconds(float seconds)
        {
            while (seconds > 0f)
            {
                yield return null;
                if (!PauseHandler.paused && Time.timeScale > 0f)
                    seconds -= Mathf.Min(Time.unscaledDeltaTime, 0.2f);
            }
        }

        /// <summary>
        /// The instructor brings the first gun, aims it at the leg and plays the shot's sound and
        /// visuals, while damage is applied directly to the limb. The wound is then overwritten
        /// with fixed values so the lesson is the same every run. The lesson ends once all shrapnel
        /// is out and bleeding is below 0.1.
        /// </summary>
        private IEnumerator MedicalLesson()
        {
            yield return FetchInstructorItem(Weapons[0], (Vector2)(trainee.transform.position + Vector3.right * 4f + Vector3.up * 3f));
            var demonstration = handler.lastSpawnedObject;
            yield return WaitForGun(demonstration);
            var gun = demonstration.GetComponent<RshGun>();
            var leg = trainee.limbs[LEFT_PAW];
            // AimInstructorItem would end by itself once the grab changes; it is also stopped
            // explicitly after the hand has moved away.
            var aiming = StartCoroutine(AimInstructorItem(demonstration.transform, leg.transform));
            yield return WaitUnpausedSeconds(1f);
            Sound.Play(gun.prop.shootAudio, demonstration.transform.position);
            ShootManager.DrawVisuals(new ShootVisuals
            {
                start = demonstration.transform.position + demonstration.transform.up * gun.prop.barrelOffset,
                ends = new List<Vector2> { leg.transform.position },
                hitNumbers = new(),
                knockbacks = new()
            });
            ShootManager.InduceDamage(leg, gun.prop.ammoTypes[0].playerDamage);
            // Normalizes whatever the shot did: bone mended, skin at least 60, muscle at least 70,
            // then exactly 15 bleed and 5 shrapnel to treat.
            leg.MendBone();
            leg.skinHealth = Mathf.Max(leg.skinHealth, 60f);
            leg.muscleHealth = Mathf.Max(leg.muscleHealth, 70f);
            leg.bleedAmount = 15f;
            leg.shrapnel = 5;
            yield return WaitUnpausedSeconds(1f);
            handler.handPos = new(10f, 27f);
            yield return new WaitUntil(() => handler.handPos == handler.handPosCurrent);
            StopCoroutine(aiming);
            handler.Ungrab();
            UnityEngine.Object.Destroy(demonstration);
            yield return Say(ModLocale.Course("dialogue.medical"));
            yield return FetchInstructorItem("medkit", trainee.transform.position + Vector3.up * 4f);
            var kit = handler.lastSpawnedObject;
            medicine.Add(kit);
            // Waits one frame before reading the medkit's Container.
            yield return null;
            var container = kit.GetComponent<Container>() ?? throw new InvalidOperationException("[NewFirearms] Course medkit is missing its Container component.");
            // Limits are only raised, never lowered, so the six supplies below fit; clearing
            // tagRestriction lets any of them in, and GiveMedicine throws if one is not parented
            // to the kit.
            container.maxWeight = Mathf.Max(container.maxWeight, 8f);
            container.maxWeightPerItem = Mathf.Max(container.maxWeightPerItem, 3f);
            container.tagRestriction = Array.Empty<string>();
            container.itemsVisible = false;
            foreach (var supply in new[] { "tweezers", "rippeddressing", "bandage", "antisepticmush", "tourniquet", "icepack" })
                GiveMedicine(supply, container);
            yield return WaitUnpausedSeconds(0.5f);
            // Releases the medkit near the trainee once it has been filled.
            handler.Ungrab();
            handler.showHealthPanelHighlight = true;
            yield return new WaitUntil(() => leg.shrapnel == 0 && leg.bleedAmount < 0.1f);
            handler.showHealthPanelHighlight = false;
            yield return Say(ModLocale.Course("dialogue.medicalComplete", WoundView.specimenId));
        }

        /// <summary>
        /// Asks the handler to create the item, then waits until the request is cleared and the
        /// handler holds a freshly spawned item with the requested id. The hand then drops 15 units
        /// before moving to the destination. Each move waits for the current hand position to
        /// exactly equal the target.
        /// </summary>
        private IEnumerator FetchInstructorItem(string id, Vector2 destination)
        {
            handler.objectToCreate = id;
            yield return new WaitUntil(() => string.IsNullOrEmpty(handler.objectToCreate) &&
                handler.lastSpawnedObject != null && handler.grabInfo.Item1 == handler.lastSpawnedObject.transform &&
                handler.lastSpawnedObject.GetComponent<Item>().id == id);
            TrackSpawned(handler.lastSpawnedObject);
            StartCoroutine(FollowInstructorHand(handler.lastSpawnedObject.GetComponent<Item>()));
            handler.handPos.y -= 15f;
            yield return new WaitUntil(() => handler.handPos == handler.handPosCurrent);
            handler.handPos = destination;
            yield return new WaitUntil(() => handler.handPos == handler.handPosCurrent);
        }

        /// <summary>
        /// Pins the item's rigidbody and transform to the hand every frame and keeps its sprite
        /// shown; stops when the item is released or either object is gone.
        /// </summary>
        private IEnumerator FollowInstructorHand(Item item)
        {
            var visual = item.GetComponent<SpriteRenderer>();
            while (handler != null && item != null && handler.grabInfo.Item1 == item.transform)
            {
                item.rb.position = handler.handPosCurrent;
                item.transform.position = handler.handPosCurrent;
                if (visual != null) visual.enabled = true;
                yield return null;
            }
        }

        private IEnumerator AimInstructorItem(Transform item, Transform target)
        {
            while (item != null && target != null && handler.grabInfo.Item1 == item)
            {
                var direction = (Vector2)(target.position - item.position);
                // Atan2 turns the item so its local x axis points at the target; a target straight
                // below gives -90 degrees.
                item.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg);
                yield return null;
            }
        }

        /// <summary>
        /// Does nothing if the slot is already filled; otherwise spawns the container and waits one
        /// frame before wearing it.
        /// </summary>
        private IEnumerator EquipContainer(string id, string slot)
        {
            if (trainee.GetWearableBySlotID(slot) != null) yield break;
            var obj = Spawn(id, trainee.transform.position);
            yield return null;
            trainee.WearWearable(obj.GetComponent<Item>());
        }

        /// <summary>
        /// Waits up to ten scaled seconds for the gun component to report it exists, then throws if
        /// it never does. Because deltaTime is zero while time is stopped, the timeout does not run
        /// down then. Once ready, the gun's own magazines are tracked and its magazine and round
        /// ids are recorded.
        /// </summary>
        private IEnumerator WaitForGun(GameObject obj)
        {
            var timeout = 10f;
            while (obj != null && (obj.GetComponent<RshGun>() is not { existed: true }) && timeout > 0f)
            {
                timeout -= Time.deltaTime;
                yield return null;
            }
            if (obj == null || obj.GetComponent<RshGun>() is not { existed: true })
                throw new InvalidOperationException("[NewFirearms] Course gun failed to initialize through CUCoreLib.");
            var gun = obj.GetComponent<RshGun>();
            gun.MagazineCreated += TrackSpawned;
            ammunitionIds.Add(FindMagazine(gun.prop));
            foreach (var ammo in gun.prop.ammoTypes) ammunitionIds.Add(ammo.round);
        }

        private IEnumerator WeaponLesson()
        {
            var obj = Spawn(Weapons[0], trainee.transform.position);
            yield return WaitForGun(obj);
            var gun = obj.GetComponent<RshGun>();
            // Empties every internal slot, removes the magazine and unracks the gun, so the lesson
            // starts from a fully unloaded weapon.
            gun.rounds = Enumerable.Repeat(RshGun.Empty, gun.prop.internalCapacity).ToList();
            gun.mag = "";
            gun.racked = false;
            gun.UpdateSprite();
            trainee.AutoPickUpItem(obj.GetComponent<Item>());

            yield return Say(ModLocale.Course("dialogue.rack"));
            // Every wait in this lesson also ends if the gun is destroyed, and the lesson then
            // stops early.
            yield return new WaitUntil(() => gun == null || gun.racked);
            if (gun == null) yield break;
            yield return SupplyMagazine(gun.prop, 0);
            yield return Say(ModLocale.Course("dialogue.insert"));
            yield return new WaitUntil(() => gun == null || !string.IsNullOrEmpty(gun.mag));
            if (gun == null) yield break;
            // After insertion the lesson waits for the gun to read as unracked again before
            // prompting the eject.
            yield return new WaitUntil(() => gun == null || !gun.racked);
            if (gun == null) yield break;
            yield return Say(ModLocale.Course("dialogue.eject"));
            yield return new WaitUntil(() => gun == null || string.IsNullOrEmpty(gun.mag));
            if (gun == null) yield break;
            yield return SupplyMagazine(gun.prop, 0);
            yield return Say(ModLocale.Course("dialogue.reinsert"));
            yield return new WaitUntil(() => gun == null || !string.IsNullOrEmpty(gun.mag));
            if (gun == null) yield break;

            // A magazine with zero rounds plus six loose rounds is given; the lesson ends when at
            // least one round is in that magazine.
            var empty = Spawn(FindMagazine(gun.prop), trainee.transform.position + Vector3.right);
            yield return InitializeMagazine(empty, 0);
            PutInWearable(empty.GetComponent<Item>(), "torsofront");
            for (var i = 0; i < 6; ++i) GiveAmmo("9mmround");
            var mag = empty.GetComponent<RshMag>();
            yield return Say(ModLocale.Course("dialogue.looseRound"));
            yield return new WaitUntil(() => mag == null || mag.TotalRounds() > 0);
        }

        /// <summary>
        /// Fades out, then moves the trainee to the range at y = -106 with velocity zeroed and the
        /// camera snapped, so no travel is seen.
        /// </summary>
        private IEnumerator MoveToRange()
        {
            yield return Say(ModLocale.Course("dialogue.range"));
            GlobalDark.main.Darken();
            yield return new WaitUntil(() => !GlobalDark.main.IsDarkening());
            trainee.transform.position = Vector3.down * 106f;
            trainee.rb.velocity = Vector2.zero;
            PlayerCamera.main.transform.position = trainee.transform.position;
            handler.handPos = trainee.transform.position + Vector3.up * 8f;
        }

        /// <summary>
        /// For each weapon, resupply is paused and any running resupply finishes before the
        /// previous gun, ammo and targets are removed. Then the next gun and two full magazines are
        /// given. Because supplyWeapons holds only this gun, resupply serves just it. The loop
        /// advances when every target is destroyed or gone.
        /// </summary>
        private IEnumerator TargetPractice()
        {
            foreach (var id in Weapons)
            {
                replenish = false;
                yield return new WaitUntil(() => !supplying);
                ClearTargets();
                RemoveCourseGuns();
                RemoveCourseAmmo();
                supplyWeapons.Clear();
                var obj = Spawn(id, trainee.transform.position);
                yield return WaitForGun(obj);
                var gun = obj.GetComponent<RshGun>();
                supplyWeapons.Add(gun.prop);
                trainee.AutoPickUpItem(obj.GetComponent<Item>());
                yield return SupplyMagazine(gun.prop, 0);
                yield return SupplyMagazine(gun.prop, 1);
                replenish = true;
                var center = Vector2.down * 106f;
                for (var i = 0; i < 3; ++i)
                    targets.Add(FirearmCourseTarget.Create(FindFloor(center + Vector2.right * (6f + i * 4f)), gun));
                yield return Say(ModLocale.Course("dialogue.targets", gun.prop.fullName));
                yield return new WaitUntil(() => targets.All(target => target == null || target.Destroyed));
            }
            ClearTargets();
        }

        /// <summary>
        /// All three guns are laid out with one full magazine each. Waves of 2, 3 and 4 enemies
        /// follow, and walking is unforced only while a wave is alive. Each cleared wave is
        /// followed by a five-second pause.
        /// </summary>
        private IEnumerator CombatPractice()
        {
            replenish = false;
            yield return new WaitUntil(() => !supplying);
            supplyWeapons.Clear();
            RemoveCourseGuns();
            RemoveCourseAmmo();
            foreach (var id in Weapons)
            {
                var obj = Spawn(id, trainee.transform.position + Vector3.right * 2f);
                yield return WaitForGun(obj);
                var gun = obj.GetComponent<RshGun>();
                supplyWeapons.Add(gun.prop);
                yield return SupplyMagazine(gun.prop, 0);
            }
            replenish = true;
            yield return Say(ModLocale.Course("dialogue.combat"));
            for (var wave = 0; wave < 3; ++wave)
            {
                Debug.Log($"[NewFirearms] Course practice wave {wave + 1}/3 starting.");
                trainee.forceWalk = false;
                SpawnWave(2 + wave, wave);
                yield return new WaitUntil(() => LivingEnemies() == 0);
                trainee.forceWalk = true;
                Debug.Log($"[NewFirearms] Course practice wave {wave + 1}/3 cleared.");
                yield return Say(ModLocale.Course("dialogue.waveCleared", wave + 1));
                yield return WaitUnpausedSeconds(5f);
            }
        }

        /// <summary>
        /// Clears practice gear and enemies, re-centers the trainee, then gives each gun eight full
        /// magazines and 60 rounds of its first ammo type. Medical items are removed and health is
        /// restored, and death is allowed again. replenish stays false from here on, so supplies
        /// during survival are finite.
        /// </summary>
        private IEnumerator BeginSurvival()
        {
            replenish = false;
            supplyWeapons.Clear();
            yield return new WaitUntil(() => !supplying);
            RemoveCourseGuns();
            RemoveCourseAmmo();
            ClearEnemies();

            yield return Say(ModLocale.Course("dialogue.survival"));
            trainee.transform.position = Vector3.down * 106f;
            trainee.rb.velocity = Vector2.zero;
            PlayerCamera.main.transform.position = trainee.transform.position;
            foreach (var id in Weapons)
            {
                var obj = Spawn(id, trainee.transform.position + Vector3.right * UnityEngine.Random.Range(-2f, 2f));
                yield return WaitForGun(obj);
                var prop = obj.GetComponent<RshGun>().prop;
                // Magazine offsets 0 to 7 wrap through four positions, from one to four units
                // right of the trainee.
                for (var i = 0; i < 8; ++i) yield return SupplyMagazine(prop, i);
                for (var i = 0; i < 60; ++i) GiveAmmo(prop.ammoTypes[0].round);
            }
            foreach (var go in medicine)
                if (go != null) UnityEngine.Object.Destroy(go);
            // Iterates a copy because items are dropped and destroyed during the loop.
            foreach (var item in trainee.GetAllItemsThorough().ToArray())
            {
                if (item != null && (item.Stats.category == "medical" || item.id == "autopump" || item.id == "medkit"))
                {
                    if (item.Stats.wearable) trainee.DropWearable(item);
                    UnityEngine.Object.Destroy(item.gameObject);
                }
            }
            RestoreTrainingHealth();
            handler.forcePlayerAlive = false;
            survivalSeconds = 0f;
            survivalWave = 0;
            // A zero countdown makes the first survival wave spawn on the next unpaused Update.
            nextEnemyWave = 0f;
            trainee.forceWalk = false;
            survival = true;
            handler.Speak(ModLocale.Course("dialogue.survivalStart"));
        }

        /// <summary>
        /// Turret activity is checked before anything else. Death is checked before the pause test,
        /// so dying while paused still ends the round. Wave size is min(2 + wave / 2, 6): waves 0
        /// and 1 have 2 enemies, waves 2 and 3 have 3, and waves 8 onward have 6. The delay is
        /// max(6, 20 - waves spawned): 19 s after the first, shrinking to 6 s from the fourteenth
        /// onward.
        /// </summary>
        private void Update()
        {
            if (!initialized || finished || trainee == null) return;
            if (InterruptForTurrets()) return;
            if (survival)
            {
                if (!trainee.alive) { FinishSurvival("died"); return; }
                if (PauseHandler.paused || Time.timeScale <= 0f) return;
                survivalSeconds += Time.unscaledDeltaTime;
                nextEnemyWave -= Time.deltaTime;
                if (nextEnemyWave <= 0f)
                {
                    SpawnWave(Mathf.Min(2 + survivalWave / 2, 6), survivalWave);
                    ++survivalWave;
                    nextEnemyWave = Mathf.Max(6f, 20f - survivalWave);
                }
            }
            // Checks for resupply every four seconds of game time, never starting a second run
            // while one is active.
            if (replenish && !supplying && Time.time >= nextSupply)
            {
                nextSupply = Time.time + 4f;
                StartCoroutine(ReplenishAmmo());
            }
        }

        /// <summary>
        /// A null turret, or any turret that fired within the last five seconds, ends this course
        /// and starts the escape course. Cleanup runs first so the saved handler flags are restored
        /// before the new course starts.
        /// </summary>
        private bool InterruptForTurrets()
        {
            if (handler == null || handler.turrets == null) return false;
            foreach (var turret in handler.turrets)
                if (turret == null || turret.timeSinceFired < 5f)
                {
                    CleanupCourse();
                    handler.escapeSequenceActive = true;
                    handler.EndCourse();
                    handler.StartCourse<EscapeCourse>();
                    return true;
                }
            return false;
        }

        /// <summary>
        /// First destroys tracked magazines that exist and are empty. Then, for each supply weapon,
        /// it counts loaded magazines of its type among available items and adds one if there are
        /// fewer than three. Loose rounds are topped up to twelve. Example: one loaded magazine and
        /// five rounds yields a magazine at offset 1 and seven rounds. The finally block clears
        /// supplying even on the early yield break.
        /// </summary>
        private IEnumerator ReplenishAmmo()
        {
            supplying = true;
            try
            {
                foreach (var obj in spawned)
                    if (obj != null && obj.TryGetComponent(out RshMag old) && old.existed && old.TotalRounds() == 0)
                        UnityEngine.Object.Destroy(obj);
                foreach (var gun in supplyWeapons.ToArray())
                {
                    if (!replenish) yield break;
                    var id = FindMagazine(gun);
                    var magCount = AvailableItems().Count(item => item.id == id && item.TryGetComponent(out RshMag mag) && mag.TotalRounds() > 0);
                    if (magCount < 3) yield return SupplyMagazine(gun, magCount);
                    for (var i = AvailableItems().Count(item => item.id == gun.ammoTypes[0].round); i < 12 && replenish; ++i)
                        GiveAmmo(gun.ammoTypes[0].round);
                }
            }
            finally { supplying = false; }
        }

        /// <summary>
        /// Items the trainee carries plus those on or inside tracked objects within 12 units;
        /// Distinct drops items counted by both sources.
        /// </summary>
        private IEnumerable<Item> AvailableItems() => trainee.GetAllItemsThorough()
            .Concat(spawned.Where(obj => obj != null &&
                Vector2.Distance(obj.transform.position, trainee.transform.position) < 12f)
                .SelectMany(obj => obj.GetComponentsInChildren<Item>()))
            .Where(item => item != null).Distinct();

        /// <summary>
        /// Returns the first magazine definition, in enumeration order, whose magazine types share
        /// any entry with the gun's; throws when none match.
        /// </summary>
        private string FindMagazine(GunJson gun)
        {
            foreach (var defn in Plugin.MagazineDefinitions)
                if (defn.Value.magazineType.Intersect(gun.magazineType).Any()) return defn.Key;
            throw new InvalidOperationException("[NewFirearms] Course could not find a magazine for " + gun.fullName);
        }

        /// <summary>
        /// Waits up to ten scaled seconds for the magazine to exist, then fills it; a negative
        /// amount means full capacity.
        /// </summary>
        private IEnumerator InitializeMagazine(GameObject obj, int amount)
        {
            var timeout = 10f;
            RshMag mag = null;
            while (obj != null && timeout > 0f)
            {
                mag = obj.GetComponent<RshMag>();
                if (mag != null && mag.existed) break;
                timeout -= Time.deltaTime;
                yield return null;
            }
            if (mag == null || !mag.existed)
                throw new InvalidOperationException("[NewFirearms] Course magazine failed to initialize through CUCoreLib.");
            mag.Fill(0, amount < 0 ? mag.prop.capacity : amount);
        }

        private IEnumerator SupplyMagazine(GunJson gun, int offset)
        {
            // offset % 4 places magazines one to four units right, so offset 5 lands two units
            // right.
            var obj = Spawn(FindMagazine(gun), trainee.transform.position + Vector3.right * (1 + offset % 4));
            yield return InitializeMagazine(obj, -1);
            PutInWearable(obj.GetComponent<Item>(), "torsofront");
        }

        /// <summary>
        /// The round is spawned beside the trainee; without a bandolier it stays on the ground but
        /// is still tracked.
        /// </summary>
        private void GiveAmmo(string id)
        {
            var item = Spawn(id, trainee.transform.position + Vector3.right).GetComponent<Item>();
            PutInWearable(item, "bandolier");
        }

        /// <summary>
        /// Does nothing if the slot is empty or its wearable has no Container.
        /// </summary>
        private void PutInWearable(Item item, string slot)
        {
            var wearable = trainee.GetWearableBySlotID(slot);
            if (wearable != null && wearable.TryGetComponent(out Container container)) container.LoadItem(item);
        }

        private void GiveMedicine(string id, Container container)
        {
            // Without a container the supply is dropped two units right of the trainee instead.
            var position = container != null ? (Vector2)container.transform.position : (Vector2)trainee.transform.position + Vector2.right * 2f;
            var obj = Spawn(id, position);
            medicine.Add(obj);
            if (container != null)
            {
                container.LoadItem(obj.GetComponent<Item>());
                if (obj.transform.parent != container.transform)
                    throw new InvalidOperationException("[NewFirearms] Could not put course supply into medkit: " + id);
            }
        }

        /// <summary>
        /// Throws instead of returning null, so callers can use the result directly; every spawn is
        /// tracked for cleanup.
        /// </summary>
        private GameObject Spawn(string id, Vector2 position)
        {
            var obj = Utils.Create(id, position) ??
                throw new InvalidOperationException("[NewFirearms] Course could not spawn " + id);
            TrackSpawned(obj);
            return obj;
        }

        /// <summary>
        /// Prunes destroyed entries on each add so the list does not grow with dead objects.
        /// </summary>
        private void TrackSpawned(GameObject obj)
        {
            spawned.RemoveAll(entry => entry == null);
            spawned.Add(obj);
        }

        /// <summary>
        /// Casts from 4 units above down 12 units on the Ground layer, covering 4 above to 8 below;
        /// on a hit it returns a point 1.5 above the floor, otherwise the input point.
        /// </summary>
        private static Vector2 FindFloor(Vector2 near)
        {
            var hit = Physics2D.Raycast(near + Vector2.up * 4f, Vector2.down, 12f, LayerMask.GetMask("Ground"));
            return hit.collider != null ? hit.point + Vector2.up * 1.5f : near;
        }

        /// <summary>
        /// Living enemies are capped at sixteen by destroying the oldest first: with 14 alive and 4
        /// requested, two are removed. Spawns alternate sides at 9 to 16 units away. Drops are
        /// cleared so kills leave no loot. Each enemy is anchored to the ground block below it, or
        /// freed from needing ground when none lies within 8 units.
        /// </summary>
        private void SpawnWave(int count, int wave)
        {
            LivingEnemies();
            count = Mathf.Min(count, 16);
            while (enemies.Count + count > 16)
            {
                var oldest = enemies[0];
                enemies.RemoveAt(0);
                if (oldest != null) UnityEngine.Object.Destroy(oldest.gameObject);
            }
            for (var i = 0; i < count; ++i)
            {
                var side = (i + wave) % 2 == 0 ? 1f : -1f;
                var ground = FindFloor((Vector2)trainee.transform.position + Vector2.right * side * UnityEngine.Random.Range(9f, 16f));
                var obj = Spawn(EnemyTypes[(i + wave) % EnemyTypes.Length], ground + Vector2.up * 3.3f);
                var entity = obj.GetComponent<BuildingEntity>() ??
                    throw new InvalidOperationException("[NewFirearms] Course enemy has no BuildingEntity: " + obj.name);
                entity.itemsDropOnDestroy = Array.Empty<ItemDrop>();
                entity.alwaysDrop = Array.Empty<ItemDrop>();
                entity.guaranteedDropAmount = 0;
                entity.ignoreBodyOptimize = true;
                var below = Physics2D.Raycast(ground + Vector2.up, Vector2.down, 8f, LayerMask.GetMask("Ground"));
                if (below.collider != null)
                    entity.blockPlacedOn = WorldGeneration.world.WorldToBlockPos(below.point + Vector2.down * .5f);
                else
                    entity.requireGround = false;
                if (obj.TryGetComponent(out SpiderHandler spider))
                {
                    spider.stunTime = Mathf.Max(spider.stunTime, 5f);
                    spider.aggro = 1f;
                    spider.seeDistance = 40f;
                    spider.retreatHealth = -1f;
                }
                enemies.Add(entity);
            }
        }

        private int LivingEnemies()
        {
            // Prunes enemies that are gone or below 0.5 health, which counts as dead.
            enemies.RemoveAll(enemy => enemy == null || CUCoreLib.Helpers.BuildingEntityHealth.GetHealth(enemy) < .5f);
            return enemies.Count;
        }

        private void RestoreTrainingHealth()
        {
            trainee.bloodVolume = trainee.bloodOxygen = trainee.brainHealth = 100f;
            trainee.shock = trainee.fibrillationProgress = 0f;
            trainee.fibrillationForced = false;
            trainee.internalBleeding = trainee.venomTotal = trainee.strokeAmount = trainee.septicShock = 0f;
            trainee.heartRate = 80f;
            trainee.bloodPressure = 120f;
            trainee.consciousness = 100f;
            trainee.hunger = trainee.thirst = trainee.energy = trainee.stamina = 100f;
            foreach (var limb in trainee.limbs)
            {
                limb.bleedAmount = 0f;
                limb.shrapnel = 0;
                limb.skinHealth = limb.muscleHealth = 100f;
                limb.pain = 0f;
                limb.infected = false;
                limb.infectionAmount = 0f;
                limb.MendBone();
                limb.UnDislocate();
            }
        }

        /// <summary>
        /// Only tracked guns are destroyed, including ones the trainee is carrying.
        /// </summary>
        private void RemoveCourseGuns()
        {
            foreach (var obj in spawned)
                if (obj != null && obj.GetComponent<RshGun>() != null) Destroy(obj);
        }

        /// <summary>
        /// Removes tracked magazines and tracked loose rounds whose ids were recorded by
        /// WaitForGun.
        /// </summary>
        private void RemoveCourseAmmo()
        {
            foreach (var obj in spawned)
                if (obj != null && (obj.GetComponent<RshMag>() != null ||
                    obj.TryGetComponent(out Item item) && ammunitionIds.Contains(item.id))) Destroy(obj);
        }

        private void ClearTargets()
        {
            foreach (var target in targets)
                if (target != null) UnityEngine.Object.Destroy(target.gameObject);
            targets.Clear();
        }

        private void ClearEnemies()
        {
            foreach (var enemy in enemies)
                if (enemy != null) UnityEngine.Object.Destroy(enemy.gameObject);
            enemies.Clear();
        }

        /// <summary>
        /// Runs at most once and only during survival: it ends the round, keeps the higher of the
        /// stored and current times, saves it, and shows the result under a locale key built from
        /// the reason.
        /// </summary>
        private void FinishSurvival(string reason)
        {
            if (!survival || finished) return;
            finished = true;
            survival = false;
            if (trainee != null) trainee.forceWalk = true;
            ClearEnemies();
            var best = Mathf.Max(PlayerPrefs.GetFloat(BestTimeKey, 0f), survivalSeconds);
            PlayerPrefs.SetFloat(BestTimeKey, best);
            PlayerPrefs.Save();
            if (results != null) results.Show(ModLocale.Course("result." + reason), survivalSeconds, best);
        }

        private void OnDestroy() => CleanupCourse();

        /// <summary>
        /// Runs once per initialization, from a turret interrupt or from OnDestroy. It ends
        /// survival first, so leaving mid-round still records the time. The results object is kept
        /// only when a round finished, so the result stays visible after the course is gone.
        /// </summary>
        private void CleanupCourse()
        {
            if (!initialized) return;
            initialized = false;
            FinishSurvival("leftCourse");
            replenish = false;
            if (results != null && !finished) Destroy(results.gameObject);
            if (handler != null)
            {
                handler.objectToCreate = "";
                // Releases the instructor's grab only when it holds an object this course spawned.
                if (handler.grabInfo.Item1 != null && spawned.Any(obj => obj != null && obj.transform == handler.grabInfo.Item1))
                    handler.Ungrab();
                handler.forcePlayerAlive = previousForceAlive;
                handler.checkForEscape = previousEscapeCheck;
                handler.showHealthPanelHighlight = handler.showUiHighlight = false;
            }
            if (trainee != null) trainee.forceWalk = previousForceWalk;
            ClearTargets(); ClearEnemies();
            foreach (var obj in spawned)
                if (obj != null) Destroy(obj);
        }
    }
}
