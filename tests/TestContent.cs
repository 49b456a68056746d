namespace NewFirearms.Tests;

/// <summary>
/// Content the tests add to the shipped content before the plug-in loads it: a gun with many
/// faults, malformed JSON, a tube gun that copies a sprite, configures a sound and still uses a
/// legacy prefix, a battery gun with its battery, cell and explosive tethered shot, and a rifle
/// magazine that takes two kinds of rounds.
/// </summary>
public static class TestContent
{
    public static readonly string[] Pngs =
    {
        "Guns/nf.zcopy/normal.png", "Guns/nf.zcopy/racked.png", "Guns/nf.zvolt/normal.png", "Guns/nf.zvolt/racked.png",
        "Guns/nf.zvolt/ui.png", "Mags/nf.zpack/item.png", "Rounds/nf.zcell/item.png",
        "Mags/riflemagazine/item.png"
    };

    public static readonly (string, string)[] Files =
    {
        ("Guns/nf.broken/gun.json", """{ "feedType": 9, "internalCapacity": 0, "ppu": -1, "fireModes": [], "ammoTypes": [], "normalTexturePath": "missing" }"""),
        ("Guns/nf.malformed/gun.json", """{ "fullName": """),
        ("Guns/nf.zcopy/shot.wav", "RIFF"),
        ("Guns/nf.zcopy/gun.json", """
            { "fullName": "Test pump", "feedType": "Tube", "internalCapacity": 4, "fireModes": [0, 1, 2, 4], "hasLaser": true,
              "normalTexturePath": "normal", "rackedTexturePath": "racked", "rackSpritePath": "COPY__Guns/nf.m1911/casing", "shootAudioPath": "shot",
              "ammoTypes": [ { "round": "12gauge", "pellets": 3, "animalDamage": 10, "casingSprite": "COPY__Guns/nf.m1911/casing" },
                             { "round": "newfirearms.12gaugeslug", "animalDamage": 50, "caseless": true } ] }
            """),
        ("Guns/nf.zvolt/gun.json", """
            { "fullName": "Test volt", "feedType": "Battery", "internalCapacity": 1, "fireModes": [0, 2], "magazineType": ["zvolt"],
              "batteryDrainPerShot": 0.25, "needRetract": true, "batteryDrainPerRetract": 0.1, "hasFlashlight": true,
              "normalTexturePath": "normal", "rackedTexturePath": "racked",
              "minigame": { "mainExperimentPath": "ui", "mainMilkyTriggerOnPath": "ui", "mainMilkyTriggerOffPath": "ui", "mainDunePath": "ui", "flashlightTogglePath": "ui" },
              "ammoTypes": [ { "round": "nf.zcell", "animalDamage": 40, "explosionParams": { "minimumTravelDistance": 3, "projectileVelocity": 40, "range": 1 } } ] }
            """),
        ("Mags/nf.zpack/mag.json", """{ "type": "Battery", "capacity": 2, "ammoTypes": ["nf.zcell"], "magazineType": ["zvolt"] }"""),
        ("Mags/riflemagazine/mag.json", """{ "type": "Regular", "capacity": 5, "ammoTypes": ["556round", "9mmround"], "magazineType": ["zrifle"] }"""),
        ("Rounds/nf.zcell/round.json", """{ "fullName": "Cell" }""")
    };
}
