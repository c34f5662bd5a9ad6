// Stand-in for UniRx: its factories and operators hand on to System.Reactive, with a scheduler
// on the engine's main loop; the engine-bound sources (frames, pause, focus, quit, coroutines)
// come from the engine stand-in.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reactive.Concurrency;
using UnityEngine;
using Rx = System.Reactive.Linq.Observable;

namespace UniRx
{
    [Serializable]
    public readonly struct Unit : IEquatable<Unit>
    {
        public static Unit Default => default;

        public bool Equals(Unit other) => true;

        public override bool Equals(object obj) => obj is Unit;

        public override int GetHashCode() => 0;

        public override string ToString() => "()";
    }

    public static class Scheduler
    {
        /// <summary>Runs work on the engine's main loop.</summary>
        public static readonly IScheduler MainThread = new SynchronizationContextScheduler(EngineLoop.Context, false);
    }

    public static partial class Observable
    {
        public static IObservable<T> Create<T>(Func<IObserver<T>, IDisposable> subscribe) => Rx.Create(subscribe);

        public static IObservable<T> Return<T>(T value) => Rx.Return(value, ImmediateScheduler.Instance);

        public static IObservable<T> Throw<T>(Exception error) => Rx.Throw<T>(error, ImmediateScheduler.Instance);

        public static IObservable<T> Defer<T>(Func<IObservable<T>> factory) => Rx.Defer(factory);

        public static IObservable<long> Timer(TimeSpan dueTime) => Rx.Timer(dueTime, Scheduler.MainThread);

        public static IObservable<bool> EveryApplicationPause() => Rx.Create<bool>(observer =>
        {
            Action<bool> handler = observer.OnNext;
            Application.Paused += handler;
            return System.Reactive.Disposables.Disposable.Create(() => Application.Paused -= handler);
        });

        public static IObservable<bool> EveryApplicationFocus() => Rx.Create<bool>(observer =>
        {
            Action<bool> handler = observer.OnNext;
            Application.focusChanged += handler;
            return System.Reactive.Disposables.Disposable.Create(() => Application.focusChanged -= handler);
        });

        public static IObservable<Unit> OnceApplicationQuit() => Rx.Create<Unit>(observer =>
        {
            Action handler = () =>
            {
                observer.OnNext(Unit.Default);
                observer.OnCompleted();
            };
            Application.quitting += handler;
            return System.Reactive.Disposables.Disposable.Create(() => Application.quitting -= handler);
        });

        /// <summary>Runs the coroutine on the main loop; emits Unit and completes when it ends.</summary>
        public static IObservable<Unit> FromCoroutine(Func<IEnumerator> coroutine) => Rx.Create<Unit>(observer =>
        {
            var stopped = false;
            IEnumerator Run()
            {
                yield return coroutine();
                if (stopped) yield break;
                observer.OnNext(Unit.Default);
                observer.OnCompleted();
            }
            var running = Dispatcher.Instance.StartCoroutine(Run());
            return System.Reactive.Disposables.Disposable.Create(() =>
            {
                stopped = true;
                if (Dispatcher.Instance) Dispatcher.Instance.StopCoroutine(running);
            });
        });

        public static IObservable<Unit> ToObservable(this IEnumerator coroutine) => FromCoroutine(() => coroutine);

        // ---- operators, handed on to System.Reactive ----

        public static IObservable<TResult> Select<T, TResult>(this IObservable<T> source, Func<T, TResult> selector) => Rx.Select(source, selector);

        public static IObservable<T> Where<T>(this IObservable<T> source, Func<T, bool> predicate) => Rx.Where(source, predicate);

        public static IObservable<TResult> SelectMany<T, TResult>(this IObservable<T> source, Func<T, IObservable<TResult>> selector) => Rx.SelectMany(source, selector);

        public static IObservable<T> Retry<T>(this IObservable<T> source, int retryCount) => Rx.Retry(source, retryCount);

        public static IObservable<T> Catch<T, TException>(this IObservable<T> source, Func<TException, IObservable<T>> errorHandler) where TException : Exception
            => Rx.Catch(source, errorHandler);

        public static IObservable<T> Do<T>(this IObservable<T> source, Action<T> onNext) => Rx.Do(source, onNext);

        public static IObservable<T> DoOnError<T>(this IObservable<T> source, Action<Exception> onError) => Rx.Do(source, _ => { }, onError);
    }

    /// <summary>The hidden object that runs UniRx coroutines, as UniRx's MainThreadDispatcher.</summary>
    internal sealed class Dispatcher : MonoBehaviour
    {
        private static Dispatcher instance;

        public static Dispatcher Instance
        {
            get
            {
                if (!instance)
                {
                    var go = new GameObject("MainThreadDispatcher") { hideFlags = HideFlags.HideInHierarchy };
                    DontDestroyOnLoad(go);
                    instance = go.AddComponent<Dispatcher>();
                }
                return instance;
            }
        }
    }
}

namespace Cysharp.Threading.Tasks
{
    public static class ObservableAsUniTask
    {
        /// <summary>The observable's last value (or first, with useFirstValue) as a task.</summary>
        public static UniTask<T> ToUniTask<T>(this IObservable<T> source, bool useFirstValue = false, System.Threading.CancellationToken cancellationToken = default)
        {
            var sequence = useFirstValue ? System.Reactive.Linq.Observable.FirstAsync(source) : System.Reactive.Linq.Observable.LastAsync(source);
            return new UniTask<T>(System.Reactive.Threading.Tasks.TaskObservableExtensions.ToTask(sequence, cancellationToken));
        }
    }
}
