/*
 * Simulates explosive rounds as physics bodies that explode on impact once they have travelled far
 * enough, and mirrors them to multiplayer clients. Launch runs only offline or on the host. It
 * creates an authoritative projectile that raycasts each frame from its last position to find
 * hits. ExplosiveProjectileNetwork then sends its id, alive flag, position and velocity on a
 * timer, and once more when it finishes. Clients build non-authoritative replicas from those
 * messages, keep them in a dictionary keyed by id, snap them to each update through Correct, and
 * destroy them on the final message.
 */
using System.Collections.Generic;
using LiteNetLib.Utils;
using Together;
using UnityEngine;

namespace NewFirearms;

internal sealed class ExplosiveProjectile : MonoBehaviour
{
    internal int NetworkId;
    private Rigidbody2D rb;
    private Vector2 previousPosition;
    private float distance;
    private AmmoInfo ammo;
    private Body shooter;
    /// <summary>
    /// Only authoritative instances raycast, explode and send sync messages; replicas just follow
    /// physics between corrections.
    /// </summary>
    private bool authoritative;
    /// <summary>
    /// Counts seconds since spawn or the last correction; past 60, the projectile finishes without
    /// exploding.
    /// </summary>
    private float age;
    private LineRenderer trail;
    /// <summary>
    /// Set only when the tether gun was not already waiting for retraction at launch.
    /// </summary>
    private RshGun tetherGun;

    internal Vector2 Position => rb.position;
    internal Vector2 Velocity => rb.velocity;

    internal static void Launch(AmmoInfo ammo, Vector2 position, Vector2 direction, Body shooter, RshGun tetherGun = null)
    {
        // Clients return without spawning; the host's projectile reaches them as a replica.
        if (Plugin.MultiplayerActive && !Plugin.IsHost())
            return;
        var projectile = Create(position, direction.normalized * ammo.explosionParams.projectileVelocity);
        projectile.ammo = ammo;
        projectile.shooter = shooter;
        projectile.authoritative = true;
        if (tetherGun != null && !tetherGun.needsRetraction)
        {
            projectile.tetherGun = tetherGun;
            tetherGun.AttachTether(projectile.transform, position);
        }
        if (Plugin.MultiplayerActive)
        {
            ExplosiveProjectileNetwork.Spawn(projectile);
            float interval = Plugin.sett.projectileSyncRate;
            // Starts the periodic state broadcast, whose interval comes from settings; Finish
            // cancels it.
            projectile.InvokeRepeating(nameof(Sync), interval, interval);
        }
    }

    /// <summary>
    /// Shared by Launch and replica creation, so it sets no ammo or shooter and leaves
    /// authoritative false.
    /// </summary>
    internal static ExplosiveProjectile Create(Vector2 position, Vector2 velocity)
    {
        var projectile = new GameObject("NewFirearms_ExplosiveProjectile").AddComponent<ExplosiveProjectile>();
        projectile.transform.position = position;
        projectile.rb = projectile.gameObject.AddComponent<Rigidbody2D>();
        projectile.rb.bodyType = RigidbodyType2D.Dynamic;
        projectile.rb.gravityScale = 1f;
        projectile.rb.drag = 0f;
        projectile.rb.freezeRotation = true;
        projectile.rb.position = position;
        projectile.rb.velocity = velocity;
        projectile.previousPosition = position;
        // A dedicated multiplayer server gets no trail, so trail stays null and UpdateVisual
        // returns at once.
        if (!Plugin.MultiplayerActive || !Plugin.IsDedicated())
        {
            var visual = (GameObject)Instantiate(Resources.Load("Special/TurretLine"), position, Quaternion.identity);
            visual.transform.SetParent(projectile.transform);
            projectile.trail = visual.GetComponent<LineRenderer>();
            projectile.trail.useWorldSpace = true;
            projectile.trail.startWidth = projectile.trail.endWidth = 0.12f;
            projectile.UpdateVisual();
        }
        return projectile;
    }

    /// <summary>
    /// Snaps a replica to the server's state and resets age, so a replica that keeps receiving
    /// updates does not time out.
    /// </summary>
    internal void Correct(Vector2 position, Vector2 velocity)
    {
        rb.position = position;
        rb.velocity = velocity;
        previousPosition = position;
        age = 0f;
        UpdateVisual();
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        age += dt;
        if (age > 60f)
        {
            Finish();
            return;
        }
        var next = rb.position;
        // The segment swept this frame runs from previousPosition to the current physics position.
        if (authoritative && TryHit(next, out var hit))
        {
            // Adds the travel before this frame to the part of the segment up to the hit. A hit
            // short of minimumTravelDistance moves the body to the hit point without exploding and
            // leaves distance and previousPosition unchanged.
            bool eligible = distance + Vector2.Distance(previousPosition, hit.point) >= ammo.explosionParams.minimumTravelDistance;
            rb.position = hit.point;
            if (tetherGun != null && tetherGun.needsRetraction && tetherGun.TetherTarget == transform)
            {
                // A layer 6 hit anchors the tether to the block found 0.05 units behind the
                // surface along the hit normal; any other hit attaches it to the hit transform.
                if (hit.collider.gameObject.layer == 6)
                    tetherGun.ApplyTetherState(true, hit.point, null, WorldGeneration.world.WorldToBlockPos(hit.point - hit.normal * 0.05f));
                else
                    tetherGun.ApplyTetherState(true, hit.point, hit.transform);
            }
            if (eligible)
            {
                ShootManager.ApplyAdditionalStun(ammo, hit.collider);
                if (hit.collider.TryGetComponent<FirearmCourseTarget>(out var target))
                    target.Hit(shooter, Mathf.Max(ammo.structureDamage, ammo.animalDamage));
                WorldGeneration.CreateExplosion(ammo.explosionParams.AtPosition(hit.point));
                Finish();
            }
            return;
        }
        distance += Vector2.Distance(previousPosition, next);
        previousPosition = next;
        UpdateVisual();
    }

    /// <summary>
    /// Runs on the timer; the checks stop sends once Finish has disabled the component.
    /// </summary>
    private void Sync()
    {
        if (enabled && authoritative && Plugin.MultiplayerActive)
            ExplosiveProjectileNetwork.Sync(this, true);
    }

    private bool TryHit(Vector2 next, out RaycastHit2D hit)
    {
        Vector2 delta = next - previousPosition;
        // queriesHitTriggers is a global Physics2D setting, so it is restored in finally even if
        // the cast throws.
        bool triggerQueries = Physics2D.queriesHitTriggers;
        RaycastHit2D[] hits;
        try
        {
            Physics2D.queriesHitTriggers = true;
            hits = Physics2D.RaycastAll(previousPosition, delta.normalized, delta.magnitude, LayerMask.GetMask("Ground", "Body", "Limb", "Descriptor"));
        }
        finally
        {
            Physics2D.queriesHitTriggers = triggerQueries;
        }
        // Skips stun hitboxes, the shooter's own body and limbs, and buildings flagged cantHit. It
        // accepts layer 6, anything with a rigidbody, buildings and course targets.
        foreach (var candidate in hits)
        {
            var collider = candidate.collider;
            if (collider.gameObject.name.StartsWith("StunHitbox"))
                continue;
            if (shooter != null && (collider.GetComponentInParent<Body>() == shooter || collider.TryGetComponent<Limb>(out var limb) && limb.body == shooter))
                continue;
            if (collider.TryGetComponent<BuildingEntity>(out var building) && building.cantHit)
                continue;
            if (collider.gameObject.layer == 6 || candidate.rigidbody != null || building != null ||
                collider.TryGetComponent<FirearmCourseTarget>(out _))
            {
                hit = candidate;
                return true;
            }
        }
        hit = default;
        return false;
    }

    private void UpdateVisual()
    {
        if (trail == null)
            return;
        // Draws a 0.3-unit streak behind the projectile along its velocity.
        trail.SetPosition(0, Position - Velocity.normalized * 0.3f);
        trail.SetPosition(1, Position);
    }

    /// <summary>
    /// Releases the tether at the final position and cancels the timer before sending the dead
    /// message and destroying the object.
    /// </summary>
    private void Finish()
    {
        if (tetherGun != null && tetherGun.needsRetraction && tetherGun.TetherTarget == transform)
            tetherGun.ApplyTetherState(true, Position);
        CancelInvoke(nameof(Sync));
        enabled = false;
        rb.simulated = false;
        if (authoritative && Plugin.MultiplayerActive)
            ExplosiveProjectileNetwork.Sync(this, false);
        Destroy(gameObject);
    }

    /// <summary>
    /// Removes the replica entry on destruction; Forget ignores an id whose entry belongs to
    /// another instance.
    /// </summary>
    private void OnDestroy() => ExplosiveProjectileNetwork.Forget(NetworkId, this);
}

internal static class ExplosiveProjectileNetwork
{
    internal const string MessageId = "NewFirearms_ExplosiveProjectile";
    /// <summary>
    /// Holds receiver-side replicas keyed by the sender's id; Spawn never adds the host's own
    /// projectiles here.
    /// </summary>
    private static readonly Dictionary<int, ExplosiveProjectile> replicas = new();
    private static int nextId;

    internal static void Spawn(ExplosiveProjectile projectile)
    {
        // Ids start at 1 and increase with each spawn for as long as the process runs.
        projectile.NetworkId = ++nextId;
        Sync(projectile, true);
    }
    /// <summary>
    /// Writes id, alive, x, y, vx and vy in the order Receive reads them. Sequenced delivery drops
    /// packets older than one already received.
    /// </summary>
    internal static void Sync(ExplosiveProjectile projectile, bool alive)
    {
        if (!Plugin.MultiplayerActive || !Net.IsServer)
            return;
        var writer = Multiplayer.CreateNamedWriter(MessageId);
        writer.Put(projectile.NetworkId);
        writer.Put(alive);
        writer.Put(projectile.Position.x);
        writer.Put(projectile.Position.y);
        writer.Put(projectile.Velocity.x);
        writer.Put(projectile.Velocity.y);
        var delivery = LiteNetLib.DeliveryMethod.Sequenced;
        Net.Server_SendToClients(ref delivery, ref writer, ServerMain.AllClientIdsExceptHost);
    }
    internal static void Receive(NetDataReader reader)
    {
        reader.Get(out int id);
        reader.Get(out bool alive);
        reader.Get(out float x);
        reader.Get(out float y);
        reader.Get(out float vx);
        reader.Get(out float vy);
        // An unknown id gives null here, which covers both the first message and updates that
        // arrive after a removal.
        replicas.TryGetValue(id, out var projectile);
        if (!alive)
        {
            if (projectile != null)
                UnityEngine.Object.Destroy(projectile.gameObject);
            replicas.Remove(id);
            return;
        }
        // An alive message for an unknown id creates the replica, so the first sync also serves as
        // the spawn.
        if (projectile == null)
        {
            projectile = ExplosiveProjectile.Create(new Vector2(x, y), new Vector2(vx, vy));
            projectile.NetworkId = id;
            replicas[id] = projectile;
        }
        projectile.Correct(new Vector2(x, y), new Vector2(vx, vy));
    }

    internal static void Forget(int id, ExplosiveProjectile projectile)
    {
        // The instance check keeps a stale object's destruction from removing a newer replica
        // stored under the same id.
        if (replicas.TryGetValue(id, out var current) && ReferenceEquals(current, projectile))
            replicas.Remove(id);
    }
}
