/*
 * Holds per-product configuration as a ScriptableObject asset loaded from Resources at a fixed
 * path. Serialized fields are exposed through read-only properties, a few with internal or public
 * setters. Some values are derived: the Amplitude key is chosen by backend environment, and the
 * tracking string combines the serialized pairs with platform, version, app name and a
 * phone-or-tablet guess from screen size. The file also defines the key/value pair type and the
 * serializable legacy-app install instructions block.
 */
using TalreLin.Commands;
using TellaRel.Backend;
using TellaRel.Profiles;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TellaRel
{
    [CreateAssetMenu(fileName = "TellaRelProductSettings", menuName = "Ralvania/TellaRelProductSettings", order = 1)]
    public class TellaRelProductSettings : ScriptableObject
    {
        /// <summary>
        /// Shared by Load and by the manager's missing-settings error. The asset must sit in a
        /// Resources folder under this name.
        /// </summary>
        public const string ResourcePath = "TellaRelProductSettings";

        [Header("Project-Specific Settings")]
        [SerializeField] string ralvaniaAppName;
        [SerializeField] BackendSettings backendSettings;
        [SerializeField] ProfileSystemInstaller profileSystemInstaller;
        [SerializeField] CommandScriptableObject clearGameDataCommand;
        [SerializeField] CommandScriptableObject clearDataCommand;
        [SerializeField] CommandScriptableObject logoutCommand;
        [SerializeField] FreeplayType freeplayType;
        [SerializeField] bool showAppsHubAtStart;
        [SerializeField] bool logoutEnabled;
        [SerializeField] bool deleteAccountEnabled;
        [SerializeField] bool sharedLogInEnabled;
        /// <summary>
        /// The manager goes to the apps hub only when the session count is strictly greater than
        /// this value.
        /// </summary>
        [SerializeField] int sessionsBeforeShowingAppsHub;
        [SerializeField] string featureName;
        [SerializeField] OrientationSettings orientationSettings;
        [SerializeField] LegacyAppsInstallInstructions legacyAppsInstallInstructions;

        [SerializeField] string amplitudeProductionAPIKey;

        [SerializeField] string amplitudeExperimentalAPIKey;
        /// <summary>
        /// Only the user-defined pairs are kept here. The tracking getter copies this list, so its
        /// runtime pairs never grow it.
        /// </summary>
        [SerializeField] List<SerializableKeyValueStringPair> xRalvaniaTrackingParameters = new List<SerializableKeyValueStringPair>();

        [Header("Oauth Settings")]
        [SerializeField] string oauthClientIdMobile;
        [SerializeField] string oauthRedirectUriMobile;

        [SerializeField] bool quickGameProfileOnFocusEnabled;
        [SerializeField] List<string> quickMenuLauncherUnaffectedScenes = new List<string>();
        [SerializeField] NonConsumablesSettings nonConsumablesSettings = new NonConsumablesSettings();

        [SerializeField] string googleAuthIOSReverseClientId;
        [SerializeField] string googleAuthIOSClientId;
        [SerializeField] string googleAuthWebClientId;

        /// <summary>
        /// Resources.Load returns null when no asset of this type exists at the path.
        /// </summary>
        public static TellaRelProductSettings Load()
        {
            return Resources.Load<TellaRelProductSettings>(ResourcePath);
        }

        public string RalvaniaAppName => ralvaniaAppName;
        public string FeatureName => featureName;
        public ProfileSystemInstaller ProfileSystemInstaller { get => profileSystemInstaller; internal set => profileSystemInstaller = value; }
        public bool LogoutEnabled => logoutEnabled;
        public bool DeleteAccountEnabled => deleteAccountEnabled;
        public bool SharedLogInEnabled => sharedLogInEnabled;
        public FreeplayType FreeplayType => freeplayType;
        public bool ShowAppsHubAtStart => showAppsHubAtStart;
        public int SessionsBeforeShowingAppsHub => sessionsBeforeShowingAppsHub;
        public LegacyAppsInstallInstructions LegacyAppsInstallInstructions => legacyAppsInstallInstructions;
        public OrientationSettings OrientationSettings => orientationSettings;

        public string OauthClientIdMobile => oauthClientIdMobile;
        public string OauthRedirectUriMobile => oauthRedirectUriMobile;
        public string GoogleAuthIOSClientId => googleAuthIOSClientId;
        public string GoogleAuthWebClientId => googleAuthWebClientId;
        /// <summary>
        /// Reads and writes through the referenced BackendSettings object, so a change is seen by
        /// every holder of that object.
        /// </summary>
        public BackendEnvironment BackendEnvironment
        {
            get => backendSettings.BackendEnvironment;
            internal set => backendSettings.BackendEnvironment = value;
        }
        public string GoogleAuthIOSReverseClientId => googleAuthIOSReverseClientId;
        /// <summary>
        /// Only the production environment gets the production key; every other environment value
        /// gets the experimental key.
        /// </summary>
        public string AmplitudeAPIKey => BackendEnvironment == BackendEnvironment.production ? amplitudeProductionAPIKey : amplitudeExperimentalAPIKey;
        public bool QuickGameProfileOnFocusEnabled => quickGameProfileOnFocusEnabled;
        public List<string> QuickMenuLauncherUnaffectedScenes => quickMenuLauncherUnaffectedScenes;
        public NonConsumablesSettings NonConsumablesSettings => nonConsumablesSettings;
        public CommandScriptableObject LogoutCommand => logoutCommand;
        public CommandScriptableObject ClearDataCommand => clearDataCommand;
        public CommandScriptableObject ClearGameDataCommand => clearGameDataCommand;

        private string xRalvaniaTracking = null;
        /// <summary>
        /// Built on first read, then cached: the serialized pairs followed by the platform,
        /// version, name and device-type pairs, which are not added to the serialized list.
        /// </summary>
        public string XRalvaniaTracking
        {
            get
            {
                // An empty result is not cached, so it would be rebuilt on the next read.
                if (!string.IsNullOrEmpty(xRalvaniaTracking))
                {
                    return xRalvaniaTracking;
                }

                // Any platform other than Android or iPhone, including desktop player builds, is
                // labelled "Editor".
                var platform = Application.platform == RuntimePlatform.Android ? "Android" :
                                     Application.platform == RuntimePlatform.IPhonePlayer ? "iOS" :
                                     "Editor";
                var trackingParameters = new List<SerializableKeyValueStringPair>(xRalvaniaTrackingParameters);
                trackingParameters.Add(new SerializableKeyValueStringPair() { Key = "Platform", Value = platform });
                trackingParameters.Add(new SerializableKeyValueStringPair() { Key = "AppVersion", Value = Application.version });
                trackingParameters.Add(new SerializableKeyValueStringPair() { Key = "AppName", Value = ralvaniaAppName });
                trackingParameters.Add(new SerializableKeyValueStringPair() { Key = "DeviceType", Value = GetDeviceType() });



                // Each pair becomes Key/Value, joined with semicolons. A serialized pair
                // Store/Main on Android gives
                // "Store/Main;Platform/Android;AppVersion/…;AppName/…;DeviceType/phone".
                xRalvaniaTracking = string.Join(";", trackingParameters.Select(x => x.Key + "/" + x.Value));
                return xRalvaniaTracking;
            }
        }

        public BackendSettings BackendSettings { get => backendSettings; set => backendSettings = value; }

        [System.Serializable]
        public class SerializableKeyValueStringPair
        {
            public string Key;
            public string Value;
        }

        /// <summary>
        /// Screen.dpi can be 0 when unknown. The division then gives infinity or NaN, so the
        /// tablet check asks for a known dpi first.
        /// </summary>
        static float DeviceDiagonalSizeInInches()
        {
            // Example: 1536 by 2048 pixels at 264 dpi gives about 5.82 by 7.76 inches, so the
            // diagonal is about 9.7 inches.
            float screenWidth = Screen.width / Screen.dpi;
            float screenHeight = Screen.height / Screen.dpi;
            float diagonalInches = Mathf.Sqrt(Mathf.Pow(screenWidth, 2) + Mathf.Pow(screenHeight, 2));

            return diagonalInches;
        }

        /// <summary>
        /// A device counts as a tablet only with a known dpi, a diagonal over 6.5 inches and an
        /// aspect ratio under 2. A 1536 by 2048 screen at 264 dpi (ratio 1.33, about 9.7 inches) is
        /// a tablet. A 1080 by 2400 screen (ratio about 2.22) is a phone at any size.
        /// </summary>
        public string GetDeviceType()
        {
            //Detect device aspect ratio
            float maxDimension = Mathf.Max(Screen.width, Screen.height);
            float minDimension = Mathf.Min(Screen.width, Screen.height);
            // Dividing the longer side by the shorter one makes the ratio the same in portrait and
            // landscape.
            float aspectRatio = maxDimension / minDimension;

            //Check that we are using a tablet-ish dimension
            bool isWideScreen = Screen.dpi > 0 && DeviceDiagonalSizeInInches() > 6.5f && aspectRatio < 2;
            if (isWideScreen) {
                return "tablet";
            }

            return "phone";
        }
    }

    /// <summary>
    /// A serializable block nested in the settings asset. Instructions on restore purchases default
    /// to shown.
    /// </summary>
    [System.Serializable]
    public class LegacyAppsInstallInstructions
    {
        [SerializeField] bool showInstructionsOnRestorePurchases = true;
        [SerializeField] string legacyAppIconResourcePath;
        [SerializeField] string legacyAppName;
        [SerializeField] string legacyCompanyName;

        public bool ShowInstructionsOnRestorePurchases => showInstructionsOnRestorePurchases;
        public string LegacyAppIconResourcePath => legacyAppIconResourcePath;
        public string LegacyAppName => legacyAppName;
        public string LegacyCompanyName => legacyCompanyName;
    }
}
