/*
 * A ScriptableObject asset holding a serialized list of bundle entries, which
 * LocalizationModuleManager reads when it gathers a locale's bundles. Its implicit string
 * conversion returns the same value for every module.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Collections.Generic;

using UnityEngine;

namespace VALROVIA.Glocalization
{
    [CreateAssetMenu(fileName = "LocalizationModule", menuName = "TalreLin/Glocalization/Crate LocalizationModule", order = 2)]
    public class LocalizationModule : ScriptableObject
    {
        public IEnumerable<LocalizationBundleEntry> LocalizationBundleEntries { get { return this.localizationBundleEntries; } }

        [SerializeField]
        private List<LocalizationBundleEntry> localizationBundleEntries;

        public static implicit operator string(LocalizationModule module)
        {
            return "";
        }
    }
}
