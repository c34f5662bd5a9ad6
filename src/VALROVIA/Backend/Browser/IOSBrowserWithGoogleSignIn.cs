/*
 * iOS Google sign-in browser with no behaviour: every member returns at once, so urls and auth
 * notifications are dropped.
 */
namespace VALROVIA.Backend.Browser
{
	public class IOSBrowserWithGoogleSignIn : IBrowserWithGoogleSignIn
	{
		public void OpenURL(string url, bool autoClose, bool fullscreen) { }
		public void Dismiss() { }
		public void ClearBrowsingData() { }
		public void NotifyGoogleAuthToken(string token, string email) { }
		public void NotifyGoogleAuthError(string authError) { }
	}
}
