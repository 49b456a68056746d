/*
 * Drives the console commands nf_reload and suicide through ConsoleScript and reads their log
 * lines, and calls GunReimport.HasCompatibleState directly. Each test starts from Host.Reset. The
 * reload test rewrites a shipped gun.json, always writes the original back in finally, and then
 * reloads with --destroy, so later tests see the shipped definition again.
 */
using System.IO;
using System.Linq;
using GunMinigame;
using Together;
using UnityEngine;
using Xunit;

namespace NewFirearms.Tests;

public class CommandTests
{
    public CommandTests() => Host.Reset();

    /// <summary>
    /// Path of a gun's definition file under the content folder; for example, nf.m1911 gives
    /// Guns/nf.m1911/gun.json.
    /// </summary>
    private static string Json(string id) => Path.Combine(Host.Content, "Guns", id, "gun.json");

    /// <summary>
    /// Runs one console line and returns the lines logged while it ran.
    /// </summary>
    private static System.Collections.Generic.List<string> Run(string line) => Host.Capture(() => ConsoleScript.main.Execute(line));

    [Fact]
    public void ReloadTakesACompatibleDefinitionIntoLiveGunsAndKeepsTheirState()
    {
        string original = File.ReadAllText(Json("nf.m1911"));
        try
        {
            RshGun gun = GunTests.Ready("nf.m1911", FireModes.SemiAuto);
            GunJson previous = gun.prop;
            // These two values are set on the old state to see what a reload carries over. The
            // minigame ammo count stays behind on the old object, while the made-before flag must
            // survive.
            previous.minigame.dCurrentAmmo = 3;
            int slot = Recipes.recipes.FindIndex(recipe => recipe.result.id == "nf.m1911");
            Recipes.recipes[slot].hasMadeBefore = true;
            // These are compatible edits, damage 30 to 99 and craft INT 5 to 6, so the live gun
            // should take the new definition in place.
            File.WriteAllText(Json("nf.m1911"), original.Replace("\"animalDamage\": 30", "\"animalDamage\": 99").Replace("\"craftInt\": 5", "\"craftInt\": 6"));
            Assert.Contains(Run("nf_reload"), line => line.EndsWith("Reloaded nf.m1911; 1 live copies updated."));
            Assert.NotSame(previous, gun.prop);
            Assert.Same(Plugin.GunDefinitions["nf.m1911"], gun.prop);
            Assert.Equal(99f, gun.prop.ammoTypes[0].animalDamage);
            // The loaded magazine and its 7 rounds stay. The new definition starts with
            // dCurrentAmmo at 0 instead of the 3 set on the old one.
            Assert.Equal(("smallmagazine", 7), (gun.mag, gun.rounds.Count(round => round >= 0)));
            Assert.Equal(0, gun.prop.minigame.dCurrentAmmo);
            // The recipe keeps its slot and its made-before flag but takes the new INT.
            Assert.Equal((slot, 6, true), (Recipes.recipes[slot].index, Recipes.recipes[slot].INT, Recipes.recipes[slot].hasMadeBefore));

            // Changing the feed type from Magazine to Barrel alters the structure. Without
            // --destroy the command refuses it, and the old definition stays registered.
            File.WriteAllText(Json("nf.m1911"), original.Replace("\"feedType\": \"Magazine\"", "\"feedType\": \"Barrel\""));
            Assert.Contains(Run("nf_reload nf.m1911"), line => line.Contains("changes the gun's structure"));
            Assert.Equal(FeedKind.Magazine, Plugin.GunDefinitions["nf.m1911"].feedType);
            // hasLaser is also a structural change. With --destroy it is accepted by removing the
            // live copy, which reads as null after the next frame.
            File.WriteAllText(Json("nf.m1911"), original.Replace("\"internalCapacity\": 1", "\"internalCapacity\": 1, \"hasLaser\": true"));
            Assert.Contains(Run("nf_reload nf.m1911 --destroy"), line => line.EndsWith("Reloaded nf.m1911; 1 live copies removed."));
            EngineLoop.RunFrame();
            Assert.True(gun == null);
            Assert.True(Plugin.GunDefinitions["nf.m1911"].hasLaser);
        }
        finally
        {
            File.WriteAllText(Json("nf.m1911"), original);
            Run("nf_reload nf.m1911 --destroy");
        }
    }

    [Fact]
    public void ReloadRefusesWhatItCannotDo()
    {
        string usage = "Usage: nf_reload";
        // With no gun in hand, a bare nf_reload gets the usage line. So do an unknown id, two ids,
        // a repeated flag and a path.
        foreach (string line in new[] { "nf_reload", "nf_reload nf.none", "nf_reload nf.mp5 nf.saiga", "nf_reload nf.mp5 --destroy --destroy", "nf_reload ../nf.mp5" })
            Assert.Contains(Run(line), log => log.Contains(usage));
        GunJson mp5 = Plugin.GunDefinitions["nf.mp5"];
        RshGun gun = GunTests.Ready("nf.m1911", FireModes.SemiAuto);
        gun.OnInventoryUse();
        // While the gun minigame is open, reload is refused even for the held gun.
        MinigameManager.instance.IsManipulatingGun = true;
        Assert.Contains(Run("nf_reload"), log => log.Contains("Put the gun down"));
        MinigameManager.instance.IsManipulatingGun = false;
        string original = File.ReadAllText(Json("nf.mp5"));
        try
        {
            // Unparseable JSON is reported, and the old definition stays, as the Same check at the
            // end shows.
            File.WriteAllText(Json("nf.mp5"), "{ broken");
            Assert.Contains(Run("nf_reload nf.mp5"), log => log.Contains("Could not reload nf.mp5: "));
            // Once a session is hosted, the command refuses to run.
            Multiplayer.StartHost(Host.Player);
            Assert.Contains(Run("nf_reload nf.mp5"), log => log.Contains("only works in single player"));
        }
        finally
        {
            Multiplayer.Stop();
            File.WriteAllText(Json("nf.mp5"), original);
        }
        Assert.Same(mp5, Plugin.GunDefinitions["nf.mp5"]);
    }

    [Fact]
    public void SuicideShootsThePlayerWithAReadyGunAndAClientAsksTheHost()
    {
        // suicide first needs a gun and then a ready one; Safe fire mode counts as not ready.
        Assert.Contains(Run("suicide"), line => line.EndsWith("You carry no gun."));
        RshGun gun = GunTests.Ready("nf.m1911", FireModes.Safe);
        Assert.Contains(Run("suicide"), line => line.EndsWith("Your gun is not ready to fire."));
        gun.fireMode = FireModes.SemiAuto;
        // The shot must hurt the player, leave happiness at 40 and spend one of the 7 rounds.
        Host.Player.happiness = 40f;
        Run("suicide");
        Assert.True(Host.Player.limbs[0].skinHealth < 100f && Host.Player.brainHealth < 100f);
        Assert.Equal(40f, Host.Player.happiness);
        Assert.Equal(6, gun.rounds.Count(round => round >= 0));

        try
        {
            Multiplayer.StartHost(GunTests.Dummy(new Vector2(20f, 0f)));
            ScavPlayer client = Multiplayer.AddPlayer(Host.Player, "client", true);
            EngineLoop.RunFrames(20);
            // Run as a client, the command still fires the same gun, taking the count from 6 to 5.
            Multiplayer.AsClient(client, () => Run("suicide"));
            Assert.Equal(5, gun.rounds.Count(round => round >= 0));
        }
        finally { Multiplayer.Stop(); }
    }

    [Fact]
    public void CompatibleStateRules()
    {
        // Builds a magazine-fed definition with two ammo types; any extra JSON goes in before the
        // closing brace.
        GunJson Make(string extra = "") => Newtonsoft.Json.JsonConvert.DeserializeObject<GunJson>("""{ "feedType": 1, "ammoTypes": [ { "round": "a" }, { "round": "b" } ] """ + extra + "}");
        // An empty magazineType list matches an absent one, and a changed fullName is compatible.
        Assert.True(GunReimport.HasCompatibleState(Make(), Make(""", "magazineType": [] """)));
        Assert.True(GunReimport.HasCompatibleState(Make(""", "magazineType": ["m"] """), Make(""", "magazineType": ["m"], "fullName": "x" """)));
        // Each of these makes the definitions incompatible: feed type, internal capacity, laser,
        // retract, or a magazine type added.
        foreach (string change in new[] { """, "feedType": 2 """, """, "internalCapacity": 2 """, """, "hasLaser": true """, """, "needRetract": true """, """, "magazineType": ["m"] """ })
            Assert.False(GunReimport.HasCompatibleState(Make(), Make(change)));
        GunJson reordered = Make();
        reordered.ammoTypes.Reverse();
        // Reversing the order of the ammo types breaks compatibility, and a null new definition is
        // never compatible.
        Assert.False(GunReimport.HasCompatibleState(Make(), reordered));
        Assert.False(GunReimport.HasCompatibleState(Make(), null));
    }
}
