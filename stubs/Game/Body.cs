// Stand-in for the game: the creature body, its limbs, inventory hands and wearables, and bark.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum SkillsType { strength, firearms, medical, crafting }

public class Skills
{
    public readonly Dictionary<int, float> exp = new Dictionary<int, float>();
    public void AddExp(int skill, float amount) => exp[skill] = (exp.TryGetValue(skill, out float old) ? old : 0f) + amount;
}

public class Limb : MonoBehaviour
{
    public Body body;
    public float skinHealth = 100f, muscleHealth = 100f, bleedAmount, pain, infectionAmount;
    public int shrapnel;
    public bool infected, broken, dislocated;

    public void MendBone() => broken = false;
    public void UnDislocate() => dislocated = false;
}

public class SelfHarmer
{
    public Body body;
    public SelfHarmer(Body body) { this.body = body; }

    // A deeply unhappy body hurts itself with what it holds; the vanilla game knows its own guns.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AttemptHarm()
    {
        if (body.happiness > -50f || !body.alive) return;
        Item held = body.GetItem(body.handSlot);
        if (held != null && held.TryGetComponent(out GunScript gun) && gun.roundInChamber == GunScript.RoundInChamber.HasBullet && !gun.safe)
        {
            gun.roundInChamber = GunScript.RoundInChamber.Empty;
            Sound.Play("gunpistolshot", body.transform.position);
            body.limbs[0].skinHealth = 0f;
            body.brainHealth = 0f;
        }
    }
}

public class Body : MonoBehaviour
{
    public const int LimbCount = 16;
    public Limb[] limbs;
    public InventorySlot[] slots;
    public int handSlot, charType;
    public bool alive = true, conscious = true, isRight = true, forceWalk;
    public float eatTime, stunTime, happiness = 100f, traumaAmount, sicknessAmount, hearingDamage;
    public float bloodVolume = 100f, bloodOxygen = 100f, brainHealth = 100f, shock, fibrillationProgress;
    public bool fibrillationForced;
    public float internalBleeding, venomTotal, strokeAmount, septicShock, adrenaline, chloroform;
    public float heartRate = 80f, bloodPressure = 120f, consciousness = 100f;
    public float hunger = 100f, thirst = 100f, energy = 100f, stamina = 100f;
    public object mindWipe;
    public bool hearingProtection;
    public Vector3 targetLookPos;
    public Vector2 lastTimeStepVelocity;
    public Rigidbody2D rb;
    public Animator armsAnimator;
    public SelfHarmer harmer;
    public Skills skills = new Skills();
    public readonly Dictionary<string, Item> wearables = new Dictionary<string, Item>();

    public static Body CreateBody(Vector2 position)
    {
        GameObject go = new GameObject("Body");
        go.layer = LayerMask.NameToLayer("Body");
        go.transform.position = position;
        Body body = go.AddComponent<Body>();
        body.rb = go.AddComponent<Rigidbody2D>();
        body.rb.gravityScale = 0f;
        body.rb.position = position;
        body.armsAnimator = go.AddComponent<Animator>();
        go.AddComponent<PantSound>();
        body.harmer = new SelfHarmer(body);
        body.limbs = new Limb[LimbCount];
        for (int index = 0; index < LimbCount; index++)
        {
            GameObject part = new GameObject("Limb" + index);
            part.layer = LayerMask.NameToLayer("Limb");
            part.transform.SetParent(go.transform, false);
            part.transform.localPosition = new Vector3((index % 4 - 1.5f) * 0.3f, 1.5f - index / 4 * 0.6f, 0f);
            part.AddComponent<BoxCollider2D>().size = new Vector2(0.3f, 0.6f);
            body.limbs[index] = part.AddComponent<Limb>();
            body.limbs[index].body = body;
        }
        body.slots = new InventorySlot[2];
        for (int index = 0; index < 2; index++)
        {
            GameObject hand = new GameObject("Hand" + index);
            hand.transform.SetParent(body.limbs[1].transform, false);
            body.slots[index] = hand.AddComponent<InventorySlot>();
            body.slots[index].body = body;
            body.slots[index].index = index;
        }
        return body;
    }

    private void Update()
    {
        if (eatTime > 0f) eatTime = Mathf.Max(0f, eatTime - Time.deltaTime);
        if (stunTime > 0f) stunTime = Mathf.Max(0f, stunTime - Time.deltaTime);
        lastTimeStepVelocity = rb != null ? rb.velocity : Vector2.zero;
        if (alive && (brainHealth <= 0f || bloodVolume <= 0f)) Die();
        if (!alive || PlayerCamera.main == null || PlayerCamera.main.body != this) return;
        if (Input.GetKeyDown(KeyBinds.GetBind("switchhand"))) handSlot = 1 - handSlot;
        if (conscious) UseItemInHand();
    }

    // The arm animation turns the hand by the animator's gun angle, then the held gun is aimed.
    private void LateUpdate()
    {
        if (!alive) return;
        slots[handSlot].transform.localEulerAngles = new Vector3(0f, 0f, armsAnimator.GetFloat("gunangle") * (isRight ? 1f : -1f));
        HandleVisuals();
    }

    public void Die()
    {
        alive = conscious = false;
        Debug.Log("A body died.");
    }

    public void Ragdoll() => conscious = false;

    public bool HasHearingProtection() => hearingProtection;

    public IEnumerator Cry()
    {
        Sound.Play("cry", transform.position);
        yield return new WaitForSeconds(2f);
    }

    public Item GetItem(int slot) => slot >= 0 && slot < slots.Length ? slots[slot].Held : null;
    public bool HoldingItem(int slot) => GetItem(slot) != null;
    public bool HoldingItem(Item item) => item != null && (GetItem(0) == item || GetItem(1) == item);

    public bool PickUpItem(Item item, int slot)
    {
        if (item == null || HoldingItem(slot)) return false;
        item.Release();
        item.Stow(slots[slot].transform, true);
        return true;
    }

    public void AutoPickUpItem(Item item)
    {
        if (item == null || HoldingItem(item)) return;
        if (PickUpItem(item, handSlot) || PickUpItem(item, 1 - handSlot)) return;
        foreach (Item wearable in wearables.Values)
            if (wearable.TryGetComponent(out Container container))
            {
                container.LoadItem(item);
                if (item.transform.parent == container.transform) return;
            }
    }

    public Item DropItem(int slot)
    {
        Item item = GetItem(slot);
        if (item == null) return null;
        item.Release();
        item.transform.position = transform.position;
        return item;
    }

    public void WearWearable(Item item)
    {
        ItemInfo stats = item != null ? item.Stats : null;
        if (stats == null || !stats.wearable || GetWearableBySlotID(stats.wearSlot) != null) return;
        item.Release();
        item.Stow(transform, true);
        wearables[stats.wearSlot] = item;
    }

    public Item GetWearableBySlotID(string slot) => wearables.TryGetValue(slot, out Item item) && item != null ? item : null;

    public void DropWearable(Item item)
    {
        string slot = wearables.FirstOrDefault(pair => pair.Value == item).Key;
        if (slot == null) return;
        wearables.Remove(slot);
        item.Release();
        item.transform.position = transform.position;
    }

    public List<Item> GetAllItemsThorough()
    {
        List<Item> items = new List<Item>();
        void Add(Item item)
        {
            if (item == null || items.Contains(item)) return;
            items.Add(item);
            if (item.TryGetComponent(out Container container))
                foreach (Item inner in container.Items) Add(inner);
        }
        Add(GetItem(0));
        Add(GetItem(1));
        foreach (Item wearable in wearables.Values) Add(wearable);
        return items;
    }

    public bool FindByTagThorough(string tag, out Item item)
    {
        item = GetAllItemsThorough().FirstOrDefault(candidate => candidate.Stats != null && candidate.Stats.HasTag(tag));
        return item != null;
    }

    // Applies a held item's limb action, as the health panel does.
    public void UseItemOnLimb(Item item, Limb limb)
    {
        if (item != null && item.Stats != null && item.Stats.usableOnLimb) item.Stats.limbAction?.Invoke(this, item, limb);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItemInHand()
    {
        Item item = GetItem(handSlot);
        if (item != null && item.TryGetComponent(out GunScript gun) && Input.GetKeyDown(KeyBinds.GetBind("attack"))) gun.Fire();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanCombine(Item it1, Item it2)
    {
        return it1 != null && it2 != null && it1.TryGetComponent(out GunScript gun) && it2.TryGetComponent(out AmmoScript ammo) && ammo.itemType == AmmoScript.AmmoItemType.Magazine && gun.ammoType == ammo.ammoType;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CombineItems(Item it1, Item it2)
    {
        if (CanCombine(it1, it2)) it1.GetComponent<GunScript>().LoadMag(it2.GetComponent<AmmoScript>());
    }

    // Turns the held gun toward the look target; the arm animator keeps the angle.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleVisuals()
    {
        Item held = GetItem(handSlot);
        if (held == null || held.Stats == null || !held.Stats.HasTag("gun")) return;
        GunScript gun = held.GetComponent<GunScript>();
        Transform gunTransform = gun.transform;
        float facing = isRight ? 1f : -1f;
        Vector2 look = (Vector2)(targetLookPos - gunTransform.position);
        float target = Vector2.SignedAngle(Vector2.right * facing, look) * facing;
        float angle = armsAnimator.GetFloat("gunangle");
        angle = Mathf.Lerp(angle, target, Time.deltaTime * 10f);
        gunTransform.eulerAngles = new Vector3(0f, 0f, angle * facing);
        armsAnimator.SetFloat("gunangle", angle);
        if (gun != null) gun.lastRacked = gun.racked;
    }
}

public class PantSound : MonoBehaviour
{
    private void Update()
    {
        Body body = GetComponent<Body>();
        if (body != null && PlayerCamera.main != null && PlayerCamera.main.body == body && Input.GetKeyDown(KeyBinds.GetBind("bark"))) Bark();
    }

    // A bark keeps the mouth busy for half a second.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Bark()
    {
        Body body = GetComponent<Body>();
        if (body == null || !body.conscious || body.eatTime > 0f) return;
        body.eatTime = 0.5f;
        Sound.Play("bark", transform.position);
    }
}
