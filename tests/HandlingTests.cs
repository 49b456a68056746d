/*
 * Xunit checks of how the player handles custom guns and magazines outside of shooting: combining
 * items, reloading by barking, the rack, eject and safety binds, jam clearing, inventory use,
 * lasers and flashlights, aim speed, and the pistol a dead guard drops. Tests build guns with
 * GunTests.Ready and drive input through Press, which presses a bind for one frame and releases it
 * for another. Results are read from the gun's rounds list, where index 0 is the chamber.
 */
using System.Linq;
using GunMinigame;
using UnityEngine;
using Xunit;

namespace NewFirearms.Tests;

public class HandlingTests
{
    /// <summary>
    /// Reset before every test, so objects and settings from a previous test do not carry over.
    /// </summary>
    public HandlingTests() => Host.Reset();

    private static Body Player => Host.Player;

    private static void Press(string bind)
    {
        Input.Press(KeyBinds.GetBind(bind));
        EngineLoop.RunFrame();
        Input.Release(KeyBinds.GetBind(bind));
        EngineLoop.RunFrame();
    }

    [Fact]
    public void CombiningAndBarkingLoadGunsMagazinesAndCells()
    {
        RshGun gun = Host.Spawn<RshGun>("nf.m1911");
        RshMag mag = Host.Spawn<RshMag>("smallmagazine");
        Item round = Host.Spawn<Item>("9mmround");
        Assert.True(Player.CanCombine(mag.it, round));
        Player.CombineItems(mag.it, round);
        Assert.Equal(1, mag.TotalRounds());
        // A magazine holding any round shows its non-empty sprite, and its condition is rounds
        // over capacity: 1 / 7.
        Assert.Equal(Plugin.MagazineDefinitions["smallmagazine"].nonEmptySprite, mag.GetComponent<SpriteRenderer>().sprite);
        Assert.Equal(1 / 7f, mag.it.condition, 3);
        Assert.True(Player.CanCombine(gun.it, mag.it));
        Assert.True(Player.CanCombine(gun.it, Host.Spawn<Item>("9mmround")));
        // A gun refuses a magazine of another kind, and the battery gun refuses a loose cell;
        // cells go into a pack first.
        Assert.False(Player.CanCombine(gun.it, Host.Spawn<RshMag>("nf.mp5mag").it));
        Assert.False(Player.CanCombine(Host.Spawn<RshGun>("nf.zvolt").it, Host.Spawn<Item>("nf.zcell")));
        Player.CombineItems(gun.it, mag.it);
        Assert.Equal("smallmagazine", gun.mag);
        // Eight slots: an empty chamber, then the seven magazine slots, of which only one holds a
        // round.
        Assert.Equal(new sbyte[] { -2, 0, -2, -2, -2, -2, -2, -2 }, gun.rounds);

        RshMag second = Host.Spawn<RshMag>("smallmagazine");
        Host.Hold(second.it);
        Player.PickUpItem(Host.Spawn<Item>("9mmround"), 1);
        // eatTime is cleared so the bark is taken at once. With the magazine held and a round in
        // slot 1, the bark moves the round into the magazine.
        Player.eatTime = 0f;
        Input.Press(KeyBinds.GetBind("bark"));
        EngineLoop.RunFrame();
        Input.Release(KeyBinds.GetBind("bark"));
        Assert.Equal(1, second.TotalRounds());
        Player.PickUpItem(Host.Spawn<Item>("9mmround"), 1);
        // Right after a bark-load a second load is refused; after 20 frames it is allowed again.
        Assert.False(BarkReloadPatch.TryLoadHeldItems(Player));
        EngineLoop.RunFrames(20);
        Assert.True(BarkReloadPatch.TryLoadHeldItems(Player));

        Player.DropItem(1);
        // Using a magazine with slot 1 empty takes a round out into that slot.
        second.it.Stats.useAction(Player, second.it);
        Assert.Equal(1, second.TotalRounds());
        Assert.Equal("9mmround", Player.GetItem(1).id);
    }

    [Fact]
    public void PlayerKeysRackEjectAndSwitchModes()
    {
        RshGun gun = GunTests.Ready("nf.m1911", FireModes.Safe);
        GameObject created = null;
        gun.MagazineCreated += magazine => created = magazine;
        Press("safety");
        Assert.Equal(FireModes.SemiAuto, gun.fireMode);
        Press("rack");
        // Ready left 6 rounds in the magazine and 1 chambered. The first rack ejects the chambered
        // round into the inventory and leaves the chamber empty.
        Assert.True(gun.racked);
        Assert.Equal(RshGun.Empty, gun.rounds[0]);
        Assert.Contains(Player.GetAllItemsThorough(), item => item.id == "9mmround");
        Press("rack");
        // The second rack chambers from the magazine, leaving 5 there, which is what the ejected
        // magazine holds.
        Assert.Equal(0, gun.rounds[0]);
        Press("eject");
        Assert.Equal("", gun.mag);
        // With the magazine out, rounds shrinks to just the chamber.
        Assert.Equal(new sbyte[] { 0 }, gun.rounds);
        Assert.Equal(5, created.GetComponent<RshMag>().TotalRounds());
    }

    [Fact]
    public void JamClearsAfterAFullRackStroke()
    {
        RshGun gun = GunTests.Ready("nf.m1911", FireModes.SemiAuto);
        gun.rounds[0] = RshGun.Jammed;
        gun.ChamberSpentAmmo = 0;
        // A jam of kind 1 needs a full stroke: after one rack the gun is still jammed, and after
        // the second it is clear, with a fresh round chambered, no spent case and the jam state
        // back to kind 0 and half period -1.
        gun.ApplyJamState(1, 0, 0);
        gun.Rack(true, Player);
        Assert.True(gun.IsJammed);
        gun.Rack(true, Player);
        Assert.False(gun.IsJammed);
        Assert.Equal(0, gun.rounds[0]);
        Assert.Equal(-1, gun.ChamberSpentAmmo);
        gun.GetJamState(out byte kind, out _, out sbyte half);
        Assert.Equal((0, -1), (kind, half));
    }

    [Fact]
    public void InventoryUseMinigameFlashlightLaserAndSprite()
    {
        RshGun pistol = GunTests.Ready("nf.m1911", FireModes.SemiAuto);
        Sprite loaded = pistol.GetComponent<SpriteRenderer>().sprite;
        // Using the loaded gun from the inventory opens the minigame on that gun, with the gun's
        // own minigame info.
        pistol.it.Stats.useAction(Player, pistol.it);
        MinigameManager minigame = MinigameManager.instance;
        Assert.True(minigame.active);
        Assert.Same(pistol.prop.minigame, minigame.info);
        Assert.Same(pistol, minigame.gun);
        minigame.gun.MinigameRemoveMag();
        // Taking the magazine out inside the minigame changes the gun's sprite away from the
        // loaded one.
        Assert.NotSame(loaded, pistol.GetComponent<SpriteRenderer>().sprite);
        minigame.Hide();

        RshGun mp5 = Host.Spawn<RshGun>("nf.mp5");
        // Using the mp5 from the inventory, instead of opening the minigame, leaves it racked.
        mp5.OnInventoryUse();
        Assert.True(mp5.racked);

        RshGun pump = Host.Spawn<RshGun>("nf.zcopy");
        Host.Hold(pump.it);
        LaserPointer laser = pump.GetComponent<LaserPointer>();
        Assert.False(laser.enabled);
        ((ILaser)laser).Toggle();
        Assert.True(pump.laserEnabled);
        GunTests.Dummy(new Vector2(6f, 0f));
        EngineLoop.RunFrame();
        // With a body at x = 6 the laser's end point lies between 4 and 7, so the beam stops near
        // the body.
        Assert.InRange(laser.lr.GetPosition(1).x, 4f, 7f);

        RshGun volt = Host.Spawn<RshGun>("nf.zvolt");
        volt.ToggleFlashlight();
        Assert.True(volt.FlashlightEnabled);
        pump.ToggleFlashlight();
        // A toggle on the pump gun leaves its flashlight off, while the volt gun's turns on.
        Assert.False(pump.FlashlightEnabled);
    }

    [Fact]
    public void HeldCustomGunIsAimedAtTheRunSettingSpeed()
    {
        RshGun gun = GunTests.Ready("nf.mp5", FireModes.SemiAuto, 5, "nf.mp5mag");
        RunSetting speed = RunSettings.current.Single(setting => setting.name == "newfirearms.gunaimspeed");
        speed.value = 5f;
        Vector3 arm = Player.limbs[1].transform.position;
        // The look target is at 45 degrees above and ahead of the arm.
        Player.targetLookPos = arm + new Vector3(10f, 10f, 0f);
        EngineLoop.RunFrame();
        // After one frame at speed 5 the arm angle has moved only part of the way, and the gun has
        // no local tilt yet.
        Assert.InRange(Player.armsAnimator.GetFloat("gunangle"), 3.6f, 3.9f);
        Assert.Equal(0f, gun.transform.localEulerAngles.z, 2);
        EngineLoop.RunFrames(120);
        // After 120 frames the gun points along the 45 degree line.
        Assert.Equal(45f, Vector2.SignedAngle(Vector2.right, gun.transform.right), 0);
        speed.value = 10f;
    }

    [Fact]
    public void DeadGuardDropsAPistolWithHisAmmo()
    {
        GuardScript guard = new GameObject("Guard").AddComponent<GuardScript>();
        guard.ammo = 5;
        guard.Die();
        GunScript vanilla = Object.FindObjectsOfType<GunScript>().Last();
        Assert.InRange(vanilla.GetComponent<Item>().condition, 0.5f, 0.9f);
        // The vanilla guard pistol takes one of the guard's 5 rounds into the chamber, leaving 4
        // in the magazine, at a random condition between 0.5 and 0.9.
        Assert.Equal((true, 4, GunScript.RoundInChamber.Good), (vanilla.hasMag, vanilla.roundsInMag, vanilla.roundInChamber));

        ItemInfo vanillaPistol = Item.GlobalItems["pistol"];
        // The pistol id is re-imported as the custom gun. The finally block puts the vanilla
        // definition back, so later tests see the normal pistol.
        ItemLoader.BeginReimport();
        try
        {
            ItemLoader.LoadGun("pistol", Host.Content + "/Guns/nf.m1911", Newtonsoft.Json.JsonConvert.DeserializeObject<GunJson>(System.IO.File.ReadAllText(Host.Content + "/Guns/nf.m1911/gun.json")));
            guard = new GameObject("Guard").AddComponent<GuardScript>();
            guard.ammo = 3;
            guard.Die();
            // GuardPistolContents is on the dropped gun until the next frame runs, then it fills
            // the gun and removes itself.
            RshGun custom = Object.FindObjectsOfType<GuardPistolContents>().Single().GetComponent<RshGun>();
            EngineLoop.RunFrame();
            Assert.Equal("smallmagazine", custom.mag);
            // The guard's 3 rounds become one chambered round and two in the magazine, followed by
            // an empty slot.
            Assert.Equal(new sbyte[] { 0, 0, 0, -2 }, custom.rounds.Take(4));
            Assert.Empty(Object.FindObjectsOfType<GuardPistolContents>());
        }
        finally
        {
            ItemLoader.EndReimport();
            Plugin.GunDefinitions.Remove("pistol");
            Item.GlobalItems["pistol"] = vanillaPistol;
        }
    }
}
