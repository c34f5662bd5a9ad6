using System.Collections.Generic;
using UnityEngine;

namespace VALROVIA.Glocalization
{
    /// <summary>
    /// A locale asset: its culture name, the locale it derives from (null at the root) and the
    /// modules holding its bundles.
    /// </summary>
    [CreateAssetMenu(fileName = "Glocale", menuName = "TalreLin/Glocalization/Create Glocale", order = 1)]
    public class Glocale : ScriptableObject
    {
        [SerializeField] private string cultureName;
        [SerializeField] private Glocale baseLocale;
        [SerializeField] private List<LocalizationModule> localizationModules;

        public string CultureName { get { return this.cultureName; } }
        public Glocale BaseLocale { get { return this.baseLocale; } }
        public IEnumerable<LocalizationModule> LocalizationModules { get { return this.localizationModules; } }

        public static explicit operator string(Glocale locale)
        {
            return locale ? locale.cultureName : null;
        }

        public override string ToString() { return this.cultureName; }
    }
}
