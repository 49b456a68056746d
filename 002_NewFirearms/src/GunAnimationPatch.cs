/*
 * Reworks Body.HandleVisuals so a held custom gun is aimed by code instead of by the vanilla
 * animation values. The transpiler finds reads of a GunScript local's transform and redirects them
 * to GetGunTransform. If any exist, it redirects the Mathf.Lerp and Transform.eulerAngles calls
 * between a "gunangle" Animator.GetFloat and the next Animator.SetFloat. It redirects them to
 * LerpGunAim and SetGunAimAngles. Each redirect keeps the original arguments on the stack and
 * appends the Body, so the helpers fall back to the original behavior when no custom gun is held
 * or piggyback aiming is active.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace NewFirearms
{
    /// <summary>
    /// Redirects the held gun's transform and aim rotation in Body.HandleVisuals so custom guns are aimed
    /// toward the look target at a configurable speed.
    /// </summary>
    [HarmonyPatch(typeof(Body), nameof(Body.HandleVisuals))]
    internal static class GunAnimationPatch
    {
        internal const string AimSpeedSetting = "newfirearms.gunaimspeed";
        internal const float DefaultAimSpeed = 10f;
        internal const float MinAimSpeed = 1f;
        internal const float MaxAimSpeed = 25f;

        private static Item HeldCustomGun(Body body)
        {
            Item item = body.GetItem(body.handSlot);
            return item != null && item.TryGetComponent(out RshGun _) ? item : null;
        }

        /// <summary>
        /// For a custom gun, the given target is ignored and replaced by the angle from the arm
        /// toward the look position, relative to the arm's current rotation.
        /// </summary>
        private static float LerpGunAim(float current, float target, float amount, Body body)
        {
            if (HeldCustomGun(body) == null || RshGun.IsPiggybackAiming(body))
                return Mathf.Lerp(current, target, amount);

            float facing = body.isRight ? 1f : -1f;
            Transform arm = body.limbs[1].transform;
            float z = arm.eulerAngles.z;
            // Maps the arm angle into the range -180 to 180; for example, 350 becomes -10.
            if (z > 180f) z -= 360f;
            float aim = Vector2.SignedAngle(body.transform.right * facing,
                (Vector2)(body.targetLookPos - arm.position).normalized) * facing - z * facing;
            float value = RunSettingsCompatibility.GetFloat(AimSpeedSetting, DefaultAimSpeed);
            // A NaN setting falls back to 10, and any other value is clamped to the range 1 to 25.
            float rotationSpeed = float.IsNaN(value) ? DefaultAimSpeed : Mathf.Clamp(value, MinAimSpeed, MaxAimSpeed);
            // With speed 10, deltaTime 0.02 and arm power 1, the step is 0.2, so the angle moves
            // 20 percent of the way toward the aim each frame.
            return Mathf.Lerp(current, aim, Time.deltaTime * rotationSpeed * body.slots[body.handSlot].armPowerMult);
        }

        private static void SetGunAimAngles(Transform target, Vector3 angles, Body body)
        {
            Item item = HeldCustomGun(body);
            // Only the held custom gun's own transform is treated this way: it gets its slot
            // rotation locally, and other targets keep the world angles.
            if (item != null && target == item.transform && !RshGun.IsPiggybackAiming(body))
            {
                target.localEulerAngles = new Vector3(0f, 0f, item.Stats.slotRotation);
                return;
            }
            target.eulerAngles = angles;
        }

        /// <summary>
        /// Recognizes any instruction that loads a local of type GunScript, whether in short form
        /// or indexed form, with an operand given either as local info or as an index.
        /// </summary>
        private static bool LoadsGunScript(CodeInstruction instruction, IList<System.Reflection.LocalVariableInfo> locals)
        {
            int index;
            if (instruction.opcode == System.Reflection.Emit.OpCodes.Ldloc_0) index = 0;
            else if (instruction.opcode == System.Reflection.Emit.OpCodes.Ldloc_1) index = 1;
            else if (instruction.opcode == System.Reflection.Emit.OpCodes.Ldloc_2) index = 2;
            else if (instruction.opcode == System.Reflection.Emit.OpCodes.Ldloc_3) index = 3;
            else if (instruction.opcode == System.Reflection.Emit.OpCodes.Ldloc ||
                instruction.opcode == System.Reflection.Emit.OpCodes.Ldloc_S)
            {
                if (instruction.operand is System.Reflection.LocalVariableInfo local) return local.LocalType == typeof(GunScript);
                index = System.Convert.ToInt32(instruction.operand);
            }
            else return false;

            return index >= 0 && index < locals.Count && locals[index].LocalType == typeof(GunScript);
        }

        private static Transform GetGunTransform(GunScript gun, Body body)
        {
            // A null gun falls back to the held item's transform, then to the body's, so the
            // redirected read never returns null.
            if (gun != null) return gun.transform;
            Item item = body.GetItem(body.handSlot);
            return item != null ? item.transform : body.transform;
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, System.Reflection.MethodBase __originalMethod)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            var locals = __originalMethod.GetMethodBody().LocalVariables;
            var transformGetter = AccessTools.PropertyGetter(typeof(Component), nameof(Component.transform));
            var gunTransform = AccessTools.Method(typeof(GunAnimationPatch), nameof(GetGunTransform));
            // Turns true if the method reads a GunScript local's transform anywhere, and the angle
            // redirects are considered only in that case.
            bool gunShortcut = false;
            for (int index = 1; index < code.Count; index++)
                gunShortcut |= code[index].Calls(transformGetter) && LoadsGunScript(code[index - 1], locals);

            var floatGetter = AccessTools.Method(typeof(Animator), nameof(Animator.GetFloat), new[] { typeof(string) });
            var floatSetter = AccessTools.Method(typeof(Animator), nameof(Animator.SetFloat), new[] { typeof(string), typeof(float) });
            var lerp = AccessTools.Method(typeof(Mathf), nameof(Mathf.Lerp), new[] { typeof(float), typeof(float), typeof(float) });
            var eulerSetter = AccessTools.PropertySetter(typeof(Transform), nameof(Transform.eulerAngles));
            bool readsGunAngle = false;
            for (int index = 0; index < code.Count; index++)
            {
                // Opens the redirect region at the "gunangle" Animator.GetFloat read.
                if (gunShortcut && code[index].opcode == System.Reflection.Emit.OpCodes.Ldstr &&
                    code[index].operand as string == "gunangle" && index + 1 < code.Count &&
                    code[index + 1].Calls(floatGetter)) readsGunAngle = true;
                System.Reflection.MethodInfo replacement = null;
                if (index > 0 && code[index].Calls(transformGetter) && LoadsGunScript(code[index - 1], locals))
                    replacement = gunTransform;
                else if (readsGunAngle && code[index].Calls(lerp))
                    replacement = AccessTools.Method(typeof(GunAnimationPatch), nameof(LerpGunAim));
                else if (readsGunAngle && code[index].Calls(eulerSetter))
                    replacement = AccessTools.Method(typeof(GunAnimationPatch), nameof(SetGunAimAngles));

                if (replacement != null)
                {
                    // HandleVisuals is an instance method of Body, so argument 0 is the Body that
                    // each helper takes as its last parameter.
                    CodeInstruction loadBody = new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0);
                    // Labels and blocks move from the redirected call to the inserted body load.
                    CodeInstruction call = new CodeInstruction(code[index]);
                    loadBody.labels.AddRange(call.labels);
                    call.labels.Clear();
                    loadBody.blocks.AddRange(call.blocks);
                    call.blocks.Clear();
                    // The replacements are static, so the call, which may have been a virtual
                    // call, becomes a plain Call.
                    call.opcode = System.Reflection.Emit.OpCodes.Call;
                    call.operand = replacement;
                    yield return loadBody;
                    yield return call;
                }
                else yield return code[index];

                // Any Animator.SetFloat call closes the region, so later Lerp and eulerAngles
                // calls are left alone.
                if (readsGunAngle && code[index].Calls(floatSetter)) readsGunAngle = false;
            }
        }
    }
}
