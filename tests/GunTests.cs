/*
 * Xunit checks of held-gun behaviour driven through simulated input and engine frames. Ready
 * builds a held gun with an inserted, filled magazine and a chambered round; Pull presses and
 * releases the attack bind around a run of frames; Dummy places a body to shoot at. Each test
 * reads results from the gun's rounds list, where index 0 is the chamber and values of 0 or more
 * are ammo indices, so live rounds are counted with round >= 0. HandlingTests and other files
 * reuse Ready, Pull and Dummy, so their behaviour is shared.
 */
using System.Linq;
using GunMinigame;
using UnityEngine;
using Xunit;

namespace NewFirearms.Tests;

public class GunTests
{
    /// <summary>
    /// Each test starts from a reset host, so spawned items, settings and sound logs from an
    /// earlier test do not leak in.
    /// </summary>
    public GunTests() => Host.Reset();

    private static Body Player => Host.Player;
    private static KeyCode Attack => KeyBinds.GetBind("attack");

    /// <summary>
    /// A held gun of the id with a magazine of the given rounds inserted, racked and unracked so a
    /// round is chambered, in the given fire mode.
    /// </summary>
    internal static RshGun Ready(string id, byte mode, int rounds = 7, string magazine = "smallmagazine")
    {
        RshGun gun = Host.Spawn<RshGun>(id);
        Host.Hold(gun.it);
        if (magazine != null)
        {
            RshMag mag = Host.Spawn<RshMag>(magazine);
            mag.Fill(0, rounds);
            Assert.True(gun.DragOnto(mag.it));
        }
        // The first Rack leaves the gun racked and the second chambers a round. With 7 rounds this
        // gives 6 in the magazine and 1 in the chamber.
        gun.Rack(true, Player);
        gun.Rack(true, Player);
        gun.fireMode = mode;
        return gun;
    }

    /// <summary>
    /// The extra frame after release lets the game see the trigger come up, which semi-auto and
    /// burst logic need before a later Pull can fire again.
    /// </summary>
    internal static void Pull(int heldFrames = 1)
    {
        Input.Press(Attack);
        EngineLoop.RunFrames(heldFrames);
        Input.Release(Attack);
        EngineLoop.RunFrame();
    }

    internal static Body Dummy(Vector2 at)
    {
        // One frame runs so the new body is set up before anything is fired at it.
        Body dummy = Body.CreateBody(at);
        EngineLoop.RunFrame();
        return dummy;
    }

    [Fact]
    public void AttackFiresTheHeldGunIntoWhatIsInFront()
    {
        RshGun gun = Ready("nf.m1911", FireModes.SemiAuto);
        Body target = Dummy(new Vector2(5f, 0f));
        int casings = Object.FindObjectsOfType<CasingAppearance>().Length;
        float hearing = Player.hearingDamage;
        Pull();
        // The dummy at x = 5 is in front of the player, so at least one of its limbs must lose
        // skin health.
        Assert.Contains(target.limbs, limb => limb.skinHealth < 100f);
        Assert.Equal(0.999f, gun.it.condition, 5);
        Assert.Equal(0.2f, Player.hearingDamage - hearing, 4);
        Assert.Contains("PLAYINGWITHFIRE", SteamManager.unlocked);
        Assert.Equal(0, gun.rounds[0]);
        // Seven live rounds less one shot leaves 6, and rounds[0] is 0, so the chamber holds one
        // and the magazine the other 5.
        Assert.Equal(5, gun.rounds.Count(round => round >= 0) - 1);
        CasingAppearance casing = Object.FindObjectsOfType<CasingAppearance>().Last();
        Assert.Equal(casings + 1, Object.FindObjectsOfType<CasingAppearance>().Length);
        Assert.Same(gun.prop.ammoTypes[0].loadedCasingSprite, casing.GetComponent<SpriteRenderer>().sprite);
        Assert.True(Player.rb.velocity.x < 0f);
        Assert.Contains("gunrifleshot", Sound.played);

        // Saving and reloading the casing item must keep the loaded-casing sprite it was given
        // when ejected.
        GameObject loaded = SaveSystem.LoadItem(SaveSystem.SaveItem(casing.GetComponent<Item>()));
        EngineLoop.RunFrame();
        Assert.Same(casing.GetComponent<SpriteRenderer>().sprite, loaded.GetComponent<SpriteRenderer>().sprite);

        RunSetting damage = RunSettings.current.Single(setting => setting.name == "newfirearms.gundmgmult");
        Assert.Equal(Plugin.sett.maxSliderValue, damage.maxValue);
        // With the damage multiplier at 0 a second shot still spends a round (6 to 5) but leaves
        // the closer dummy unhurt. The setting is set back to 1 afterwards.
        damage.value = 0f;
        Body unhurt = Dummy(new Vector2(3f, 0f));
        // Ten frames pass before the next pull.
        EngineLoop.RunFrames(10);
        Pull();
        damage.value = 1f;
        Assert.Equal(5, gun.rounds.Count(round => round >= 0));
        Assert.All(unhurt.limbs, limb => Assert.Equal(100f, limb.skinHealth));
    }

    [Fact]
    public void FireModesChamberStatesAndTheFireBothKey()
    {
        RshGun gun = Ready("nf.m1911", FireModes.Safe);
        Pull();
        Assert.Equal(7, gun.rounds.Count(round => round >= 0));
        gun.fireMode = FireModes.FullAuto;
        // A jammed chamber under full auto yields only the jam sound across 20 held frames, with
        // no shot.
        gun.rounds[0] = RshGun.Jammed;
        Sound.played.Clear();
        Pull(20);
        Assert.Equal(new[] { "gunjam" }, Sound.played);
        gun.rounds[0] = RshGun.Empty;
        // Everything past the chamber is removed, so with an empty chamber the trigger only clicks
        // once.
        gun.rounds.RemoveRange(1, gun.rounds.Count - 1);
        Pull(20);
        Assert.Equal(new[] { "gunjam", "guntrigger" }, Sound.played);

        RshGun auto = Ready("nf.mp5", FireModes.FullAuto, 20, "nf.mp5mag");
        Pull(30);
        int left = auto.rounds.Count(round => round >= 0);
        // Twenty live rounds and 30 held frames: the asserted range means 4 to 8 shots fired, and
        // none after release.
        Assert.InRange(left, 12, 16);
        EngineLoop.RunFrames(30);
        Assert.Equal(left, auto.rounds.Count(round => round >= 0));

        RshGun other = Ready("nf.m1911", FireModes.SemiAuto);
        // The automatic gun goes to slot 1, so with the fire-both key held a single Pull fires it
        // and the other gun once each.
        Player.PickUpItem(auto.it, 1);
        SettingKeybind fireBoth = Settings.GetAllSettings().OfType<SettingKeybind>().Single(setting => setting.name == "newfirearms.fireboth");
        fireBoth.value = KeyCode.F;
        fireBoth.apply();
        Input.Press(KeyCode.F);
        Pull();
        Input.Release(KeyCode.F);
        Assert.Equal(6, other.rounds.Count(round => round >= 0));
        Assert.Equal(left - 1, auto.rounds.Count(round => round >= 0));
    }

    [Fact]
    public void BurstManualAndTubeCycling()
    {
        RshGun pump = Host.Spawn<RshGun>("nf.zcopy");
        Host.Hold(pump.it);
        // The fourth shell is the slug (ammo index 1). It ends up at index 0, and a fifth shell is
        // refused because the tube holds four.
        for (int round = 0; round < 4; round++) Assert.True(pump.DragOnto(Host.Spawn<Item>(round == 3 ? "nf.12gaugeslug" : "12gauge")));
        Assert.Equal(new sbyte[] { 1, 0, 0, 0 }, pump.rounds);
        Assert.False(pump.DragOnto(Host.Spawn<Item>("12gauge")));
        pump.fireMode = FireModes.ThreeRoundBurst;
        Pull(20);
        // A three-round burst spends three shells, leaving one in the chamber and an empty
        // spent-ammo marker (-1).
        Assert.Equal(new sbyte[] { 0, -2, -2, -2 }, pump.rounds);
        Assert.Equal(-1, pump.ChamberSpentAmmo);

        pump.DragOnto(Host.Spawn<Item>("12gauge"));
        pump.fireMode = FireModes.Manual;
        Pull();
        // In manual mode the shot leaves its case in the chamber as ChamberSpentAmmo 0, and a
        // further pull only clicks until the gun is racked.
        Assert.Equal(new sbyte[] { -2, 0, -2, -2 }, pump.rounds);
        Assert.Equal(0, pump.ChamberSpentAmmo);
        EngineLoop.RunFrames(10);
        Sound.played.Clear();
        Pull();
        Assert.Equal(new[] { "guntrigger" }, Sound.played);
        int casings = Object.FindObjectsOfType<CasingAppearance>().Length;
        // The first rack ejects one casing and the second chambers the next shell.
        pump.Rack(true, Player);
        Assert.Equal(casings + 1, Object.FindObjectsOfType<CasingAppearance>().Length);
        pump.Rack(true, Player);
        Assert.Equal(new sbyte[] { 0, -2, -2, -2 }, pump.rounds);
    }

    [Fact]
    public void BatteryGunDrainsCellsAndItsExplosiveShotTethersUntilRetracted()
    {
        // magazine: null skips Ready's magazine, so the battery pack is inserted by hand below.
        RshGun volt = Ready("nf.zvolt", 2, magazine: null);
        RshMag pack = Host.Spawn<RshMag>("nf.zpack");
        for (int cell = 0; cell < 2; cell++) Assert.True(pack.DragOnto(Host.Spawn<Item>("nf.zcell")));
        // The pack is full at two cells, so a third is refused and its condition reads 1.
        Assert.False(pack.CanAccept(Host.Spawn<Item>("nf.zcell")));
        Assert.Equal(1f, pack.it.condition);
        Assert.True(volt.DragOnto(pack.it));
        BuildingEntity near = Host.Spawn<BuildingEntity>("wallbiter", new Vector2(1.5f, 1.7f));
        int explosions = WorldGeneration.explosions.Count;
        Pull(10);
        Assert.Equal(1.75f, BatteryCells.Charge(volt.magazineBatteries), 3);
        Assert.True(volt.needsRetraction);
        // With a building close in front, the shot makes no explosion and leaves the gun tethered.
        // The message lists explosion positions when this fails.
        Assert.True(explosions == WorldGeneration.explosions.Count, explosions + " " + string.Join(";", WorldGeneration.explosions.Select(e => e.position)));
        Pull();
        // A tethered gun does not fire again, so the charge stays at 1.75.
        Assert.Equal(1.75f, BatteryCells.Charge(volt.magazineBatteries), 3);
        Object.Destroy(near.gameObject);
        volt.Rack(true, Player);
        Assert.False(volt.needsRetraction);
        // Racking retracts the tether, which costs 0.1 charge: 1.75 to 1.65.
        Assert.Equal(1.65f, BatteryCells.Charge(volt.magazineBatteries), 3);

        BuildingEntity far = Host.Spawn<BuildingEntity>("wallbiter", new Vector2(8f, 1.7f));
        Pull(20);
        Assert.Equal(explosions + 1, WorldGeneration.explosions.Count);
        // The building is either destroyed by the explosion or left below 100 health.
        Assert.True(far == null || CUCoreLib.Helpers.BuildingEntityHealth.GetHealth(far) < 100f);
        volt.Rack(true, Player);
    }

    [Fact]
    public void BatteryCellRules()
    {
        // Copy keeps the 0.5 cell and the id-less cell charged 1, and leaves out the null entry
        // and the cell charged 2.
        var cells = BatteryCells.Copy(new[] { new BatteryCell { id = "a", charge = 0.5f }, null, new BatteryCell { charge = 1f }, new BatteryCell { id = "b", charge = 2f } });
        Assert.Equal(new[] { 0.5f, 1f }, cells.Select(cell => cell.charge));
        Assert.Empty(BatteryCells.Copy(null));
        // Condition is total charge over capacity: 1.5 / 4 = 0.375. A capacity of 0 gives 1.
        Assert.Equal(0.375f, BatteryCells.Condition(cells, 4));
        Assert.Equal(1f, BatteryCells.Condition(cells, 0));
        // Drain takes from the first cell before the next: 0.7 empties 0.5 and then takes 0.2 from
        // 1, leaving 0.8. Draining more than is stored stops at 0.
        BatteryCells.Drain(cells, 0.7f);
        Assert.Equal(new[] { 0f, 0.8f }, cells.Select(cell => cell.charge));
        BatteryCells.Drain(cells, 5f);
        Assert.Equal(0f, BatteryCells.Charge(cells));
    }
}
