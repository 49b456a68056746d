/*
 * Checks the shipped content once the game is up. Items register and spawn with their definitions,
 * faulty configs are logged while the rest load, copied sprites and sounds resolve, mod recipes
 * fill vanilla recipe slots, and magazine value and trader stock follow the configs. Every test
 * reads Host.Player first and none resets, so all of them see the same loaded state.
 */
using System.IO;
using System.Linq;
using CUCoreLib.Data;
using CUCoreLib.Registries;
using UnityEngine;
using Xunit;

namespace NewFirearms.Tests;

public class ContentTests
{
    [Fact]
    public void ShippedItemsRegisterAndSpawnWithTheirDefinitions()
    {
        _ = Host.Player;
        RshGun gun = Host.Spawn<RshGun>("nf.m1911");
        Assert.Same(Plugin.GunDefinitions["nf.m1911"], gun.prop);
        Assert.True(gun.existed);
        // A spawned gun holds one entry and no round, since elsewhere rounds are counted as
        // entries of 0 or more.
        Assert.Equal(new sbyte[] { -2 }, gun.rounds);
        Assert.NotNull(gun.GetComponent<SpriteRenderer>().sprite);
        RshMag magazine = Host.Spawn<RshMag>("nf.mp5mag");
        Assert.True(magazine.existed);
        // A fresh magazine has 30 slots, yet it shows the empty sprite of its definition.
        Assert.Equal(30, magazine.rounds.Count);
        Assert.Equal(Plugin.MagazineDefinitions["nf.mp5mag"].emptySprite, magazine.GetComponent<SpriteRenderer>().sprite);
        Assert.NotNull(Utils.Create("nf.12gaugeslug", Vector2.zero).GetComponent<Item>());
        // nf.m1911 enters the loot pool with the value 2.
        Assert.Equal(2, ItemRegistry.LootPool["nf.m1911"]);
        CustomItemInfo round = null;
        // The id 9mmround, which has no nf. prefix, also has custom item info.
        Assert.True(ItemRegistry.TryGetCustomInfo("9mmround", ref round));
        Assert.Contains(Host.Logs, line => line.StartsWith("Info: New Firearms: Registered 5 guns"));
    }

    [Fact]
    public void FaultyAndMalformedConfigsAreReportedWhileTheRestLoads()
    {
        _ = Host.Player;
        // The faulty config yields exactly one log entry, with each bad field on its own '  - '
        // line.
        string broken = Host.Logs.Single(line => line.Contains("nf.broken"));
        Assert.Contains("Invalid config 'BepInEx/plugins/NewFirearms/Guns/nf.broken/gun.json'", broken);
        foreach (string field in new[] { "feedType", "internalCapacity", "ppu", "ammoTypes", "fireModes", "normalTexturePath", "rackedTexturePath" })
            Assert.Contains("\n  - " + field + ":", broken);
        // Malformed JSON is logged as an error of its own. Only the faulty gun is skipped;
        // nf.zvolt, loaded alongside, is registered.
        Assert.Contains(Host.Logs, line => line.StartsWith("Error: [NewFirearms] Invalid JSON in 'BepInEx/plugins/NewFirearms/Guns/nf.malformed/gun.json'"));
        Assert.DoesNotContain("nf.broken", Plugin.GunDefinitions.Keys);
        Assert.Contains("nf.zvolt", Plugin.GunDefinitions.Keys);
    }

    [Fact]
    public void CopiedSpritesConfiguredSoundsAndLegacyPrefixes()
    {
        _ = Host.Player;
        GunJson copy = Plugin.GunDefinitions["nf.zcopy"];
        // The rack sprite and the loaded casing sprite are one Sprite object, 4 pixels wide.
        Assert.Same(copy.rackSprite, copy.ammoTypes[0].loadedCasingSprite);
        Assert.Equal(4, copy.rackSprite.texture.width);
        // The sound names are read only after two frames have run.
        EngineLoop.RunFrames(2);
        Assert.Equal("shot", copy.shootAudio.name);
        Assert.Equal("guntrigger", copy.unshootAudio.name);
        // Both the definition and the file on disk hold the prefixed round id.
        Assert.Equal("nf.12gaugeslug", copy.ammoTypes[1].round);
        Assert.Contains("\"nf.12gaugeslug\"", File.ReadAllText(Path.Combine(Host.Content, "Guns/nf.zcopy/gun.json")));
    }

    [Fact]
    public void ModRecipesTakeTheVanillaPlacesAndTheRestAreAppended()
    {
        _ = Host.Player;
        // Which mod recipe takes which slot follows the order the file system lists the folders
        // in: the slots of makeshiftrifle, smallmagazine, riflemagazine and boxof12gauge hold mod
        // recipes, and the rest follow the vanilla ones.
        Assert.Equal(new[] { "rippeddressing", "mod", "mod", "bandage", "mod", "mod", "mod" }, Recipes.recipes.Select(recipe => Plugin.recipes.Contains(recipe) ? "mod" : recipe.result.id));
        // After placement, every recipe's index equals its position in the list.
        Assert.All(Recipes.recipes, recipe => Assert.Equal(Recipes.recipes.IndexOf(recipe), recipe.index));
        Recipe saiga = Recipes.recipes.Single(recipe => recipe.result.id == "nf.saiga");
        Assert.Equal(8, saiga.INT);
        // The saiga needs hammering level 3 without the tool being used up, cutting level 2 and
        // four specific items.
        Assert.Contains(saiga.items, item => item.quality?.type == "hammering" && item.quality.level == 3 && !item.destroyItem);
        Assert.Contains(saiga.items, item => item.quality?.type == "cutting" && item.quality.level == 2);
        Assert.Equal(4, saiga.items.Count(item => item.specific));
        Assert.Equal(2, Recipes.recipes.Single(recipe => recipe.result.id == "nf.12gaugeslug").result.amount);
    }

    [Fact]
    public void MagazineValueFollowsItsFillAndTheTraderSellsWhatConfigsAllow()
    {
        _ = Host.Player;
        RshMag magazine = Host.Spawn<RshMag>("smallmagazine");
        ItemInfo info = magazine.it.Stats;
        // Value scales with fill: 0 of 7 is worth 0 and 7 of 7 is worth 30, so 3 of 7 gives
        // round(30 × 3 / 7) = round(12.86) = 13.
        Assert.Equal(0, info.GetValue(magazine.it));
        magazine.Fill(0, 7);
        Assert.Equal(30, info.GetValue(magazine.it));
        magazine.Fill(0, 3);
        Assert.Equal(Mathf.RoundToInt(30 * 3 / 7f), info.GetValue(magazine.it));
        Trader trader = Object.FindObjectOfType<Trader>();
        // The first six stock ids come in a fixed order; the rest are compared after sorting, so
        // their order does not matter.
        Assert.Equal(new[] { "medkit", "bandage", "9mmround", "12gauge", "nf.m1911", "nf.mp5" }, trader.stock.Take(6));
        Assert.Equal(new[] { "nf.mp5mag", "smallmagazine" }, trader.stock.Skip(6).OrderBy(id => id));
    }
}
