namespace VALROVIA.Backend.Browser
{
    public interface IBrowserDialog
    {
        /// <summary>
        /// Opens an url in the browser.
        /// </summary>
        void OpenURL(string url);

        /// <summary>
        /// Called to close the browser.
        /// </summary>
        void Dismiss();
        
        /// <summary>
        /// Clears browsing data (cookies, cache, etc) for the browser instance.
        /// </summary>
        void ClearBrowsingData();
    }
    
    /// <summary>
    /// Browser that also receives Google sign-in results from the game.
    /// </summary>
    public interface IBrowserWithGoogleSignIn : IBrowser
    {
        /// <summary>
        /// Notify signin browser plugin that an auth token was recieved.
        /// </summary>
        void NotifyGoogleAuthToken(string token, string email);

        /// <summary>Notify signin browser plugin that there was an auth error.</summary>
        /// <param name="authError">Auth error.</param>
        void NotifyGoogleAuthError(string authError);
    }
}
