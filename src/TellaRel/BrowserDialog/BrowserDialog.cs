/*
 * A user dialog that opens a URL in the device's browser and reports ClosedByUser when its close
 * button is pressed or the request is escaped. The extension method packs the URL into the
 * parameters under "url", and OnRequestSubscribed reads it back from there.
 */
using System;
using System.Collections.Generic;
using TellaRel.UserDialogSystem;
using UnityEngine;
using UnityEngine.UI;

namespace TellaRel.BrowserDialog
{
    /// <summary>
    /// Opens a page in the device's browser and waits until the user closes it.
    /// </summary>
    public class BrowserDialog : UserDialog<BrowserDialogResult>
    {
        [SerializeField] private Button closeButton;

        private IObserver<BrowserDialogResult> observer;

        protected override void OnRequestSubscribed(IObserver<BrowserDialogResult> observer, Dictionary<string, object> parameters)
        {
            // The observer is kept so that a later close can report to it.
            this.observer = observer;
            closeButton.onClick.AddListener(OnRequestEscaped);
            // The indexer throws if "url" is absent. A value that is not a string becomes null
            // through the as cast.
            Application.OpenURL(parameters["url"] as string);
        }

        protected override void OnRequestDisposed() => closeButton.onClick.RemoveAllListeners();

        /// <summary>
        /// Sends the single result to the stored observer and then completes it. The button
        /// listener is removed when the request is disposed.
        /// </summary>
        protected override void OnRequestEscaped()
        {
            observer.OnNext(BrowserDialogResult.ClosedByUser);
            observer.OnCompleted();
        }
    }

    public class BrowserDialogProvider : UserDialogProvider<BrowserDialogResult>
    {
    }

    public static class BrowserDialogExtension
    {
        public static IObservable<BrowserDialogResult> RequestBrowserDialog(this IUserDialogManager manager, string url)
            => manager.Request<BrowserDialogResult>(new Dictionary<string, object> { { "url", url } });
    }
}
