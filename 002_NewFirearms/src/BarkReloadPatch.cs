/*
 * Hooks PantSound.Bark so that, when the call sets a conscious body's eatTime to exactly 0.5, the
 * body tries to load the item in its other hand into the held gun or magazine. Prefix records the
 * body before the call, and Postfix acts only if the original actually ran.
 */
using HarmonyLib;
using UnityEngine;

namespace NewFirearms {
    [HarmonyPatch(typeof(PantSound), nameof(PantSound.Bark))]
    internal static class BarkReloadPatch {
        /// <summary>
        /// Weak table keyed by body, so cooldown entries don't keep bodies alive. A successful load
        /// blocks another load for 0.25 seconds of unscaled time.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Body, LoadCooldown> cooldowns = new System.Runtime.CompilerServices.ConditionalWeakTable<Body, LoadCooldown>();
        private sealed class LoadCooldown { internal float Until; }

        /// <summary>
        /// A body that is unconscious or already has eatTime above zero is passed on as null, so
        /// Postfix does nothing.
        /// </summary>
        private static void Prefix(PantSound __instance, out Body __state) {
            Body body = __instance.GetComponent<Body>();
            __state = body == null || !body.conscious || body.eatTime > 0f ? null : body;
        }

        private static void Postfix(Body __state, bool __runOriginal) {
            if (__runOriginal && __state != null && __state.eatTime == 0.5f) TryLoadHeldItems(__state);
        }

        internal static bool TryLoadHeldItems(Body body) {
            if (body == null || !body.alive || !body.conscious || Plugin.MultiplayerActive && !Plugin.IsHost() || body.handSlot != 0 && body.handSlot != 1) return false;

            Item gun = body.GetItem(body.handSlot);
            Item magazine = body.GetItem(1 - body.handSlot);
            if (gun == null || magazine == null || gun == magazine) return false;

            RshGun firearm = gun.GetComponent<RshGun>();
            RshMag mag = gun.GetComponent<RshMag>();
            if (firearm == null && mag == null) return false;

            LoadCooldown cooldown = cooldowns.GetValue(body, _ => new LoadCooldown());
            if (Time.unscaledTime < cooldown.Until) return false;

            bool loaded = firearm != null
                ? firearm.prop != null && firearm.rounds != null && firearm.rounds.Count > 0 && firearm.DragOnto(magazine)
                : mag.prop != null && mag.DragOnto(magazine);
            if (loaded) cooldown.Until = Time.unscaledTime + 0.25f;
            return loaded;
        }
    }
}
