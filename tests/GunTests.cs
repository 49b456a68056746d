using System.Linq;
using GunMinigame;
using UnityEngine;
using Xunit;

namespace NewFirearms.Tests;

public class GunTests
{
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
        gun.Rack(true, Player);
        gun.Rack(true, Player);
        gun.fireMode = mode;
        Player.transform.position = Vector2.zero;
        Player.isRight = true;
        return gun;
    }

    internal static void Pull(int heldFrames = 1)
    {
        Input.Press(Attack);
        EngineLoop.RunFrames(heldFrames);
        Input.Release(Attack);
        EngineLoop.RunFrame();
    }

    internal static Body Dummy(Vector2 at)
    {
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
        Pull();
        Assert.True(target.limbs.Any(limb => limb.skinHealth < 100f));
        Assert.Equal(0, gun.rounds[0]);
        Assert.Equal(5, gun.rounds.Count(round => round >= 0) - 1);
        CasingAppearance casing = Object.FindObjectsOfType<CasingAppearance>().Last();
        Assert.Equal(casings + 1, Object.FindObjectsOfType<CasingAppearance>().Length);
        Assert.Same(gun.prop.ammoTypes[0].loadedCasingSprite, casing.GetComponent<SpriteRenderer>().sprite);
        Assert.True(Player.rb.velocity.x < 0f);
        Assert.Contains("gunrifleshot", Sound.played);
        Object.Destroy(target.gameObject);
    }
}
