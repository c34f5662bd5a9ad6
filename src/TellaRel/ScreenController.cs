/*
 * Base class for MonoBehaviour screens that run as observables. Subscribing to the public Launch
 * stores the manager and observer, shows the spinner, waits `delay` seconds, then shows the screen
 * and calls the subclass's Launch. The subclass finishes by calling Complete, which hides the
 * views and emits one result before completing, or by calling Error. Disposing the subscription
 * before the delay ends cancels the pending launch.
 */
using System;
using UniRx;
using UnityEngine;
using valrovia.ViewSystem;

namespace TellaRel
{
    public abstract class ScreenController : MonoBehaviour
    {
        [SerializeField] float delay;
        [SerializeField] protected View screen;
        [SerializeField] protected View spinnerView;

        protected abstract void Launch(ScreenLaunchData screenLaunchData);

        /// <summary>
        /// Set only when Launch is subscribed, so Session and Analytics throw a
        /// NullReferenceException before that.
        /// </summary>
        protected TellaRelManager Manager { get; private set; }
        protected Session Session => Manager.Session;
        protected TalreLin.Analytics.IAnalytics Analytics => Manager.Analytics;

        IObserver<ScreenCompletionDefault> Observer { get; set; }

        public IObservable<ScreenCompletionDefault> Launch(TellaRelManager manager, ScreenLaunchData screenLaunchData = null)
        {
            return Observable.Create<ScreenCompletionDefault>(observer =>
            {
                Manager = manager;
                Observer = observer;

                if (spinnerView != null)
                {
                    spinnerView.Visible = true;
                }

                var timer = Observable
                    .Timer(TimeSpan.FromSeconds(delay))
                    .Subscribe(_ =>
                    {
                        Debug.Log($"{GetType()} launched");
                        screen.SetVisible(true);
                        Launch(screenLaunchData);
                    });

                // AddTo ties the timer's disposal to this GameObject, so destroying the controller
                // also cancels a launch that has not run yet.
                return Disposable.Create(() =>
                {
                    timer.Dispose();
                })
                .AddTo(this);
            });
        }

        public virtual void Complete(ScreenCompletionDefault completeStatus = null)
        {
            Debug.Log($"{GetType()} complete");

            if(completeStatus == null)
            {
                completeStatus = new ScreenCompletionDefault();
            }

            if (spinnerView != null)
            {
                spinnerView.Visible = false;
                spinnerView.gameObject.SetActive(false);
            }

            screen.SetVisible(false);
            // Because of the null-conditional calls, calling Complete before any subscription only
            // hides the views.
            Observer?.OnNext(completeStatus);
            Observer?.OnCompleted();
        }

        protected virtual void Error(Exception exception)
        {
            Debug.LogException(exception);
            // Unlike Complete, this call assumes Launch has already been subscribed.
            Observer.OnError(exception);
        }
    }

    public abstract class ScreenController<T> : ScreenController where T : View
    {
        /// <summary>
        /// The `as` cast gives null when the serialized view is not a T.
        /// </summary>
        protected T Screen => screen as T;
    }
}
