// Stand-in for the game: the vanilla gun and ammo components and the guard who drops a pistol.
using System.Runtime.CompilerServices;
using UnityEngine;

public class GunScript : MonoBehaviour
{
    public enum RoundInChamber { Empty, HasBullet, Jammed, Good = HasBullet }
    public enum AmmoType { ninemm, FivefiveSix, Buckshot, Pistol = ninemm, Rifle = FivefiveSix }
    public enum FiringMode { SemiAutomatic, FullAutomatic, Burst }
    public enum FeedType { MagAmount, SingleAmount }

    public Body body;
    public Transform barrel;
    public bool hasMag, racked, lastRacked, safe, triggerPressed;
    public int roundsInMag, magCapacity = 8;
    public RoundInChamber roundInChamber;
    public AmmoType ammoType;
    public FiringMode firingMode;
    public FeedType feedType;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        body = transform.parent != null && transform.parent.TryGetComponent(out InventorySlot slot) ? slot.body : null;
    }

    public void Fire()
    {
        if (safe || roundInChamber != RoundInChamber.HasBullet) { Sound.Play("guntrigger", transform.position); return; }
        Sound.Play("gunpistolshot", transform.position);
        roundInChamber = hasMag && roundsInMag > 0 ? RoundInChamber.HasBullet : RoundInChamber.Empty;
        if (roundInChamber == RoundInChamber.HasBullet) roundsInMag--;
    }

    // Takes the magazine item in; the item is used up.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadMag(AmmoScript ammo)
    {
        if (ammo == null || ammo.itemType != AmmoScript.AmmoItemType.Magazine) return;
        if (hasMag) UnloadMag();
        hasMag = true;
        ammoType = ammo.ammoType;
        roundsInMag = ammo.rounds;
        Sound.Play("gunloadmag", transform.position);
        Destroy(ammo.gameObject);
    }

    // Drops the magazine as a new item with the rounds left in it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnloadMag()
    {
        if (!hasMag) return;
        GameObject magazine = Utils.Create(AmmoScript.AmmoTypeToMagazine(ammoType), transform.position);
        if (magazine != null && magazine.TryGetComponent(out AmmoScript ammo)) ammo.rounds = roundsInMag;
        hasMag = false;
        roundsInMag = 0;
        Sound.Play("gununloadmag", transform.position);
        if (body != null && magazine != null) body.AutoPickUpItem(magazine.GetComponent<Item>());
    }
}

public class AmmoScript : MonoBehaviour
{
    public enum AmmoItemType { Magazine, Box }
    public GunScript.AmmoType ammoType;
    public AmmoItemType itemType;
    public int maxRounds, rounds;

    public static string AmmoTypeToMagazine(GunScript.AmmoType type) =>
        type == GunScript.AmmoType.Buckshot ? "boxof12gauge" : type == GunScript.AmmoType.Rifle ? "riflemagazine" : "smallmagazine";

    public static string AmmoTypeToItem(GunScript.AmmoType type) =>
        type == GunScript.AmmoType.Buckshot ? "12gauge" : type == GunScript.AmmoType.Rifle ? "556round" : "9mmround";
}

public class GuardScript : MonoBehaviour
{
    public int ammo = 7;
    public bool dead;

    // The guard falls and drops his pistol with what is left of his ammo.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Die()
    {
        if (dead) return;
        dead = true;
        GameObject pistol;
        DropLoot(pistol = Utils.Create("pistol", transform.position, 0f), ammo);
        GunScript gun = pistol.GetComponent<GunScript>();
        gun.hasMag = ammo >= 0;
        gun.roundsInMag = ammo > 0 ? Mathf.Min(ammo - 1, gun.magCapacity) : 0;
        gun.roundInChamber = ammo > 0 ? GunScript.RoundInChamber.HasBullet : GunScript.RoundInChamber.Empty;
        Sound.Play("guarddeath", transform.position);
    }

    // Rounds beyond a full magazine and the chamber fall loose beside the pistol.
    private static void DropLoot(GameObject pistol, int ammo)
    {
        for (int extra = ammo - 9; extra > 0; extra--) Utils.Create("9mmround", pistol.transform.position);
    }
}
