using BepInEx;
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;

namespace NewFirearmsManage
{
    // Adds a game Setting that renames NewFirearms.dll to
    // NewFirearms.dll.disabled (or back), which BepInEx treats as disabling and
    // re-enabling the plugin. The change takes effect only after a game restart,
    // and the option's description says so.
    [HarmonyPatch(typeof(Settings), nameof(Settings.GetAllSettings))]
    internal static class ArsenalSetting
    {
        private const string SettingName = "newfirearmsmanage.extendarsenal";
        private const string EnabledFile = "NewFirearms.dll";
        private const string DisabledFile = "NewFirearms.dll.disabled";

        /// <summary>
        /// Runs after every GetAllSettings call, so the file state is read again each time.
        /// </summary>
        private static void Postfix(ref List<Setting> __result)
        {
            string enabledPath = Path.Combine(Paths.PluginPath, EnabledFile);
            string disabledPath = Path.Combine(Paths.PluginPath, DisabledFile);

            // If both files exist, the row shows on.
            bool enabled = File.Exists(enabledPath);
            if (!enabled && !File.Exists(disabledPath))
            {
                // Plugin not installed, so there's nothing to toggle.
                return;
            }

            if (Locale.currentLang == null)
            {
                Locale.LoadLanguage();
            }

            Dictionary<string, string> other = Locale.currentLang?.other;
            if (other != null)
            {
                // Both keys embed SettingName; keep them in step if it changes.
                other["gamesetnewfirearmsmanage.extendarsenal"] = "Extend vanilla arsenal?";
                other["gamesetnewfirearmsmanage.extendarsenaldsc"] = "If disabled, New Firearms will not add new weapons. Restart the game to apply.";
            }

            var setting = new SettingBool
            {
                name = SettingName,
                category = Setting.SettingCategory.Toggle,
                value = enabled,
            };

            setting.apply = delegate
            {
                Apply(setting, enabledPath, disabledPath);
            };

            // Builds a new list, leaving the original list unmodified.
            __result = new List<Setting>(__result) { setting };
        }

        private static void Apply(SettingBool setting, string enabledPath, string disabledPath)
        {
            // The value already holds the requested state: true moves the .disabled file back to
            // NewFirearms.dll.
            string from = setting.value ? disabledPath : enabledPath;
            string to = setting.value ? enabledPath : disabledPath;

            // Already in the requested state.
            if (!File.Exists(from) && File.Exists(to))
            {
                return;
            }

            try
            {
                // Throws IOException when the target exists or the source is gone, for example
                // when both files are present.
                File.Move(from, to);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Plugin.Log?.LogWarning("Could not rename '" + from + "' to '" + to + "': " + e.Message);
                // Revert so the row shows the file's real state.
                setting.value = File.Exists(enabledPath);
            }
        }
    }
}
