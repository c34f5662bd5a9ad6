using UnityEngine;

namespace VALROVIA.Glocalization
{
    /// <summary>
    /// How loaded locales are kept when the locale changes.
    /// </summary>
    public enum LocaleManagementPolicy
    {
        /// <summary>Loads the UI locale alone and never unloads.</summary>
        Global,
        /// <summary>Loads the UI locale and its base locales, and unloads those outside that chain.</summary>
        AutoCascade,
        /// <summary>Loads the chain like AutoCascade; unloading is left to the caller.</summary>
        ManualCascade
    }

    [CreateAssetMenu(fileName = "LocaleSettings", menuName = "TalreLin/Glocalization/Create LocaleSettings", order = 3)]
    public class LocaleSettings : ScriptableObject
    {
        [SerializeField] private LocaleManagementPolicy localeManagementPolicy = LocaleManagementPolicy.AutoCascade;

        public LocaleManagementPolicy LocaleManagementPolicy { get { return this.localeManagementPolicy; } }
    }
}
