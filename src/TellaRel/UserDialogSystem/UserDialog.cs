using System;
using System.Collections.Generic;
using System.Linq;
using UniRx;
using UnityEngine;
using valrovia.ViewSystem;

namespace TellaRel.UserDialogSystem
{
    /// <summary>
    /// A dialog shown for one request at a time: it shows when the request is subscribed, answers
    /// through the observer, and hides when it has answered or the request is disposed, unless a
    /// newer request has shown it since. Escape reaches OnRequestEscaped.
    /// </summary>
    public abstract class UserDialog<T> : View, IUserDialog<T>
    {
        [SerializeField] private bool cancellable;

        public bool IsWaitingForUser { get; private set; }

        public bool Cancellable => cancellable;

        private object currentRequest;

        public IObservable<T> DisplayRequest(Dictionary<string, object> parameters)
        {
            return Observable.Create<T>(observer =>
            {
                var request = currentRequest = new object();
                IsWaitingForUser = true;
                SetVisible(true);
                OnRequestSubscribed(new Answer(this, request, observer), parameters ?? new Dictionary<string, object>());
                return Disposable.Create(() =>
                {
                    if (currentRequest != request) return;
                    Close();
                    OnRequestDisposed();
                });
            });
        }

        private void Close()
        {
            if (!IsWaitingForUser) return;
            IsWaitingForUser = false;
            SetVisible(false);
        }

        protected abstract void OnRequestSubscribed(IObserver<T> observer, Dictionary<string, object> parameters);

        protected abstract void OnRequestDisposed();

        protected abstract void OnRequestEscaped();

        protected virtual void Update()
        {
            if (IsWaitingForUser && Input.GetKeyUp(KeyCode.Escape))
            {
                OnRequestEscaped();
            }
        }

        public void Dispose() => Close();

        /// <summary>Hides the dialog once it has answered, if it still shows this request.</summary>
        private sealed class Answer : IObserver<T>
        {
            private readonly UserDialog<T> dialog;
            private readonly object request;
            private readonly IObserver<T> observer;

            public Answer(UserDialog<T> dialog, object request, IObserver<T> observer)
            {
                this.dialog = dialog;
                this.request = request;
                this.observer = observer;
            }

            public void OnNext(T value) => observer.OnNext(value);

            public void OnError(Exception error)
            {
                if (dialog.currentRequest == request) dialog.Close();
                observer.OnError(error);
            }

            public void OnCompleted()
            {
                if (dialog.currentRequest == request) dialog.Close();
                observer.OnCompleted();
            }
        }
    }

    /// <summary>
    /// Hands requests of its type to its dialog, on its object or below it.
    /// </summary>
    public abstract class UserDialogProvider<T> : MonoBehaviour, IUserDialogProvider<T>
    {
        public Type RequestType => typeof(T);

        public IObservable<T> Request(Dictionary<string, object> parameters)
        {
            var dialog = GetComponentInChildren<UserDialog<T>>(true);
            return dialog.DisplayRequest(parameters);
        }
    }

    /// <summary>
    /// Routes each request to the provider of its type among its children, or added to it.
    /// </summary>
    public class UserDialogManager : MonoBehaviour, IUserDialogManager
    {
        private readonly List<IUserDialogProvider> added = new List<IUserDialogProvider>();
        private readonly List<IDisposable> requests = new List<IDisposable>();

        public int RequestCount => requests.Count;

        private IEnumerable<IUserDialogProvider> Providers => added.Count == 0 ? GetComponentsInChildren<IUserDialogProvider>(true) : GetComponentsInChildren<IUserDialogProvider>(true).Concat(added);

        public IObservable<T> Request<T>(Dictionary<string, object> parameters)
        {
            var provider = Providers.OfType<IUserDialogProvider<T>>().FirstOrDefault(p => p.RequestType == typeof(T))
                           ?? throw new InvalidOperationException("No dialog provider for " + typeof(T).Name);
            return Observable.Create<T>(observer =>
            {
                var request = new MultipleAssignmentDisposable();
                requests.Add(request);
                request.Disposable = provider.Request(parameters).Subscribe(observer);
                return Disposable.Create(() =>
                {
                    requests.Remove(request);
                    request.Dispose();
                });
            });
        }

        public void DestroyAllRequests()
        {
            foreach (var request in requests.ToList()) request.Dispose();
            requests.Clear();
        }

        public void AddProvider(IUserDialogProvider provider) => added.Add(provider);

        public void RemoveProvider(IUserDialogProvider provider) => added.Remove(provider);

        public bool HasProvider(IUserDialogProvider provider) => Providers.Contains(provider);

        public void Dispose() => DestroyAllRequests();

        public IObservable<bool> RequestAlert(string message, string button) => RequestAlert(null, message, button);

        /// <summary>True when the button is pressed.</summary>
        public IObservable<bool> RequestAlert(string title, string message, string button)
            => Request<AlertDialogResult>(new Dictionary<string, object> { { "title", title }, { "message", message }, { "button", button } }).Select(_ => true);

        /// <summary>True for yes, false for no; without no's text only yes is offered.</summary>
        public IObservable<bool> RequestChoice(string title, string message, string yes, string no = null)
            => Request<ChoiceDialogResult>(new Dictionary<string, object> { { "title", title }, { "message", message }, { "yes", yes }, { "no", no } }).Select(r => r == ChoiceDialogResult.Yes);

        /// <summary>True when the button is pressed, false when the dialog is closed.</summary>
        public IObservable<bool> RequestCancellableAlert(string message, string button)
            => Request<CancellableAlertDialogResult>(new Dictionary<string, object> { { "message", message }, { "button", button } }).Select(r => r == CancellableAlertDialogResult.Confirmed);
    }
}
