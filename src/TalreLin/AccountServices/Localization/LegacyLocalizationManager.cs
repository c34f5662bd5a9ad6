using VALROVIA.Glocalization;

namespace TalreLin.AccountServices.Localization
{
    /// <summary>
    /// Static access to localized strings through Glocalization, for views made before it was injected.
    /// </summary>
    public static class LegacyLocalizationManager
    {
        public static LocalizationManager Manager { get; set; }

        /// <summary>The key's string in the current locale, formatted with the arguments; the key itself when it has none.</summary>
        public static string Get(string key, params object[] args)
        {
            var format = Manager?.Get<string>(key) ?? key;
            return string.Format(format, args);
        }
    }
}
