using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

using UnityEngine;

namespace VALROVIA.Glocalization
{
    /// <summary>
    /// Serialized description of one bundle inside a module: where it lives, how it is loaded, and
    /// which localization type it feeds.
    /// </summary>
    [Serializable]
    public class LocalizationBundleEntry
    {
        public string LocalizationBundleResourcePath
        {
            get
            {
                string path = this.LocalizationBundlePath;
                // This turns an asset path into a Resources.Load path. For example,
                // "Assets/Game/Resources/Lang/en.json" becomes "Lang/en". The path must contain
                // "/Resources/". Only the trailing extension is removed; a path without one is kept
                // as it is.
                return Path.ChangeExtension(path.Substring(path.IndexOf("/Resources/") + "/Resources/".Length), null);
            }
        }

        public LocalizationBundleMode LocalizationBundleMode { get { return this.localizationBundleMode; } }
        public string LocalizationBundlePath { get { return this.localizationBundlePath; } }

        public string LocalizationTypeName { get { return this.localizationTypeName; } }
        /// <summary>
        /// Type.GetType needs an assembly-qualified name for types outside the calling assembly, or
        /// it returns null.
        /// </summary>
        public Type LocalizationType { get { return Type.GetType(this.localizationTypeName); } }

        public UnityEngine.Object LocalizationBundle { get { return localizationBundle; } set { this.localizationBundle = value; } }

        // Private fields
        [SerializeField]
        private LocalizationBundleMode localizationBundleMode;

        [SerializeField]
        private string localizationBundlePath;

        [SerializeField]
        private string localizationTypeName;

        /// <summary>
        /// This holds a runtime reference only; it is not saved with the asset.
        /// </summary>
        [NonSerialized]
        private UnityEngine.Object localizationBundle;

        public string externalLocalizationBundleFormat;
    }
}
