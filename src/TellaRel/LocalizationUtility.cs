/*
 * Turns currency and locale data into display strings. One method finds a currency symbol for an
 * ISO currency code by scanning the regions of installed specific cultures. The others read the
 * selected Unity Localization locale code, and one of them translates that code through a fixed
 * table of lowercase language-region codes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.Localization.Settings;

namespace TellaRel
{
    public class LocalizationUtility
    {

        //Looks through installed cultureInfo, do a "match" on RegionInfo "ISOCurrencySymbol" and returns the matching CurrencySymbol
        public static string GetCurrencySymbol(string ISOCurrencySymbol)
        {
            // Only specific cultures with non-empty names become RegionInfo objects. The first
            // region whose ISO code matches exactly supplies the symbol.
            var currencySymbol = CultureInfo.GetCultures(CultureTypes.AllCultures)
                .Where(c => !c.IsNeutralCulture && c.Name.Length > 0)
                .Select(culture =>
                {
                    try
                    {
                        return new RegionInfo(culture.Name);
                    }
                    catch
                    {
                        // RegionInfo throws for culture names that are not valid region names; the
                        // null filter below drops those cultures.
                        return null;
                    }
                })
                .Where(ri => ri != null && ri.ISOCurrencySymbol == ISOCurrencySymbol)
                .Select(ri => ri.CurrencySymbol)
                .FirstOrDefault();

            // When nothing matches, an exception is logged without being thrown and the result
            // falls back to an empty string.
            if (currencySymbol == null)
            {
                Debug.LogException(new Exception("SubscriptionButton.GetCurrencySymbol can't find regionInfo for ISOCurrencySymbol:" + ISOCurrencySymbol));
                currencySymbol = "";
            }

            return currencySymbol;
        }

        public static string GetApplicationLanguageCode()
        {
            return LocalizationSettings.SelectedLocale.Identifier.Code;
        }


        public static string GetItunesLanguageCodeForSelectedLocale()
        {
            var itunesLanguageCodes = new Dictionary<string, string>
            {
                { "en", "en-us" },
                { "fr", "fr-fr" },
                { "de", "de-de" },
                { "it", "it-it" },
                { "ja", "ja-jp" },
                { "nb", "no-no" },
                { "pl", "pl-pl" },
                { "pt-BR", "pt-br" },
                { "es", "es-es" },
                { "tr", "tr-tr" },
                { "nl", "nl-nl" }
            };
            // Keys are compared exactly: "pt-BR" maps to "pt-br", while an unlisted code such as
            // "pt-PT" or "en-GB" falls through to "en-us".
            if (itunesLanguageCodes.ContainsKey(LocalizationSettings.SelectedLocale.Identifier.Code))
            {
                return itunesLanguageCodes[LocalizationSettings.SelectedLocale.Identifier.Code];
            }
            else
            {
                return "en-us";
            }
        }
    }
}
