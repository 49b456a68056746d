/*
 * Checks ConfigValidation's rules for guns, minigames, magazines and rounds by comparing the
 * exact, ordered field paths of the errors it reports. All errors arrive in one
 * ConfigValidationException, one per line. Errors splits that message and Fields keeps the text
 * before ': '. The last test loads a gun through ItemLoader to see that an unreadable PNG is
 * reported under its field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Xunit;

namespace NewFirearms.Tests;

public class ConfigValidationTests
{
    private static readonly string Folder = Path.Combine(Host.Content, "Guns/nf.m1911");

    /// <summary>
    /// Each error line starts with a four-character bullet, '  - ' as in the loader message below,
    /// which Substring(4) drops. No exception gives an empty list. The cached function answers
    /// whether a COPY__ sprite key exists and by default answers no.
    /// </summary>
    private static List<string> Errors(Action<ConfigValidation> check, Func<string, bool> cached = null)
    {
        try { check(new ConfigValidation(Folder, cached ?? (_ => false))); }
        catch (ConfigValidationException exception) { return exception.Message.Split('\n').Select(line => line.Substring(4)).ToList(); }
        return new List<string>();
    }

    /// <summary>
    /// The base JSON is a valid magazine-fed gun whose textures are files in the nf.m1911 folder.
    /// The caller's fields come after it and override it. Replace makes a repeated list such as
    /// fireModes replace the earlier one instead of adding to it.
    /// </summary>
    private static GunJson Gun(string json) => JsonConvert.DeserializeObject<GunJson>(
        """{ "feedType": 1, "fireModes": [0, 2], "magazineType": ["m1911"], "normalTexturePath": "normal", "rackedTexturePath": "racked", "ammoTypes": [ { "round": "9mmround" } ], """ + json + " }", new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });

    /// <summary>
    /// For example, 'ppu: ...' gives 'ppu'.
    /// </summary>
    private static string[] Fields(List<string> errors) => errors.Select(error => error.Substring(0, error.IndexOf(": "))).ToArray();

    [Fact]
    public void GunRules()
    {
        Assert.Empty(Errors(check => check.Gun(Gun(""" "fullName": "ok" """ ))));
        // One error is reported per rule broken, in the validator's order. batteryDrainPerRetract
        // breaks two rules, so it is listed twice, and fireModes[1] points at the out-of-range 5.
        Assert.Equal(new[] { "needRetract", "batteryDrainPerRetract", "batteryDrainPerRetract", "hasFlashlight", "minigame", "minigame.flashlightTogglePath", "internalCapacity", "fireModes[1]" },
            Fields(Errors(check => check.Gun(Gun(""" "needRetract": true, "batteryDrainPerRetract": 2, "hasFlashlight": true, "internalCapacity": 3, "fireModes": [0, 5 ] """)))));
        // The second ammo type is valid, so each ammo error points at index 0; feedType 5 shows up
        // as a batteryDrainPerShot error.
        Assert.Equal(new[] { "batteryDrainPerShot", "ammoTypes", "ammoTypes[0].round", "ammoTypes[0].additionalStun", "ammoTypes[0].explosionParams.projectileVelocity", "ammoTypes[0].explosionParams.minimumTravelDistance" },
            Fields(Errors(check => check.Gun(Gun(""" "feedType": 5, "ammoTypes": [ { "additionalStun": -1, "explosionParams": { "projectileVelocity": 0, "minimumTravelDistance": -1 } }, { "round": "x" }  ] """)))));
        // Asset paths are checked against the folder ('gone' is missing), while COPY__ paths go to
        // the cache. A magazine texture is named by its quoted key, an infinite ppu fails, and
        // craftable without a recipe fails.
        Assert.Equal(new[] { "spawnFrequency", "ppu", "magazineType", "recipe", "normalTexturePath", "rackedTexturePath", "bulletsSpritesPath", "magazineTexturesPath['m']" },
            Fields(Errors(check => check.Gun(Gun(""" "spawnFrequency": -1, "ppu": "Infinity", "magazineType": null, "craftable": true, "normalTexturePath": "COPY__Guns/x", "rackedTexturePath": "gone", "bulletsSpritesPath": ["normal"], "magazineTexturesPath": { "m": "gone" } """)))));
        // A COPY__ path missing from the cache is an error; the same path passes once the cache
        // lookup reports it.
        Assert.Contains("cached sprite 'COPY__Guns/a/b' does not exist", Errors(check => check.Gun(Gun(""" "rackSpritePath": "COPY__Guns/a/b" """)))[0]);
        Assert.Empty(Errors(check => check.Gun(Gun(""" "rackSpritePath": "COPY__Guns/a/b" """)), key => key == "COPY__Guns/a/b"));
        // A null definition throws instead of passing.
        Assert.Throws<ConfigValidationException>(() => new ConfigValidation(Folder, _ => false).Gun(null));
    }

    [Fact]
    public void MinigameRules()
    {
        // These are the four main sprite paths a minigame needs; with only these set, it is valid.
        string main = """ "mainExperimentPath": "normal", "mainMilkyTriggerOnPath": "normal", "mainMilkyTriggerOffPath": "normal", "mainDunePath": "normal" """;
        Assert.Empty(Errors(check => check.Gun(Gun("\"minigame\": {" + main + "}"))));
        // One minigame breaks many rules at once. A hand Y of -0.49 passes while a barrel Y of
        // -0.51 fails, the barrel X/Y pair is also judged together, and pumpOutsideWindow fails
        // two different rules.
        Assert.Equal(new[] { "minigame.inertiaBarrelYPosition", "minigame.inertiaBarrelXPosition / inertiaBarrelYPosition", "minigame.ammos", "minigame.dCurrentAmmo", "minigame.initialized", "minigame.sliderFrontPath", "minigame.pumpOutsideWindow", "minigame.rackedToUnracked", "minigame.magazinePaths", "minigame.pumpOutsideWindow" },
            Fields(Errors(check => check.Gun(Gun(""" "minigame": { """ + main + """, "inertiaHandYPosition": -0.49, "inertiaBarrelXPosition": 0.01, "inertiaBarrelYPosition": -0.51, "ammos": ["a", "b"], "dCurrentAmmo": 1, "initialized": true, "grabOnSlider": true, "pumpOutsideWindow": true, "rackByRotation": true, "unrackedToRacked": 0.8, "rackedToUnracked": 0.2, "canUseFannyPack": true } """)))));
        // Key 'm' has a magazine path but no ammo paths, and 'n' has an empty ammo list; each is
        // reported under its own key.
        Assert.Equal(new[] { "minigame.mainDunePath", "minigame.ammosInMagazinePaths['m']", "minigame.ammosInMagazinePaths['n']" },
            Fields(Errors(check => check.Gun(Gun(""" "minigame": { "mainExperimentPath": "normal", "mainMilkyTriggerOnPath": "normal", "mainMilkyTriggerOffPath": "normal", "magazinePaths": { "m": "normal" }, "ammosInMagazinePaths": { "n": [] } } """)))));
    }

    [Fact]
    public void MagazineAndRoundRules()
    {
        // This magazine's only fault is the missing item sprite.
        MagJson mag = JsonConvert.DeserializeObject<MagJson>("""{ "type": "Regular", "capacity": 7, "ammoTypes": ["9mmround"], "magazineType": [] }""");
        Assert.Equal(new[] { "item sprite" }, Fields(Errors(check => check.Magazine(mag))));
        // A missing magazineType fails, unlike the empty list above. Type 7 and capacity 70000 are
        // out of range, and the empty round id is named by its index.
        mag = JsonConvert.DeserializeObject<MagJson>("""{ "type": 7, "capacity": 70000, "ammoTypes": [""], "craftable": true, "nonEmptySpritePath": "gone" }""");
        Assert.Equal(new[] { "type", "capacity", "ammoTypes[0]", "magazineType", "recipe", "item sprite", "nonEmptySpritePath" }, Fields(Errors(check => check.Magazine(mag))));
        // A round that is only marked craftable lacks a recipe, a craftAmount and a sprite.
        Assert.Equal(new[] { "recipe", "craftAmount", "item sprite" }, Fields(Errors(check => check.Round(new RoundJson { craftable = true }))));
    }

    [Fact]
    public void LoaderReportsUnreadableAssetsUnderTheirField()
    {
        _ = Host.Player;
        string folder = Path.Combine(Plugin.Root, "Guns", "nf.unreadable");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "normal.png"), "not a png");
        File.Copy(Path.Combine(Host.Content, "Guns/nf.m1911/racked.png"), Path.Combine(folder, "racked.png"), true);
        // The reimport is opened around a single load, and EndReimport always runs in finally.
        ItemLoader.BeginReimport();
        try
        {
            var error = Assert.Throws<ConfigValidationException>(() => ItemLoader.LoadGun("nf.unreadable", folder, Gun("")));
            // The decode failure is filed under normalTexturePath, exception type first.
            Assert.StartsWith("  - normalTexturePath: InvalidDataException: Could not decode PNG file", error.Message);
        }
        finally { ItemLoader.EndReimport(); }
        // The gun that failed to load is not registered.
        Assert.False(Plugin.GunDefinitions.ContainsKey("nf.unreadable"));
    }
}
