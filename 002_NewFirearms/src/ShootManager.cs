using System.Collections.Generic;
using LiteNetLib.Utils;
using Together;
using UnityEngine;

namespace NewFirearms
{
    /// <summary>
    /// What one shot looked like: where it started, where each pellet ended, the damage each
    /// did there (0 for a miss) and the push it gave.
    /// </summary>
    public sealed class ShootVisuals
    {
        public Vector2 start;
        public List<Vector2> ends;
        public List<float> hitNumbers;
        public List<Vector2> knockbacks;

        /// <summary>
        /// Start, then each list as a ushort count and its entries; Deserialize reads the same.
        /// </summary>
        internal void Serialize(NetDataWriter writer)
        {
            writer.Put(start);
            writer.Put((ushort)ends.Count);
            foreach (Vector2 end in ends) writer.Put(end);
            writer.Put((ushort)hitNumbers.Count);
            foreach (float hit in hitNumbers) writer.Put(hit);
            writer.Put((ushort)knockbacks.Count);
            foreach (Vector2 knockback in knockbacks) writer.Put(knockback);
        }

        internal static ShootVisuals Deserialize(ref NetDataReader reader)
        {
            ShootVisuals visuals = new ShootVisuals { ends = new List<Vector2>(), hitNumbers = new List<float>(), knockbacks = new List<Vector2>() };
            reader.Get(ref visuals.start);
            for (int count = reader.GetUShort(); count > 0; count--)
            {
                Vector2 end = default;
                reader.Get(ref end);
                visuals.ends.Add(end);
            }
            for (int count = reader.GetUShort(); count > 0; count--) visuals.hitNumbers.Add(reader.GetFloat());
            for (int count = reader.GetUShort(); count > 0; count--)
            {
                Vector2 knockback = default;
                reader.Get(ref knockback);
                visuals.knockbacks.Add(knockback);
            }
            return visuals;
        }
    }

    /// <summary>
    /// Casts pellets, hurts what they hit and draws the shot.
    /// </summary>
    public static class ShootManager
    {
        private const float Range = 100f;

        /// <summary>
        /// One pellet along the direction with the ammo's spread: it stops at the first ground,
        /// building, creature or course target, and at the first limb unless the ammo pierces.
        /// The shooter's own body is passed through.
        /// </summary>
        internal static void CastPellet(AmmoInfo ammo, Vector2 origin, Vector2 direction, Body shooter, ShootVisuals visuals)
        {
            Vector2 aim = Quaternion.Euler(0f, 0f, Random.Range(-ammo.verticalSpread, ammo.verticalSpread)) * direction;
            Vector2 end = origin + aim * Range;
            float damage = 0f;
            foreach (RaycastHit2D hit in Physics2D.RaycastAll(origin, aim, Range, LayerMask.GetMask("Ground", "Body", "Limb", "Descriptor")))
            {
                Collider2D collider = hit.collider;
                if (collider.gameObject.name.StartsWith("StunHitbox")) continue;
                Limb limb = collider.GetComponent<Limb>();
                if (shooter != null && (limb != null && limb.body == shooter || collider.GetComponentInParent<Body>() == shooter)) continue;
                if (collider.TryGetComponent(out BuildingEntity building) && building.cantHit) continue;
                NativeGameFeatures.NotifyScientistHit(collider.gameObject);
                ApplyAdditionalStun(ammo, collider);
                if (hit.rigidbody != null) hit.rigidbody.velocity += aim * ammo.knockback;
                end = hit.point;
                if (collider.TryGetComponent(out FirearmCourseTarget target))
                {
                    damage += Mathf.Max(ammo.structureDamage, ammo.animalDamage);
                    target.Hit(shooter, Mathf.Max(ammo.structureDamage, ammo.animalDamage));
                    break;
                }
                if (limb != null)
                {
                    InduceDamage(limb, ammo.playerDamage);
                    damage += ammo.playerDamage.skinDamage;
                    if (limb.body.rb != null) limb.body.rb.velocity += aim * ammo.knockback;
                    if (ammo.piercing) continue;
                    break;
                }
                if (collider.TryGetComponent(out Trader trader))
                {
                    bool wasDead = trader.dead;
                    trader.TakeDamage(ammo.animalDamage);
                    damage += ammo.animalDamage;
                    if (!wasDead && trader.dead && shooter != null) NativeGameFeatures.ApplyTraderDeathConsequences(shooter);
                    break;
                }
                if (building != null)
                {
                    float dealt = collider.GetComponent<SpiderHandler>() != null ? ammo.animalDamage : ammo.structureDamage;
                    building.TakeDamage(dealt);
                    damage += dealt;
                    break;
                }
                if (collider.gameObject.layer == 6) break;
            }
            visuals.ends.Add(end);
            visuals.hitNumbers.Add(damage);
            visuals.knockbacks.Add(damage > 0f ? aim * ammo.knockback : Vector2.zero);
        }

        /// <summary>
        /// Applies the ammo's damage to the limb and its body, times the run's gun damage
        /// multiplier. Chances roll once each; brain damage only reaches a head (limb 0).
        /// </summary>
        public static void InduceDamage(Limb limb, PlayerDamage damage)
        {
            if (limb == null || damage == null) return;
            float multiplier = Mathf.Max(0f, RunSettingsCompatibility.GetFloat(RunSettingsCompatibility.DamageSetting, 1f));
            Body body = limb.body;
            limb.skinHealth = Mathf.Max(0f, limb.skinHealth - damage.skinDamage * multiplier);
            limb.muscleHealth = Mathf.Max(0f, limb.muscleHealth - damage.muscleDamage * multiplier);
            limb.bleedAmount += damage.bleedAmount * multiplier;
            limb.pain += damage.pain * multiplier;
            if (Random.value < damage.shrapnelChance) limb.shrapnel++;
            if (Random.value < damage.infectionChance) limb.infected = true;
            if (Random.value < damage.dislocationChance) limb.dislocated = true;
            if (Random.value < damage.fractureChance) limb.broken = true;
            if (body == null) return;
            body.traumaAmount += damage.traumaAmount * multiplier;
            body.adrenaline += damage.adrenaline;
            body.internalBleeding += damage.internalBleed * multiplier;
            body.venomTotal += damage.venomAmount * multiplier;
            body.chloroform += damage.chloroformAmount * multiplier;
            if (body.limbs != null && body.limbs.Length > 0 && body.limbs[0] == limb)
                body.brainHealth = Mathf.Max(0f, body.brainHealth - damage.brainDamage * multiplier);
            foreach (Item worn in body.wearables.Values) worn.condition = Mathf.Max(0f, worn.condition - damage.wearableDamage / 100f);
        }

        /// <summary>
        /// Holds a hit creature or body still for the ammo's extra stun, if that is longer than
        /// what it already has.
        /// </summary>
        public static void ApplyAdditionalStun(AmmoInfo ammo, Collider2D collider)
        {
            if (ammo.additionalStun <= 0f || collider == null) return;
            SpiderHandler spider = collider.GetComponentInParent<SpiderHandler>();
            if (spider != null) spider.stunTime = Mathf.Max(spider.stunTime, ammo.additionalStun);
            Body body = collider.TryGetComponent(out Limb limb) ? limb.body : collider.GetComponentInParent<Body>();
            if (body != null) body.stunTime = Mathf.Max(body.stunTime, ammo.additionalStun);
        }

        /// <summary>
        /// A tracer per pellet, and a short mark along the push where a pellet did damage.
        /// </summary>
        public static void DrawVisuals(ShootVisuals visuals)
        {
            for (int index = 0; index < visuals.ends.Count; index++)
            {
                Line(visuals.start, visuals.ends[index]);
                if (index < visuals.hitNumbers.Count && visuals.hitNumbers[index] > 0f && index < visuals.knockbacks.Count)
                    Line(visuals.ends[index], visuals.ends[index] + visuals.knockbacks[index].normalized * 0.3f);
            }
        }

        private static void Line(Vector2 from, Vector2 to)
        {
            GameObject tracer = (GameObject)Object.Instantiate(Resources.Load("Special/TurretLine"), from, Quaternion.identity);
            LineRenderer line = tracer.GetComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.SetPosition(0, from);
            line.SetPosition(1, to);
            Object.Destroy(tracer, 0.05f);
        }
    }
}
