/*
 * Extension on the manager that opens another app from a tile. If the item is the current app, the
 * given callback runs. An installed app is launched through a URL built from its platform URI, a
 * path and query parameters. A missing app leads to its store page, optionally behind the parent
 * gate. Opening an installed app and reaching a store page are each logged to analytics when
 * analytics is present.
 */
using System;
using System.Collections.Generic;
using TalreLin.Analytics;
using TellaRel.DeepLink;
using UnityEngine;
using VALROVIA.AppsInstalled;

namespace TellaRel.StudentPass
{
    public static class TellaRelManagerAppSwitchExtension
    {
        public static void OpenApp(this TellaRelManager ralvania, AppItem item, Action onThisAppButtonClicked, bool useParentGate, Dictionary<string, string> additionalQueryParams = null)
        {
            // Any URI that starts with this app's identifier counts as this app, so the callback
            // runs and nothing is launched.
            if (item.CurrentPlatformUri.StartsWith(Application.identifier))
            {
                onThisAppButtonClicked();
                return;
            }

            if (AppInstalledChecker.IsAppInstalled(item.CurrentPlatformUri))
            {
                ralvania.Analytics?.LogEvent("AppsHub Open Installed App", new Dictionary<string, object>
                {
                    { "app", item.CurrentPlatformUri }
                });

                TaskSwitchToApp(ralvania, item.CurrentPlatformUri, item.Path, additionalQueryParams);
            }
            else
            {
                if (useParentGate)
                {
                    // The store page opens only from the gate's success callback.
                    ralvania.GoTroughParentGate(() => OnParentGateVerified(ralvania, item), null, true);
                }
                else
                {
                    OnParentGateVerified(ralvania, item);
                }
            }
        }

        private static void TaskSwitchToApp(TellaRelManager ralvania, string bundleID, string path, Dictionary<string, string> additionalQueryParams)
        {
            // Returns early in the editor, so no URL is built there.
            if(Application.isEditor)
            {
                return;
            }

            // Parameters are appended as plain "&key=value" text in this order: referrer app,
            // referrer profile when a profile is current, the stub-user QA flag when that GUI is
            // active, then the caller's extras in dictionary order.
            var queryParams = "?" + DeepLinkParameters.ReferrerApp + "=" + Application.identifier;

            if (ralvania.ProfileManager?.Current != null)
            {
                queryParams += "&" + DeepLinkParameters.ReferrerProfile + "=" + ralvania.ProfileManager.Current.Id;
            }

            if (StubUserQAGUI.Active)
            {
                queryParams += "&" + DeepLinkParameters.EnableStubUserQA + "=" + "true";
            }

            if (additionalQueryParams != null)
            {
                foreach (var additionalQueryParam in additionalQueryParams)
                {
                    queryParams += "&" + additionalQueryParam.Key + "=" + additionalQueryParam.Value;
                }
            }

            string url = bundleID + "://";

            if (!String.IsNullOrWhiteSpace(path))
            {
                url += path;

                if (!url.EndsWith("/"))
                {
                    url += "/";
                }
            }

            url += queryParams;

            // Only the iPhone player passes the URL to Application.OpenURL; the other platforms
            // write it to the log.
            switch (Application.platform)
            {
                case RuntimePlatform.IPhonePlayer:
                    Application.OpenURL(url);

                    break;

                case RuntimePlatform.Android:
                    Debug.Log("create intent for url:" + url);
                    break;

                default:
                    Debug.LogWarning(string.Format("Not available on this platform {0}", Application.platform));
                    break;
            }
        }

        private static void OnParentGateVerified(TellaRelManager ralvania, AppItem item)
        {
            ralvania.Analytics?.LogEvent("AppsHub See Uninstalled App", new Dictionary<string, object>
            {
                { "app", item.CurrentPlatformUri }
            });

            OpenStorePage(item);
        }

        private static void OpenStorePage(AppItem item)
        {
            // Outside the editor on iPhone, the App Store page is built from the item's iOS id.
            // Everywhere else, the editor included, the Play Store page uses the platform URI as
            // the package id.
            if (!Application.isEditor && Application.platform == RuntimePlatform.IPhonePlayer)
            {
                Application.OpenURL("itms-apps://itunes.apple.com/app/id" + item.IOSAppId);
            }
            else
            {
                Application.OpenURL("https://play.google.com/store/apps/details?id=" + item.CurrentPlatformUri);
            }
        }
    }
}
