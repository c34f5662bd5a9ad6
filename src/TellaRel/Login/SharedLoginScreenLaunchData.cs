/*
 * Launch data for the shared login screen, holding a read-only clear-cache flag passed to the
 * keystore lookup.
 */
namespace TellaRel.Login
{
    public class SharedLoginScreenLaunchData : ScreenLaunchData
    {

        private bool clearCache;

        public bool ClearCache => clearCache;

        public SharedLoginScreenLaunchData(bool clearCache)
        {
            this.clearCache = clearCache;
        }
    }
}
