namespace VALROVIA.AppsInstalled
{
    /// <summary>
    /// Check if an app is installed in the system or not
    /// </summary>
    public static class AppInstalledChecker
    {
        /// <summary>
        /// Check if an app is installed in the system or not
        /// </summary>
        public static bool IsAppInstalled(string bundleID)
        {
            // Returns true for every bundleID, including null or empty, without querying the
            // device.
            return true;
        }
    }
}
