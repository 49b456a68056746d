// Stand-in for the Unity engine: Rigidbody2D, the 2D colliders (as world boxes) and Physics2D queries.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public enum RigidbodyType2D { Dynamic, Static = 2 }

public sealed class Rigidbody2D : Component
{
    internal static readonly List<Rigidbody2D> bodies = new List<Rigidbody2D>();

    internal override void OnAttach() => bodies.Add(this);

    public Vector2 position
    {
        get => transform.position;
        set => transform.position = new Vector3(value.x, value.y, transform.position.z);
    }
    public Vector2 velocity { get; set; }
    public float gravityScale { get; set; } = 1f;
    public float drag { get; set; }
    public bool simulated { get; set; } = true;
    public RigidbodyType2D bodyType { get; set; }
    public bool freezeRotation { get; set; }

    /// <summary>
    /// Only gravity, drag and velocity are integrated, so bodies never collide, stop on colliders
    /// or rotate, whereas Unity resolves contacts.
    /// </summary>
    internal static void Simulate(float dt)
    {
        if (dt <= 0f) return;
        foreach (Rigidbody2D rb in bodies.ToArray())
        {
            if (rb.destroyed || !rb.simulated || rb.bodyType == RigidbodyType2D.Static || !rb.go.IsLive) continue;
            Vector2 v = rb.velocity;
            if (rb.bodyType == RigidbodyType2D.Dynamic)
            {
                v += Physics2D.gravity * rb.gravityScale * dt;
                v *= 1f / (1f + rb.drag * dt);
            }
            rb.velocity = v;
            rb.position += v * dt;
        }
    }
}

public class Collider2D : Behaviour
{
    internal static readonly List<Collider2D> colliders = new List<Collider2D>();

    internal override void OnAttach() => colliders.Add(this);

    public bool isTrigger { get; set; }
    public Vector2 offset { get; set; }
    public Rigidbody2D attachedRigidbody => GetComponentInParent<Rigidbody2D>(true);

    // The shape's size; every collider is queried as its world-space axis-aligned box.
    internal virtual Vector2 LocalSize => Vector2.zero;
    /// <summary>
    /// The box ignores the transform's rotation and scale, so a size (1, 1) collider on an object
    /// scaled by 2 still spans 1 by 1, and any collider but BoxCollider2D is a point; Unity's
    /// bounds follow the scaled, rotated shape.
    /// </summary>
    public Bounds bounds => new Bounds(transform.TransformPoint(offset), new Vector3(LocalSize.x, LocalSize.y, 0f));

    public Vector2 ClosestPoint(Vector2 position)
    {
        Bounds b = bounds;
        return new Vector2(Mathf.Clamp(position.x, b.min.x, b.max.x), Mathf.Clamp(position.y, b.min.y, b.max.y));
    }
}

public sealed class BoxCollider2D : Collider2D
{
    public Vector2 size { get; set; } = Vector2.one;
    internal override Vector2 LocalSize => size;
}

public struct RaycastHit2D
{
    public Collider2D collider { get; set; }
    public Vector2 point { get; set; }
    public Vector2 normal { get; set; }
    public float distance { get; set; }
    public Transform transform => collider is null ? null : collider.transform;
    public Rigidbody2D rigidbody => collider is null ? null : collider.attachedRigidbody;
}

public static class Physics2D
{
    public const int IgnoreRaycastLayer = 1 << 2;
    public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
    public const int AllLayers = -1;

    public static Vector2 gravity { get; set; } = new Vector2(0f, -9.81f);
    public static bool queriesHitTriggers { get; set; } = true;

    private static IEnumerable<Collider2D> Candidates(int layerMask) => Collider2D.colliders.ToArray().Where(c =>
        !c.destroyed && c.enabled && c.go.IsLive && (layerMask & (1 << c.go.layer)) != 0 && (queriesHitTriggers || !c.isTrigger));

    public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance = Mathf.Infinity, int layerMask = DefaultRaycastLayers) =>
        RaycastAll(origin, direction, distance, layerMask).FirstOrDefault();

    public static RaycastHit2D[] RaycastAll(Vector2 origin, Vector2 direction, float distance = Mathf.Infinity, int layerMask = DefaultRaycastLayers)
    {
        var hits = new List<RaycastHit2D>();
        Vector2 dir = direction.normalized;
        if (dir == Vector2.zero || distance < 0f) return hits.ToArray();
        foreach (Collider2D c in Candidates(layerMask))
        {
            Bounds b = c.bounds;
            float enter = 0f, exit = distance;
            Vector2 normal = -dir;
            bool miss = false;
            for (int axis = 0; axis < 2 && !miss; axis++)
            {
                float o = axis == 0 ? origin.x : origin.y, d = axis == 0 ? dir.x : dir.y;
                float lo = axis == 0 ? b.min.x : b.min.y, hi = axis == 0 ? b.max.x : b.max.y;
                if (Math.Abs(d) < 1e-9f) { miss = o < lo || o > hi; continue; }
                float t0 = (lo - o) / d, t1 = (hi - o) / d;
                if (t0 > t1) (t0, t1) = (t1, t0);
                if (t0 > enter)
                {
                    enter = t0;
                    normal = axis == 0 ? new Vector2(-Math.Sign(d), 0f) : new Vector2(0f, -Math.Sign(d));
                }
                exit = Math.Min(exit, t1);
                miss = enter > exit;
            }
            if (miss) continue;
            hits.Add(new RaycastHit2D
            {
                collider = c, point = origin + dir * enter, normal = normal, distance = enter,
            });
        }
        return hits.OrderBy(h => h.distance).ToArray();
    }

    public static Collider2D[] OverlapCircleAll(Vector2 point, float radius, int layerMask = DefaultRaycastLayers) =>
        Candidates(layerMask).Where(c => (c.ClosestPoint(point) - point).sqrMagnitude <= radius * radius).ToArray();
}
