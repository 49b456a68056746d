// Stand-in for the game: the world's ground and explosions, buildings and creatures, the trader,
// and the small global services the plug-in touches.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ExplosionParams
{
    public Vector2 position;
    public float range = 3f;
    public float structureDamage = 50f;
    public float limbDamage = 40f;
    public float knockback = 8f;
}

public class WorldGeneration : MonoBehaviour
{
    public static WorldGeneration world;
    public static readonly List<ExplosionParams> explosions = new List<ExplosionParams>();

    // Two flat ground strips: the surface the player starts on and one far below.
    public static WorldGeneration Create()
    {
        GameObject go = new GameObject("World");
        world = go.AddComponent<WorldGeneration>();
        AddGround(go.transform, -1.5f);
        AddGround(go.transform, -108f);
        return world;
    }

    private static void AddGround(Transform parent, float centerY)
    {
        GameObject ground = new GameObject("Ground");
        ground.layer = LayerMask.NameToLayer("Ground");
        ground.transform.SetParent(parent, false);
        ground.transform.position = new Vector2(0f, centerY);
        ground.AddComponent<BoxCollider2D>().size = new Vector2(400f, 1f);
    }

    public Vector2Int WorldToBlockPos(Vector2 position) => new Vector2Int(Mathf.FloorToInt(position.x), Mathf.FloorToInt(position.y));

    public static void CreateExplosion(ExplosionParams explosion)
    {
        explosions.Add(explosion);
        Sound.Play("explosion", explosion.position);
        foreach (Collider2D collider in Physics2D.OverlapCircleAll(explosion.position, explosion.range, Physics2D.AllLayers))
        {
            if (collider.TryGetComponent(out BuildingEntity building)) building.TakeDamage(explosion.structureDamage);
            if (collider.TryGetComponent(out Limb limb))
            {
                limb.skinHealth = Mathf.Max(0f, limb.skinHealth - explosion.limbDamage);
                limb.bleedAmount += explosion.limbDamage / 4f;
            }
            Rigidbody2D rb = collider.attachedRigidbody;
            if (rb != null) rb.velocity += ((Vector2)collider.transform.position - explosion.position).normalized * explosion.knockback;
        }
    }
}

public class BuildingEntity : MonoBehaviour
{
    private float health = 100f;
    public bool cantHit, requireGround = true, ignoreBodyOptimize;
    public ItemDrop[] itemsDropOnDestroy = Array.Empty<ItemDrop>(), alwaysDrop = Array.Empty<ItemDrop>();
    public int guaranteedDropAmount;
    public Vector2Int blockPlacedOn;

    public void TakeDamage(float damage)
    {
        if (health <= 0f || cantHit) return;
        health -= damage;
        if (health > 0f) return;
        foreach (ItemDrop drop in alwaysDrop) Utils.Create(drop.id, transform.position);
        Destroy(gameObject);
    }
}

public class SpiderHandler : MonoBehaviour
{
    public float stunTime, aggro, seeDistance = 20f, retreatHealth = 20f;

    private void Update()
    {
        if (stunTime > 0f) stunTime = Mathf.Max(0f, stunTime - Time.deltaTime);
    }
}

// The trader and what she sells.
public class Trader : MonoBehaviour
{
    public static readonly string[] VanillaStock = { "medkit", "bandage", "9mmround", "12gauge" };
    public List<string> stock = new List<string>();
    public float health = 100f;
    public bool dead;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Restock() => stock = new List<string>(VanillaStock);

    public void TakeDamage(float damage)
    {
        if (dead) return;
        health -= damage;
        dead = health <= 0f;
    }
}

public class Observer : MonoBehaviour
{
    public static Observer main;
    private void Awake() => main = this;
}

public class GlobalDark : MonoBehaviour
{
    public static GlobalDark main;
    private float darkening;
    private void Awake() => main = this;
    private void Update() => darkening = Mathf.Max(0f, darkening - Time.deltaTime);
    public void Darken() => darkening = 1f;
    public bool IsDarkening() => darkening > 0f;
}

public static class PauseHandler
{
    public static bool paused;
}

// The store's achievements; the stand-in keeps what was unlocked.
public static class SteamManager
{
    public static readonly HashSet<string> unlocked = new HashSet<string>();
    public static void TryUnlockAchievement(string name) => unlocked.Add(name);
}

public class EndLabScript : MonoBehaviour
{
    public static EndLabScript instance;
    public bool escaping;
    private void Awake() => instance = this;
    public void BeginEscapeSequence() => escaping = true;
}
