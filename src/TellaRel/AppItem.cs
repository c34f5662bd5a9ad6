/*
 * Serializable record of one app's store identifiers and a path, set through private serialized
 * fields in the Unity inspector and read through properties.
 */
using System;
using UnityEngine;

namespace TellaRel
{
    [Serializable]
    public class AppItem
    {
        [SerializeField] private string iOSBundleId;
        [SerializeField] private string androidPackageName;
        [SerializeField] private string iOSAppId;
        [SerializeField] private string path;

        public string CurrentPlatformUri
        {
            // Android gets the package name; every other platform, the editor included, gets the
            // iOS bundle id.
            get => Application.platform == RuntimePlatform.Android ? androidPackageName : iOSBundleId;
        }

        public string IOSAppId => iOSAppId;
        public string IOSBundleId => iOSBundleId;
        public string AndroidPackageName => androidPackageName;

        public string Path
        {
            get => path;
            set => path = value;
        }
    }
}
