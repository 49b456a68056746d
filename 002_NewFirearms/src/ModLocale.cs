/*
 * Looks up localized strings in the "other" category of LocaleRegistry, loading a language first
 * if none is current, and fills format placeholders from the arguments. Course prefixes the key
 * with the course namespace before the same lookup.
 */
using CUCoreLib.Registries;
using UnityEngine;

namespace NewFirearms
{
    internal static class ModLocale
    {
        internal static string Get(string key, params object[] args)
        {
            if (null == Locale.currentLang)
                Locale.LoadLanguage();
            string template = LocaleRegistry.Get("other", key, null);
            if (args.Length == 0)
                return template;
            try
            {
                return string.Format(System.Globalization.CultureInfo.CurrentCulture, template, args);
            }
            catch (System.FormatException e)
            {
                // A malformed template, or one that needs more arguments than given, falls back to
                // the raw template instead of throwing.
                Debug.LogWarning($"[NewFirearms] Invalid locale format for '{key}': {e.Message}");
                return template;
            }
        }

        internal static string Course(string key, params object[] args)
        {
            return Get("newfirearms.course." + key, args);
        }
    }
}
