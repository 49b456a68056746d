// Stand-in for the game: what the game does at start (language, settings, recipes, the world, the
// console, the tutorial and a player body), and the vanilla item table.
using System;
using UnityEngine;

public static class GameBoot
{
    public static Body Boot()
    {
        Locale.LoadLanguage();
        Settings.ApplyAll();
        RunSettings.NewRun();
        Recipes.Initialize();
        WorldGeneration.Create();
        new GameObject("Observer").AddComponent<SpriteRenderer>().gameObject.AddComponent<Observer>();
        new GameObject("GlobalDark").AddComponent<GlobalDark>();
        new GameObject("Console").AddComponent<ConsoleScript>();
        new GameObject("Tutorial").AddComponent<TutorialHandler>();
        GameObject trader = new GameObject("Trader");
        trader.transform.position = new Vector2(30f, 0f);
        trader.AddComponent<Trader>().Restock();
        Body body = Body.CreateBody(Vector2.zero);
        new GameObject("PlayerCamera").AddComponent<PlayerCamera>().body = body;
        return body;
    }
}

public static class VanillaItems
{
    private static readonly Sprite blank = Sprite.Create(new Texture2D(8, 8), new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f), 8);

    private static ItemInfo Add(string id, string category, float weight, string tags = "", Action<GameObject> setup = null)
    {
        ItemInfo info = new ItemInfo { fullName = id, description = id, category = category, weight = weight, tags = tags, value = 10, sprite = blank, prefabSetup = setup };
        info.SetTags();
        Item.GlobalItems[id] = info;
        return info;
    }

    private static Action<GameObject> Gun(GunScript.AmmoType type) => go => go.AddComponent<GunScript>().ammoType = type;

    private static Action<GameObject> Ammo(GunScript.AmmoType type, AmmoScript.AmmoItemType kind, int rounds) => go =>
    {
        AmmoScript ammo = go.AddComponent<AmmoScript>();
        ammo.ammoType = type;
        ammo.itemType = kind;
        ammo.maxRounds = ammo.rounds = rounds;
    };

    private static Action<GameObject> Holder(float maxWeight) => go => go.AddComponent<Container>().maxWeight = maxWeight;

    // A creature holds on to the block it is placed on: it neither falls nor is pushed away.
    private static Action<GameObject> Creature(float seeDistance) => go =>
    {
        go.layer = LayerMask.NameToLayer("Descriptor");
        go.GetComponent<Rigidbody2D>().bodyType = RigidbodyType2D.Static;
        go.AddComponent<BuildingEntity>();
        go.AddComponent<SpiderHandler>().seeDistance = seeDistance;
    };

    private static void Medical(string id, Action<Limb> treat)
    {
        ItemInfo info = Add(id, "medical", 0.2f);
        info.usableOnLimb = true;
        info.limbAction = (body, item, limb) => treat(limb);
    }

    public static void Register()
    {
        Add("pistol", "weapon", 1f, "cangetwet,gun", Gun(GunScript.AmmoType.Pistol));
        Add("makeshiftrifle", "weapon", 3f, "cangetwet,gun", Gun(GunScript.AmmoType.Rifle));
        Add("9mmround", "utility", 0.01f, "bullet");
        Add("556round", "utility", 0.02f, "bullet");
        Add("12gauge", "utility", 0.04f, "bullet");
        Add("casing", "utility", 0.01f);
        Add("smallmagazine", "utility", 0.2f, "belttool", Ammo(GunScript.AmmoType.Pistol, AmmoScript.AmmoItemType.Magazine, 8));
        Add("riflemagazine", "utility", 0.3f, "belttool", Ammo(GunScript.AmmoType.Rifle, AmmoScript.AmmoItemType.Magazine, 20));
        Add("boxof12gauge", "utility", 0.4f, "belttool", Ammo(GunScript.AmmoType.Buckshot, AmmoScript.AmmoItemType.Box, 12));
        Add("thornslinger", "weapon", 2f, "cangetwet,gun", Gun(GunScript.AmmoType.Pistol));
        Add("medkit", "medical", 1f, "", Holder(4f));
        Add("autopump", "medical", 1f);
        ItemInfo fannypack = Add("fannypack", "utility", 0.5f, "", Holder(6f));
        fannypack.wearable = true;
        fannypack.wearSlot = "torsofront";
        ItemInfo bandolier = Add("bandolier", "utility", 0.5f, "", Holder(6f));
        bandolier.wearable = true;
        bandolier.wearSlot = "bandolier";
        Medical("tweezers", limb => limb.shrapnel = Mathf.Max(0, limb.shrapnel - 1));
        Medical("rippeddressing", limb => limb.bleedAmount *= 0.5f);
        Medical("bandage", limb => limb.bleedAmount = 0f);
        Medical("antisepticmush", limb => limb.infectionAmount = 0f);
        Medical("tourniquet", limb => limb.bleedAmount = 0f);
        Medical("icepack", limb => limb.pain = Mathf.Max(0f, limb.pain - 30f));
        Add("wallbiter", "creature", 10f, "", Creature(20f));
        Add("thornbackyoung", "creature", 10f, "", Creature(30f));
    }
}
