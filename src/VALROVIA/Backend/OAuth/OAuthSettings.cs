using System;
using TellaRel.Testing;

namespace VALROVIA.Backend.OAuth
{
    /// <summary>
    /// Where and as which client the app signs in.
    /// </summary>
    [Serializable]
    public class OAuthSettings
    {
        public string authorizationEndpoint;
        public string tokenEndpoint;
        public string logoutEndpoint;
        public string clientId;
        public string redirectUri;
        public IOSBrowserTestSettings iOSBrowserSettings = IOSBrowserTestSettings.Default;
        public AndroidBrowserTestSettings androidBrowserSettings = AndroidBrowserTestSettings.Default;
    }
}
