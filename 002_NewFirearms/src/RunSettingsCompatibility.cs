using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace NewFirearms
{
    /// <summary>
    /// Adds the gun damage multiplier and aim speed sliders to the game's run settings, and reads
    /// them. A run begun without this mod lacks them and reads the fallback.
    /// </summary>
    [HarmonyPatch(typeof(RunSettings), nameof(RunSettings.DefaultRunSettings))]
    internal static class RunSettingsCompatibility
    {
        internal const string DamageSetting = "newfirearms.gundmgmult";

        private static void Postfix(List<RunSetting> __result)
        {
            __result.Add(new RunSetting { name = DamageSetting, value = 1f, minValue = 0f, maxValue = Plugin.sett.maxSliderValue });
            __result.Add(new RunSetting { name = GunAnimationPatch.AimSpeedSetting, value = GunAnimationPatch.DefaultAimSpeed, minValue = GunAnimationPatch.MinAimSpeed, maxValue = GunAnimationPatch.MaxAimSpeed });
        }

        internal static float GetFloat(string name, float fallback) => RunSettings.current?.FirstOrDefault(setting => setting.name == name)?.value ?? fallback;
    }
}
