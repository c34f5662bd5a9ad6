/*
 * Chooses the startup locale for Unity Localization from a culture code. It tries an exact match
 * first, then the part before the first hyphen, then any locale whose code starts with that part
 * plus a hyphen, and finally Application.systemLanguage. The culture code comes from the .NET
 * current culture only in the editor, and only when that culture is not invariant. Otherwise it is
 * derived from the system language through a fixed table that defaults to "en".
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

namespace TellaRel
{
    [System.Serializable]
    public class TellaRelSystemLocaleSelector : IStartupLocaleSelector
    {

#pragma warning disable CA1823 // Avoid unused private fields
        [SerializeField, HideInInspector]
        private int dummyObject;
#pragma warning restore CA1823 // Avoid unused private fields

        public Locale GetStartupLocale(ILocalesProvider availableLocales)
        {
            string cultureInfo = GetCurrentCulture();
            var systemLanguage = Application.systemLanguage;

            var locale = LocalizationSettings.AvailableLocales.GetLocale(cultureInfo);
            if (locale == null)
            {
                // For example, "pt-PT" with no such locale tries "pt", then the first locale
                // starting with "pt-", such as "pt-BR".
                if (cultureInfo.Contains("-"))
                {
                    cultureInfo = cultureInfo.Substring(0, cultureInfo.IndexOf("-"));
                    locale = LocalizationSettings.AvailableLocales.GetLocale(cultureInfo);
                }

                if (locale == null)
                {
                    locale = LocalizationSettings.AvailableLocales.Locales.FirstOrDefault(x => x.Identifier.Code.StartsWith($"{cultureInfo}-"));
                }
            }

            // A null locale is returned as is when the system language is Unknown; otherwise the
            // system language lookup is tried, and it can also return null.
            if (locale != null || systemLanguage == SystemLanguage.Unknown)
            {
                return locale;
            }
            else
            {
                Debug.Log($"failed to retrieve locale for culture: {cultureInfo}, try with Language");
                return LocalizationSettings.AvailableLocales.GetLocale(systemLanguage);
            }
        }

        public static string GetCurrentCulture()
        {
            if (Application.isEditor)
            {
                // With the invariant culture, the editor falls back to the system language table.
                if (System.Globalization.CultureInfo.CurrentCulture == System.Globalization.CultureInfo.InvariantCulture)
                {
                    return GetCurrentCultureFromLanguage();
                }
                else
                {
                    return System.Globalization.CultureInfo.CurrentCulture.ToString();
                }
            }

            return GetCurrentCultureFromLanguage();
        }


        public static string GetCurrentCultureFromLanguage()
        {
            switch (Application.systemLanguage)
            {
                case SystemLanguage.French: return "fr";
                case SystemLanguage.Norwegian: return "nb";
                // Every Portuguese system language maps to "pt-BR", so devices set to European
                // Portuguese get it too.
                case SystemLanguage.Portuguese: return "pt-BR";
                case SystemLanguage.Spanish: return "es";
                case SystemLanguage.Italian: return "it";
                case SystemLanguage.German: return "de";
                case SystemLanguage.Dutch: return "nl";
                case SystemLanguage.Japanese: return "ja";
                case SystemLanguage.Turkish: return "tr";
                case SystemLanguage.Polish: return "pl";
                case SystemLanguage.Swedish: return "sv";
                case SystemLanguage.Ukrainian: return "uk";
                default: return "en"; //Default language is engilish
            }
        }
    }
}
