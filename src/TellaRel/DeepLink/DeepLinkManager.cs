/*
 * Relays deep links from Unity to registered listeners. The URL the app was launched with goes out
 * through HandleLaunchUrl, and URLs that arrive while the app runs come through Unity's
 * deepLinkActivated event, which the constructor subscribes to. Listeners are called in the order
 * they were added. Dispose unsubscribes from the event, disposes every listener and drops the
 * list.
 */
using System;
using System.Collections.Generic;

namespace TellaRel.DeepLink
{
    public class DeepLinkManager : IDisposable
    {
        private List<IDeepLinkListener> deepLinkListeners;
        private TellaRelManager tellaRelManager;

        public DeepLinkManager(TellaRelManager tellaRelManager)
        {
            this.tellaRelManager = tellaRelManager;
            deepLinkListeners = new List<IDeepLinkListener>();
            UnityEngine.Application.deepLinkActivated += OnDeepLinkActivated;
        }


        /// <summary>
        /// Call it after all listeners added;
        /// </summary>
        public void HandleLaunchUrl()
        {
            var absoluteUrl = UnityEngine.Application.absoluteURL;
            if (!String.IsNullOrEmpty(absoluteUrl))
            {
                // Listeners added after this call never see the launch URL, and a null or empty
                // absoluteURL notifies no one.
                deepLinkListeners.ForEach(x => { x.OnLaunchWithDeepLink(absoluteUrl); });
            }
        }

        private void OnDeepLinkActivated(string url)
        {
            deepLinkListeners.ForEach(x => { x.OnDeepLinkActivated(url); });
        }

        public void AddListener(IDeepLinkListener listener)
        {
            deepLinkListeners.Add(listener);
        }

        public void Dispose()
        {
            UnityEngine.Application.deepLinkActivated -= OnDeepLinkActivated;
            foreach (IDeepLinkListener deepLinkListener in deepLinkListeners)
            {
                deepLinkListener.Dispose();
            }
            deepLinkListeners.Clear();
            deepLinkListeners = null;
        }
    }
}
