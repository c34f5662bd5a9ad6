/*
 * Opens and closes a web view through a Java plugin singleton on Android. Each call opens JNI
 * handles for the plugin, the Unity player class and the current activity, then disposes them.
 * OpenURL sends only the url and autoClose, and ClearBrowsingData does nothing.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VALROVIA.Backend.Browser
{
	public class AndroidBrowserChromeCustomTabs : IBrowser
	{
		private const string pluginName = "com.ralvania.tellarel.browser.AndroidChromeCustomTabs";

		public void OpenURL(string url, bool autoClose, bool fullscreen)
		{
			Debug.Log("AndroidBrowserChromeCustomTabs.OpenURL:" + url);
			string methodName = "showWebView";
			var args = new List<object>();
			args.Add(url);
			args.Add(autoClose);
			// Passing true prepends the current activity, so the Java method receives activity,
			// url and autoClose.
			CallPluginMethod(methodName, args, true);
		}

		public void Dismiss()
		{
			CallPluginMethod("closeWebView", new List<object>(), false);
		}

		public void ClearBrowsingData() { }

		public void CallPluginMethod(string methodName, List<object> args, bool includeActivityParam = false)
		{
			using (AndroidJavaClass pluginClass = new AndroidJavaClass(pluginName))
			using (AndroidJavaClass unityPlayerClass = new AndroidJavaClass("com.unity3d.player.UnityPlayer"))
			using (AndroidJavaObject activityObject = unityPlayerClass.GetStatic<AndroidJavaObject>("currentActivity"))
			using (AndroidJavaObject pluginObject = pluginClass.CallStatic<AndroidJavaObject>("getInstance"))
			{
				if (includeActivityParam)
				{
					// The insert changes the caller's list in place.
					args.Insert(0, activityObject);
				}
				pluginObject.Call(methodName, args.ToArray());
			}
		}
	}
}
