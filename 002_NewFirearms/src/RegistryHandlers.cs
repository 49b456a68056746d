/*
 * Holds the JSON-mapped shapes for mod settings, ammo stats, player damage and round items, plus
 * LaserPointer, the gun component that draws an aim beam. Sprite fields are JsonIgnore, so only
 * their path strings come from JSON. Each frame LaserPointer casts a ray along the gun's facing
 * and stretches a red line to the nearest qualifying hit, or to 200 units.
 */
using System.Collections.Generic;
using GunMinigame;
using Newtonsoft.Json;
using UnityEngine;

namespace NewFirearms;

public class SettingsJson
{
    public bool ignoreCourseLock;
    public bool compatabilityMode = true;
    /// <summary>
    /// When true, the server refuses magazine actions on items the player's body cannot reach.
    /// </summary>
    public bool strictSync = true;
    public float maxSliderValue = 4f;
    public float gunSyncRate = 0.5f;
    public float magSyncRate = 0.5f;
    public float projectileSyncRate = 0.1f;
}

public class AmmoInfo
{
    public bool piercing;
    public int pellets = 1;
    public string casingSprite;
    public string minigameCasingSprite;

    [JsonIgnore]
    public Sprite loadedCasingSprite;

    [JsonIgnore]
    public Sprite loadedMinigameCasingSprite;

    public string round;

    public float structureDamage;
    public float animalDamage;
    public float additionalStun;
    public PlayerDamage playerDamage;
    public FirearmExplosionParams explosionParams;
    public float knockback;

    public float muzzleRise;
    public float verticalSpread;
    public float loudness;

    public float conditionLoss;
    public bool caseless;
    public bool ragdollRecoil;
}

public class PlayerDamage
{
    public float traumaAmount;
    public float pain;
    public float adrenaline;
    public float skinDamage;
    public float muscleDamage;
    public float bleedAmount;
    public float wearableDamage;
    public float venomAmount;
    public float shrapnelChance;
    public float infectionChance;
    public float dislocationChance;
    public float fractureChance;
    public float internalBleed;
    public float brainDamage;
    public float disfigureChance;
    public float chloroformAmount;
}

public class RoundJson
{
    public string category = "utility";

    public string fullName;
    public string description;

    public float weight;
    public float slotRotation = -0f;
    public int value;
    public int recognition;
    public bool craftable;
    public List<string> recipe;
    public float craftHammering;
    public float craftCutting;
    public int craftInt;
    public int craftAmount;

    public float spawnFrequency = 1f;
}

public class LaserPointer : MonoBehaviour, ILaser
{
    public Item it;
    public LineRenderer lr;
    public Collider2D coll;

    private RshGun gun;

    public void Awake()
    {
        gun = GetComponent<RshGun>();
        coll = GetComponent<Collider2D>();
        it = GetComponent<Item>();
        // The line is drawn in local space, so its end point needs only an x distance along the
        // gun's right axis.
        lr = gameObject.AddComponent<LineRenderer>();
        lr.useWorldSpace = false;
        lr.startColor = Color.red;
        lr.endColor = Color.red;
        lr.startWidth = 0.2f;
        lr.endWidth = 0.2f;
        lr.positionCount = 2;
        lr.SetPosition(0, new Vector3(0f, 0f, -1f));
        lr.material = Observer.main.GetComponent<SpriteRenderer>().material;
    }

    public void Update()
    {
        var side = 1f;
        InventorySlot slot;
        // When the gun sits in an inventory slot of a body not facing right, the ray is cast along
        // -right.
        if (null != transform.parent
            && transform.parent.TryGetComponent(out slot)
            && !slot.body.isRight)
            side = -1f;

        var hits =
            Physics2D.RaycastAll(transform.position, transform.right * side, 200f,
                LayerMask.GetMask("Ground", "Body", "Limb", "Descriptor"));
        var hitFound = false;
        // Hits come in order of distance. The first one counts if it is not the gun's own collider
        // and is a hittable building, a body or limb not holding this gun, or any collider on
        // layer 6.
        foreach (var t in hits)
            if (t.collider != coll &&
                (t.collider.TryGetComponent(out BuildingEntity entity) && !entity.cantHit ||
                 t.collider.TryGetComponent(out Body body) && !body.HoldingItem(it) ||
                 t.collider.TryGetComponent(out Limb limb) && !limb.body.HoldingItem(it) ||
                 t.collider.gameObject.layer == 6))
            {
                lr.SetPosition(1, new Vector2(t.distance, 0f));
                hitFound = true;
                break;
            }

        // With no qualifying hit, the beam runs the full 200 units.
        if (!hitFound) lr.SetPosition(1, new Vector2(200, 0));
    }

    public void Toggle()
    {
        // The state is mirrored into gun.laserEnabled, and OnEnable or OnDisable shows or hides
        // the line along with the component.
        enabled = !enabled;
        gun.laserEnabled = enabled;
    }

    public bool IsEnabled()
    {
        return enabled;
    }

    public void OnDisable()
    {
        lr.enabled = false;
    }

    public void OnEnable()
    {
        lr.enabled = true;
    }
}
