/*
 * An asset that holds one backend environment's endpoint addresses, its OAuth settings and whether
 * analytics is on. Every value is set in the inspector; only the environment can also be changed
 * from code. UseFullScreenBrowser reads the OAuth settings for the platform the app is running on.
 */
using TellaRel.Testing;
using UnityEngine;
using VALROVIA.Backend.OAuth;

namespace TellaRel.Backend
{
    /// <summary>
    /// The servers the app talks to in one backend environment.
    /// </summary>
    [CreateAssetMenu(fileName = "BackendSettings", menuName = "TellaRel/BackendSettings")]
    public class BackendSettings : ScriptableObject
    {
        [SerializeField] private BackendEnvironment backendEnvironment;
        [SerializeField] private OAuthSettings oAuthSettings;
        [SerializeField] private string loginEndPoint;
        [SerializeField] private string signupEndPoint;
        [SerializeField] private string apiEndPoint;
        [SerializeField] private string cloudStorageEndPoint;
        [SerializeField] private string profileServiceEndPoint;
        [SerializeField] private string userBackendEndPoint;
        [SerializeField] private string ralvaniaEventEndpoint;
        /// <summary>
        /// Exposed only through UseAnalytics; nothing in this class acts on it.
        /// </summary>
        [SerializeField] private bool useAnalytics;

        public BackendEnvironment BackendEnvironment
        {
            get => backendEnvironment;
            // The only setter in the asset. Setting it at runtime changes the asset object itself,
            // not a copy.
            set => backendEnvironment = value;
        }

        public OAuthSettings OAuthSettings => oAuthSettings;

        /// <summary>The sign-in page; it already carries a query string.</summary>
        public string LoginEndPoint => loginEndPoint;
        public string SignupEndPoint => signupEndPoint;
        public string ApiEndPoint => apiEndPoint;
        public string CloudStorageEndPoint => cloudStorageEndPoint;
        public string ProfileServiceEndPoint => profileServiceEndPoint;
        public string UserBackendEndPoint => userBackendEndPoint;
        public string RalvaniaEventEndpoint => ralvaniaEventEndpoint;
        public bool UseAnalytics => useAnalytics;

        /// <summary>
        /// Whether sign-in opens in a fullscreen web view inside the app rather than the system browser.
        /// </summary>
        public bool UseFullScreenBrowser()
        {
            // Only Android and iOS consult the OAuth settings. The editor and every other platform
            // fall through to false.
            switch (Application.platform)
            {
                case RuntimePlatform.Android:
                    // Android and iOS have separate settings fields, so one platform can use the
                    // fullscreen browser while the other does not.
                    return oAuthSettings.androidBrowserSettings == AndroidBrowserTestSettings.Fullscreen;
                case RuntimePlatform.IPhonePlayer:
                    return oAuthSettings.iOSBrowserSettings == IOSBrowserTestSettings.Fullscreen;
                default:
                    return false;
            }
        }
    }
}
