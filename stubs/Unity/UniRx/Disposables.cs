// Stand-in for UniRx's disposables, subjects and AddTo.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UniRx
{
    public static class Disposable
    {
        public static readonly IDisposable Empty = new AnonymousDisposable(null);

        public static IDisposable Create(Action disposeAction) => new AnonymousDisposable(disposeAction);

        private sealed class AnonymousDisposable : IDisposable
        {
            private Action action;

            public AnonymousDisposable(Action action)
            {
                this.action = action;
            }

            public void Dispose()
            {
                var a = action;
                action = null;
                a?.Invoke();
            }
        }
    }

    public sealed class CompositeDisposable : ICollection<IDisposable>, IDisposable
    {
        private readonly List<IDisposable> items = new List<IDisposable>();

        public bool IsDisposed { get; private set; }

        public int Count => items.Count;

        public bool IsReadOnly => false;

        public void Add(IDisposable item)
        {
            if (IsDisposed) item.Dispose();
            else items.Add(item);
        }

        public bool Remove(IDisposable item)
        {
            var removed = items.Remove(item);
            if (removed) item.Dispose();
            return removed;
        }

        public void Clear()
        {
            var copy = items.ToList();
            items.Clear();
            foreach (var item in copy) item.Dispose();
        }

        public void Dispose()
        {
            if (IsDisposed) return;
            IsDisposed = true;
            Clear();
        }

        public bool Contains(IDisposable item) => items.Contains(item);

        public void CopyTo(IDisposable[] array, int arrayIndex) => items.CopyTo(array, arrayIndex);

        public IEnumerator<IDisposable> GetEnumerator() => items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class MultipleAssignmentDisposable : IDisposable
    {
        private IDisposable current;

        public bool IsDisposed { get; private set; }

        public IDisposable Disposable
        {
            get => current;
            set
            {
                if (IsDisposed) value?.Dispose();
                else current = value;
            }
        }

        public void Dispose()
        {
            if (IsDisposed) return;
            IsDisposed = true;
            current?.Dispose();
            current = null;
        }
    }

    public sealed class SerialDisposable : IDisposable
    {
        private IDisposable current;
        private bool disposed;

        public IDisposable Disposable
        {
            get => current;
            set
            {
                var old = current;
                current = value;
                old?.Dispose();
                if (disposed) value?.Dispose();
            }
        }

        public void Dispose()
        {
            disposed = true;
            current?.Dispose();
        }
    }

    public interface ISubject<T> : IObserver<T>, IObservable<T>
    {
    }

    public sealed class Subject<T> : ISubject<T>, IDisposable
    {
        private readonly List<IObserver<T>> observers = new List<IObserver<T>>();
        private Exception error;
        private bool stopped;

        public bool HasObservers => observers.Count > 0;

        public void OnNext(T value)
        {
            if (stopped) return;
            foreach (var observer in observers.ToList()) observer.OnNext(value);
        }

        public void OnError(Exception e)
        {
            if (stopped) return;
            stopped = true;
            error = e;
            foreach (var observer in observers.ToList()) observer.OnError(e);
            observers.Clear();
        }

        public void OnCompleted()
        {
            if (stopped) return;
            stopped = true;
            foreach (var observer in observers.ToList()) observer.OnCompleted();
            observers.Clear();
        }

        public IDisposable Subscribe(IObserver<T> observer)
        {
            if (stopped)
            {
                if (error != null) observer.OnError(error);
                else observer.OnCompleted();
                return Disposable.Empty;
            }
            observers.Add(observer);
            return Disposable.Create(() => observers.Remove(observer));
        }

        public void Dispose() => observers.Clear();
    }

    public static class DisposableExtensions
    {
        /// <summary>Disposes the subscription when the component's object is destroyed.</summary>
        public static T AddTo<T>(this T disposable, Component component) where T : IDisposable
        {
            if (!component)
            {
                disposable.Dispose();
                return disposable;
            }
            Runtime.OnDestroyed(component.gameObject, disposable.Dispose);
            return disposable;
        }

        public static T AddTo<T>(this T disposable, GameObject gameObject) where T : IDisposable
        {
            if (!gameObject)
            {
                disposable.Dispose();
                return disposable;
            }
            Runtime.OnDestroyed(gameObject, disposable.Dispose);
            return disposable;
        }

        public static T AddTo<T>(this T disposable, ICollection<IDisposable> container) where T : IDisposable
        {
            container.Add(disposable);
            return disposable;
        }
    }

    public static class UnityUIComponentExtensions
    {
        public static IObservable<Unit> OnClickAsObservable(this UnityEngine.UI.Button button) => Observable.Create<Unit>(observer =>
        {
            UnityEngine.Events.UnityAction handler = () => observer.OnNext(Unit.Default);
            button.onClick.AddListener(handler);
            return Disposable.Create(() => button.onClick.RemoveListener(handler));
        });
    }
}

namespace UniRx
{
    public static class ObservableExtensions
    {
        public static IDisposable Subscribe<T>(this IObservable<T> source) => source.Subscribe(new AnonymousObserver<T>(_ => { }, null, null));

        public static IDisposable Subscribe<T>(this IObservable<T> source, Action<T> onNext) => source.Subscribe(new AnonymousObserver<T>(onNext, null, null));

        public static IDisposable Subscribe<T>(this IObservable<T> source, Action<T> onNext, Action<Exception> onError) => source.Subscribe(new AnonymousObserver<T>(onNext, onError, null));

        public static IDisposable Subscribe<T>(this IObservable<T> source, Action<T> onNext, Action onCompleted) => source.Subscribe(new AnonymousObserver<T>(onNext, null, onCompleted));

        public static IDisposable Subscribe<T>(this IObservable<T> source, Action<T> onNext, Action<Exception> onError, Action onCompleted) => source.Subscribe(new AnonymousObserver<T>(onNext, onError, onCompleted));

        /// <summary>An error nobody handles is logged, as UniRx does.</summary>
        private sealed class AnonymousObserver<T> : IObserver<T>
        {
            private readonly Action<T> onNext;
            private readonly Action<Exception> onError;
            private readonly Action onCompleted;

            public AnonymousObserver(Action<T> onNext, Action<Exception> onError, Action onCompleted)
            {
                this.onNext = onNext;
                this.onError = onError;
                this.onCompleted = onCompleted;
            }

            public void OnNext(T value) => onNext(value);

            public void OnError(Exception error)
            {
                if (onError != null) onError(error);
                else UnityEngine.Debug.LogException(error);
            }

            public void OnCompleted() => onCompleted?.Invoke();
        }
    }
}
