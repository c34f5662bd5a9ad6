/*
 * Android browser that shows either a plugin web view when fullscreen is requested or hands the
 * url to the system through Application.OpenURL. The flag from the last OpenURL gates every later
 * call, so Dismiss, clearing data, auth notifications and the escape key reach the plugin only
 * when its view was the one opened.
 */
using UnityEngine;

namespace VALROVIA.Backend.Browser
{
	public class AndroidBrowserWithGoogleSignIn : IBrowserWithGoogleSignIn
	{
		private const string pluginName = "com.ralvania.tellarel.browser.AndroidBrowserWithGoogleSignIn";
		/// <summary>
		/// Overwritten on each OpenURL and read by every other member.
		/// </summary>
		private bool usingFullscreen = false;

		public void OpenURL(string url, bool autoClose, bool fullscreen)
		{
			usingFullscreen = fullscreen;
			if (usingFullscreen)
			{
				CallPluginMethod("showWebView", url, autoClose);
			}
			else
			{
				Application.OpenURL(url);
			}
		}

		public void Dismiss()
		{
			if (usingFullscreen)
			{
				CallPluginMethod("closeWebView");
			}
		}

		public void ClearBrowsingData()
		{
			if (usingFullscreen)
			{
				CallPluginMethod("clearBrowsingData");
			}
		}

		public void NotifyGoogleAuthToken(string token, string email)
		{
			if (usingFullscreen)
			{
				CallPluginMethod("notifyGoogleAuthToken", token, email);
			}
		}

		public void NotifyGoogleAuthError(string authError)
		{
			Debug.Log("AndroidBrowserWithGoogleSignIn NotifyGoogleAuthError:" + authError);
			if (usingFullscreen)
			{
				CallPluginMethod("notifyGoogleAuthError", authError);
			}
		}

		public void EscapeKeyPressed()
		{
			if (usingFullscreen)
			{
				CallPluginMethod("escapeKeyPressed");
			}
		}

		public void CallPluginMethod(string methodName, params object[] args)
		{
			using (AndroidJavaClass pluginClass = new AndroidJavaClass(pluginName))
			using (AndroidJavaClass unityPlayerClass = new AndroidJavaClass("com.unity3d.player.UnityPlayer"))
			using (AndroidJavaObject activityObject = unityPlayerClass.GetStatic<AndroidJavaObject>("currentActivity"))
			{
				// The activity goes to the plugin through its static mainActivity field before
				// each call rather than as an argument.
				pluginClass.SetStatic("mainActivity", activityObject);
				Debug.Log("CallPluginMethod:" + methodName + "  --pluginClass:" + pluginClass);
				using (AndroidJavaObject pluginObject = pluginClass.CallStatic<AndroidJavaObject>("getInstance"))
				{
					// The params array becomes the Java method's arguments; with none given, the
					// Java method is called with no parameters.
					pluginObject.Call(methodName, args);
				}
			}
		}
	}
}
