/*
 * Plays the firearm handling course end to end with simulated input. The course starts through the
 * tutorial command, and the player treats a wound, loads guns, shoots targets and enemy waves,
 * then reaches survival and the results screen. Helpers run engine frames until a condition holds
 * and press key binds for one frame each, so every test follows the course's own pacing. Leave
 * always runs in finally to end the course and revive the player.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace NewFirearms.Tests;

public class CourseTests
{
    public CourseTests() => Host.Reset();

    private static Body Player => Host.Player;
    private static TutorialHandler Tutorial => TutorialHandler.main;
    /// <summary>
    /// This is the RshGun in the hand slot, or null when the hand holds no gun.
    /// </summary>
    private static RshGun Held => Player.GetItem(Player.handSlot)?.GetComponent<RshGun>();

    /// <summary>
    /// Runs up to 3000 frames for the condition. A failure names the instructor's last line, which
    /// shows where the course stalled.
    /// </summary>
    private static void Until(string what, Func<bool> condition, int frames = 3000) =>
        Assert.True(EngineLoop.RunUntil(condition, frames), what + "; the instructor last said: " + Tutorial.speakerTalker.line);

    /// <summary>
    /// Each key is held for one frame and released for one, so the game sees a press and then a
    /// release.
    /// </summary>
    private static void Key(string bind)
    {
        Input.Press(KeyBinds.GetBind(bind));
        EngineLoop.RunFrame();
        Input.Release(KeyBinds.GetBind(bind));
        EngineLoop.RunFrame();
    }

    /// <summary>
    /// Waits until the instructor speaks the localized course line with the key 'dialogue.' plus
    /// the given name.
    /// </summary>
    private static void Heard(string line) => Until(line, () => Tutorial.speakerTalker.line == ModLocale.Course("dialogue." + line));

    /// <summary>
    /// Returns the first item of type T in the container worn in the slot that passes the match, or
    /// null when nothing is worn there.
    /// </summary>
    private static T Worn<T>(string slot, Func<T, bool> match) where T : Component =>
        Player.GetWearableBySlotID(slot)?.GetComponent<Container>().Items.Select(item => item.GetComponent<T>()).FirstOrDefault(found => found != null && match(found));

    // The gun is taken in hand, a full magazine from the fanny pack goes in and the slide is worked.
    private static void Load(RshGun gun)
    {
        if (Held != gun) Assert.True(Player.PickUpItem(gun.it, Player.handSlot));
        // An empty mag string means no magazine is in the gun; otherwise the current one is
        // ejected first.
        if (gun.mag != "") Key("eject");
        RshMag mag = null;
        // The search repeats every frame until a worn magazine with rounds that fits this gun
        // turns up.
        Until("a magazine for " + gun.it.id, () => (mag = Worn<RshMag>("torsofront", found => found.TotalRounds() > 0 && gun.CanFitMag(found.prop))) != null);
        Player.CombineItems(gun.it, mag.it);
        Key("rack");
        Key("rack");
        while (gun.fireMode == GunMinigame.FireModes.Safe) Key("safety");
    }

    // Aims and fires until the target is down, reloading when the chamber is empty. The stand-in
    // body has no ground under it to stop the recoil, so the player stands still before each aim.
    private static void ShootDown(RshGun gun, Func<bool> down, Transform target)
    {
        // The loop takes at most 60 shots; the assertion after it names the gun and the target
        // left standing.
        for (int shot = 0; shot < 60 && !down(); shot++)
        {
            if (gun.rounds[0] < 0) Load(gun);
            Player.rb.velocity = Vector2.zero;
            // Turns to face the target and aims at it, then waits 40 frames before the trigger is
            // pulled.
            Player.isRight = target.position.x > Player.transform.position.x;
            Player.targetLookPos = target.position;
            EngineLoop.RunFrames(40);
            GunTests.Pull();
        }
        Assert.True(down(), gun.it.id + " did not bring down " + target.name);
    }

    private static void StartCourse()
    {
        // The course command refuses while the course is locked. The flag is cleared right away,
        // so later commands see the lock again.
        Plugin.sett.ignoreCourseLock = true;
        ConsoleScript.main.Execute("tutorial newfirearms.firearmhandlingcourse");
        Plugin.sett.ignoreCourseLock = false;
        Assert.IsType<FirearmHandlingCourse>(Tutorial.currentCourse);
    }

    // The course ends however the test went, and the player lives again.
    private static void Leave()
    {
        Tutorial.EndCourse();
        EngineLoop.RunFrame();
        Player.alive = Player.conscious = true;
        Player.brainHealth = 100f;
    }

    /// <summary>
    /// Every BuildingEntity counts as an enemy, and waves are measured by how many exist.
    /// </summary>
    private static BuildingEntity[] Enemies() => UnityEngine.Object.FindObjectsOfType<BuildingEntity>();

    /// <summary>
    /// Reads the text of the results label whose object has that name.
    /// </summary>
    private static string Shown(string text) => UnityEngine.Object.FindObjectOfType<FirearmCourseResults>().GetComponentsInChildren<Text>().Single(label => label.name == text).text;

    /// <summary>
    /// Buttons are named by their localized caption, so the caption key goes through ModLocale.
    /// </summary>
    private static Button Pressable(string caption) => UnityEngine.Object.FindObjectOfType<FirearmCourseResults>().GetComponentsInChildren<Button>().Single(button => button.name == ModLocale.Course("ui." + caption));

    // The player's part from the start to the survival lesson.
    private static void WalkToSurvival()
    {
        Limb paw = Player.limbs[FirearmHandlingCourse.LEFT_PAW];
        // The demonstration shot leaves five shrapnel pieces and a bleed of 15 in the left paw.
        // Five uses of the tweezers and one bandage then treat it.
        Until("the demonstration shot", () => paw.shrapnel == 5 && paw.bleedAmount == 15f && Tutorial.showHealthPanelHighlight);
        Container kit = Tutorial.lastSpawnedObject.GetComponent<Container>();
        for (int piece = 0; piece < 5; piece++) Player.UseItemOnLimb(kit.Items.First(item => item.id == "tweezers"), paw);
        Player.UseItemOnLimb(kit.Items.First(item => item.id == "bandage"), paw);

        Heard("rack");
        // By the rack cue the player wears something in the torsofront and bandolier slots.
        Assert.NotNull(Player.GetWearableBySlotID("torsofront"));
        Assert.NotNull(Player.GetWearableBySlotID("bandolier"));
        RshGun pistol = Held;
        Key("rack");
        Heard("insert");
        Player.CombineItems(pistol.it, Worn<RshMag>("torsofront", mag => mag.TotalRounds() > 0).it);
        Key("rack");
        Heard("eject");
        Key("eject");
        Heard("reinsert");
        Player.CombineItems(pistol.it, Worn<RshMag>("torsofront", mag => mag.TotalRounds() > 0).it);
        Heard("looseRound");
        // Loads one loose 9mm round from the bandolier into the magazine that is now empty.
        Player.CombineItems(Worn<RshMag>("torsofront", mag => mag.TotalRounds() == 0).it, Worn<Item>("bandolier", round => round.id == "9mmround"));

        Heard("range");
        foreach (string id in new[] { "nf.m1911", "nf.mp5", "nf.saiga" })
        {
            // For each gun, the test waits until it is in hand and three targets stand, then
            // shoots every target down.
            Until("the targets for " + id, () => Held is { existed: true } gun && gun.it.id == id && UnityEngine.Object.FindObjectsOfType<FirearmCourseTarget>().Count(target => !target.Destroyed) == 3);
            RshGun gun = Held;
            Load(gun);
            foreach (var target in UnityEngine.Object.FindObjectsOfType<FirearmCourseTarget>())
                ShootDown(gun, () => target.Destroyed, target.transform);
        }

        Heard("combat");
        // The single mp5 in the scene, picked up again, serves for the combat waves.
        RshGun smg = UnityEngine.Object.FindObjectsOfType<RshGun>().Single(gun => gun.it.id == "nf.mp5");
        Load(smg);
        for (int wave = 1; wave <= 3; wave++)
        {
            BuildingEntity[] enemies = null;
            Until("wave " + wave, () => (enemies = Enemies()).Length > 0);
            // Wave n brings n + 1 enemies, so 2, 3 and 4.
            Assert.Equal(wave + 1, enemies.Length);
            foreach (BuildingEntity enemy in enemies) ShootDown(smg, () => enemy == null, enemy.transform);
        }
        Heard("survivalStart");
    }

    [Fact]
    public void TheCourseRunsFromTheTutorialToTheResults()
    {
        try
        {
            // Without the unlock flag, the command only logs that the course is locked.
            var locked = Host.Capture(() => ConsoleScript.main.Execute("tutorial newfirearms.firearmhandlingcourse"));
            Assert.Equal("Log: The course 'newfirearms.firearmhandlingcourse' is locked.", locked.Last());
            Assert.Null(Tutorial.currentCourse);
            StartCourse();
            EngineLoop.RunFrame();
            // At zero brain health this early, the player is still alive two frames later.
            Player.brainHealth = 0f;
            EngineLoop.RunFrames(2);
            Assert.True(Player.alive);
            WalkToSurvival();
            // A stored best of 1 s is shorter than this run, so the run's time replaces it.
            PlayerPrefs.SetFloat(FirearmHandlingCourse.BestTimeKey, 1f);
            // After 150 frames of survival the player dies. At 60 frames a second that is 2.5 s,
            // shown as 00:02 and stored as 2.4 to 2.6 s.
            EngineLoop.RunFrames(150);
            Player.brainHealth = 0f;
            EngineLoop.RunFrames(2);
            Assert.Equal("You died after 00:02.", Shown("Objective"));
            Assert.Equal("Best time: 00:02", Shown("Score"));
            Assert.InRange(PlayerPrefs.GetFloat(FirearmHandlingCourse.BestTimeKey), 2.4f, 2.6f);
            Assert.Empty(Enemies());

            // The menu's scene would take the shared game with it, so the game is kept across it.
            foreach (GameObject root in UnityEngine.Object.FindObjectsOfType<GameObject>())
                if (root.transform.parent == null) UnityEngine.Object.DontDestroyOnLoad(root);
            // Return ends the course, removes the results and loads the PreGen scene.
            Pressable("return").onClick.Invoke();
            EngineLoop.RunFrame();
            Assert.Null(Tutorial.currentCourse);
            Assert.Null(UnityEngine.Object.FindObjectOfType<FirearmCourseResults>());
            Assert.Equal("PreGen", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
        }
        finally { Leave(); }
    }

    [Fact]
    public void SurvivalWavesGrowAndLeavingKeepsTheBestAndRestoresTheGame()
    {
        // Both tutorial flags must be unchanged after the course ends; finally clears them again.
        Tutorial.checkForEscape = Tutorial.forcePlayerAlive = true;
        try
        {
            StartCourse();
            WalkToSurvival();
            EngineLoop.RunFrame();
            Assert.Equal(2, Enemies().Length);
            int frames = 0;
            // The predicate counts frames while it waits. The second wave comes about 19 s (1140
            // frames, ±2) after the first, and the third about 18 s later, so the enemy count goes
            // 2, 4, 7.
            Until("the second wave", () => ++frames > 0 && Enemies().Length > 2);
            Assert.Equal(4, Enemies().Length);
            Assert.InRange(frames, 19 * 60 - 2, 19 * 60 + 2);
            frames = 0;
            Until("the third wave", () => ++frames > 0 && Enemies().Length > 4);
            Assert.Equal(7, Enemies().Length);
            Assert.InRange(frames, 18 * 60 - 2, 18 * 60 + 2);

            // A stored best of 3600 s is longer than this 37 s run, so it stays and shows as
            // 60:00.
            PlayerPrefs.SetFloat(FirearmHandlingCourse.BestTimeKey, 3600f);
            Tutorial.EndCourse();
            EngineLoop.RunFrame();
            Assert.Equal("You left the course after 00:37.", Shown("Objective"));
            Assert.Equal("Best time: 60:00", Shown("Score"));
            Assert.Equal(3600f, PlayerPrefs.GetFloat(FirearmHandlingCourse.BestTimeKey));
            // Leaving keeps both flags, ends forced walking, removes the worn gear and enemies,
            // and leaves no items but casings.
            Assert.True(Tutorial.checkForEscape && Tutorial.forcePlayerAlive);
            Assert.False(Player.forceWalk);
            Assert.Null(Player.GetWearableBySlotID("torsofront"));
            Assert.Empty(Enemies());
            Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<Item>(), item => item.id != "casing");

            Pressable("dismiss").onClick.Invoke();
            EngineLoop.RunFrame();
            Assert.Null(UnityEngine.Object.FindObjectOfType<FirearmCourseResults>());
        }
        finally
        {
            Tutorial.checkForEscape = Tutorial.forcePlayerAlive = false;
            Leave();
        }
    }

    [Fact]
    public void ATurretShotEndsTheCourseIntoTheEscape()
    {
        Turret turret = Tutorial.turrets[0];
        // The first turret's timeSinceFired is put back in finally.
        float quiet = turret.timeSinceFired;
        try
        {
            StartCourse();
            Until("the demonstration gun", () => Tutorial.lastSpawnedObject != null && Tutorial.lastSpawnedObject.GetComponent<RshGun>() is { existed: true });
            GameObject demonstration = Tutorial.lastSpawnedObject;
            // A turret shot switches to the escape course at once: the demonstration gun is
            // destroyed, nothing stays grabbed and forced walking ends.
            turret.Fire();
            EngineLoop.RunFrame();
            Assert.IsType<EscapeCourse>(Tutorial.currentCourse);
            Assert.True(Tutorial.escapeSequenceActive);
            Assert.True(demonstration == null);
            Assert.Null(Tutorial.grabInfo.Item1);
            Assert.False(Player.forceWalk);
            Until("the escape", () => !Tutorial.escapeSequenceActive);
        }
        finally
        {
            turret.timeSinceFired = quiet;
            Leave();
        }
    }

    [Fact]
    public void TimeFormatAndTargetHits()
    {
        // A negative time shows 00:00, fractions are dropped (125.9 s is 02:05) and minutes pass
        // 59 (3725 s is 62:05).
        Assert.Equal("00:00", FirearmCourseResults.FormatTime(-5f));
        Assert.Equal("02:05", FirearmCourseResults.FormatTime(125.9f));
        Assert.Equal("62:05", FirearmCourseResults.FormatTime(3725f));

        RshGun gun = GunTests.Ready("nf.m1911", GunMinigame.FireModes.SemiAuto);
        RshGun other = Host.Spawn<RshGun>("nf.mp5");
        // The target is tied to the gun, and a dummy stands behind it at (8, 0.2) to show whether
        // shots pass through.
        FirearmCourseTarget target = FirearmCourseTarget.Create(new Vector2(5f, 1.7f), gun);
        Body behind = GunTests.Dummy(new Vector2(8f, 0.2f));
        EngineLoop.RunFrames(60);
        // While another item is in hand, a hit does not count, even at 100 damage.
        Player.PickUpItem(other.it, 1);
        Player.handSlot = 1;
        target.Hit(Player, 100f);
        Player.handSlot = 0;
        Assert.False(target.Destroyed);
        // With the gun back in hand, the target still stands after a 28.5 hit, a trigger pull and
        // a 0 hit, and falls on the next 0 hit; the dummy stays unharmed until then.
        target.Hit(Player, 28.5f);
        GunTests.Pull();
        target.Hit(Player, 0f);
        Assert.False(target.Destroyed);
        Assert.All(behind.limbs, limb => Assert.Equal(100f, limb.skinHealth));
        target.Hit(Player, 0f);
        Assert.True(target.Destroyed);
        EngineLoop.RunFrames(60);
        // Once the target is gone, a shot reaches the dummy behind it.
        GunTests.Pull();
        Assert.Contains(behind.limbs, limb => limb.skinHealth < 100f);
    }
}
