/*
 * Runs an action only once the manager reports the internet as reachable. When offline it shows a
 * localized alert with a retry button, and each time the alert returns it checks again, either
 * reopening the alert or running the callback. A single MultipleAssignmentDisposable holds the
 * current alert subscription; each reopen assigns a new one to it, and disposing it or the gate
 * stops the loop.
 */
using System;
using TellaRel.UserDialogSystem;
using UniRx;
using UnityEngine;

namespace TellaRel
{
    public class InternetGate : IDisposable
    {
        TellaRelManager manager;
        MultipleAssignmentDisposable chainRequest = new MultipleAssignmentDisposable();

        public InternetGate(TellaRelManager manager)
        {
            this.manager = manager;
        }

        IObservable<bool> OpenPopup()
        {
            return manager.UserDialogManager.RequestAlert(manager.LocalizeText("not_connected_to_internet"), manager.LocalizeText("retry"));
        }

        public void EnsureInternetReachable(Action onInternetReachable = null)
        {
            if (manager.IsInternetReachable)
            {
                onInternetReachable?.Invoke();
            }
            else
            {
                // AddTo ties the returned subscription to the manager's lifetime, so the retry
                // loop ends when the manager is destroyed.
                manager.InternetGate.ShowNoConnectionPopup(onInternetReachable).AddTo(manager);
            }
        }

        public IDisposable ShowNoConnectionPopup(Action onReconnected = null)
        {
            Debug.Log($"ShowNoConnectionPopup");
            chainRequest.Disposable = OpenPopup().Subscribe(popupResult =>
            {
                // Only reachability decides what happens next; the alert's bool result is passed
                // along but is not read.
                RetryConnecting(popupResult, onReconnected);
            });
            return chainRequest;
        }

        void RetryConnecting(bool result, Action onReconnected)
        {
            Debug.Log($"RetryConnecting");
            if (!manager.IsInternetReachable)
            {
                ShowNoConnectionPopup(onReconnected);
                return;
            }
            onReconnected?.Invoke();
        }

        public void Dispose()
        {
            chainRequest.Dispose();
        }
    }
}
