// Stand-in for the game: items, their table, spawning, containers, inventory slots and saving.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

public class Recognition
{
    public int level;
    public Recognition(int level) { this.level = level; }
}

public class ItemDrop
{
    public string id;
    public float chance;
}

public class ItemInfo
{
    public string fullName, description, category = "utility", tags = "";
    public float weight, slotRotation;
    public int value;
    public Recognition rec = new Recognition(0);
    public bool usable, usableOnLimb, destroyAtZeroCondition, combineable, scaleWeightWithCondition, onlyHoldInHands, wearable;
    public string wearSlot;
    public Action<Body, Item> useAction;
    public Action<Body, Item, Limb> limbAction;
    // The stand-in's prefab: the sprite and the components every spawned copy gets.
    public Sprite sprite;
    public Action<GameObject> prefabSetup;
    private HashSet<string> tagSet = new HashSet<string>();

    public void SetTags() => tagSet = new HashSet<string>((tags ?? "").Split(',').Select(tag => tag.Trim()).Where(tag => tag.Length > 0));
    public bool HasTag(string tag) => tagSet.Contains(tag);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetValue(Item item) => value;
}

public class Item : MonoBehaviour
{
    public static readonly Dictionary<string, ItemInfo> GlobalItems = new Dictionary<string, ItemInfo>();
    // The game's own items are there before anything else can look.
    static Item() => VanillaItems.Register();
    public string id;
    public float condition = 1f;
    public Rigidbody2D rb;

    public ItemInfo Stats => GlobalItems.TryGetValue(id, out ItemInfo info) ? info : null;

    public Container ParentContainer() => transform.parent != null ? transform.parent.GetComponent<Container>() : null;

    // Takes the item out of a container, hand or wearable slot and lets it fall freely again.
    public void Release()
    {
        transform.SetParent(null, true);
        if (rb != null) rb.simulated = true;
        if (TryGetComponent(out Collider2D box)) box.enabled = true;
        if (TryGetComponent(out SpriteRenderer sprite)) sprite.enabled = true;
    }

    public void Stow(Transform holder, bool visible)
    {
        transform.SetParent(holder, false);
        transform.localPosition = Vector3.zero;
        transform.localEulerAngles = new Vector3(0f, 0f, Stats?.slotRotation ?? 0f);
        if (rb != null) { rb.simulated = false; rb.velocity = Vector2.zero; }
        if (TryGetComponent(out Collider2D box)) box.enabled = false;
        if (TryGetComponent(out SpriteRenderer sprite)) sprite.enabled = visible;
    }
}

public static class Utils
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static GameObject Create(string id, Vector2 position, float rotation = 0f)
    {
        if (id == null || !Item.GlobalItems.TryGetValue(id, out ItemInfo info))
        {
            Debug.LogError("Utils.Create: no item with id '" + id + "'.");
            return null;
        }
        GameObject go = new GameObject(id);
        go.layer = LayerMask.NameToLayer("Item");
        go.transform.position = position;
        go.transform.eulerAngles = new Vector3(0f, 0f, rotation);
        go.AddComponent<SpriteRenderer>().sprite = info.sprite;
        Rigidbody2D rb = go.AddComponent<Rigidbody2D>();
        rb.position = position;
        go.AddComponent<BoxCollider2D>();
        Item item = go.AddComponent<Item>();
        item.id = id;
        item.rb = rb;
        info.prefabSetup?.Invoke(go);
        return go;
    }
}

public class InventorySlot : MonoBehaviour
{
    public Body body;
    public int index;
    public float armPowerMult = 1f;
    public Item Held => transform.childCount > 0 ? transform.GetChild(0).GetComponent<Item>() : null;
}

public class Container : MonoBehaviour
{
    public float maxWeight = 4f, maxWeightPerItem = 1f;
    public string[] tagRestriction = Array.Empty<string>();
    public bool itemsVisible = true;

    public List<Item> Items => GetComponentsInChildren<Item>(true).Where(item => item.transform.parent == transform).ToList();

    public void LoadItem(Item item)
    {
        if (item == null || item.transform == transform || item.transform.parent == transform) return;
        ItemInfo stats = item.Stats;
        float weight = stats?.weight ?? 0f;
        if (weight > maxWeightPerItem || Items.Sum(other => other.Stats?.weight ?? 0f) + weight > maxWeight) return;
        if (tagRestriction.Length > 0 && !tagRestriction.Any(tag => stats != null && stats.HasTag(tag))) return;
        item.Release();
        item.Stow(transform, itemsVisible);
    }

    public void UnloadItem(Item item, Body body)
    {
        if (item == null || item.transform.parent != transform) return;
        item.Release();
        item.transform.position = transform.position;
        if (body != null) body.AutoPickUpItem(item);
    }
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class SaveableAttribute : Attribute
{
}

// The game's save format for one loose item: id, condition, position and every [Saveable]
// component's JSON members.
public static class SaveSystem
{
    public static JObject SaveItem(Item item)
    {
        JObject components = new JObject();
        foreach (Component component in item.GetComponents<Component>())
            if (component.GetType().GetCustomAttribute<SaveableAttribute>() != null)
                components[component.GetType().FullName] = JObject.FromObject(component);
        return new JObject
        {
            ["id"] = item.id,
            ["condition"] = item.condition,
            ["x"] = item.transform.position.x,
            ["y"] = item.transform.position.y,
            ["components"] = components
        };
    }

    public static GameObject LoadItem(JObject save)
    {
        GameObject go = Utils.Create((string)save["id"], new Vector2((float)save["x"], (float)save["y"]));
        if (go == null) return null;
        go.GetComponent<Item>().condition = (float)save["condition"];
        foreach (JProperty saved in ((JObject)save["components"]).Properties())
        {
            Type type = AppDomain.CurrentDomain.GetAssemblies().Select(assembly => assembly.GetType(saved.Name)).FirstOrDefault(found => found != null);
            if (type == null) continue;
            Component component = go.GetComponent(type) ?? go.AddComponent(type);
            JsonConvert.PopulateObject(saved.Value.ToString(), component);
        }
        return go;
    }
}
