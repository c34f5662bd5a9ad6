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

        /// <summary>
        /// A null item is stored here, unlike UniRx, which throws ArgumentNullException. Nothing
        /// here takes a lock, whereas UniRx guards its list with one.
        /// </summary>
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
        public static IDisposable Subscribe<T>(this IObservable<T> source) => source.Subscribe(new AnonymousObserver<T>(_ => { }, null));

        public static IDisposable Subscribe<T>(this IObservable<T> source, Action<T> onNext) => source.Subscribe(new AnonymousObserver<T>(onNext, null));

        public static IDisposable Subscribe<T>(this IObservable<T> source, Action<T> onNext, Action<Exception> onError) => source.Subscribe(new AnonymousObserver<T>(onNext, onError));


        /// <summary>An error nobody handles is logged, as UniRx does.</summary>
        private sealed class AnonymousObserver<T> : IObserver<T>
        {
            private readonly Action<T> onNext;
            private readonly Action<Exception> onError;

            public AnonymousObserver(Action<T> onNext, Action<Exception> onError)
            {
                this.onNext = onNext;
                this.onError = onError;
            }

            public void OnNext(T value) => onNext(value);

            /// <summary>
            /// With no onError handler the error is only logged here, whereas UniRx's Subscribe
            /// overloads without onError rethrow it.
            /// </summary>
            public void OnError(Exception error)
            {
                if (onError != null) onError(error);
                else UnityEngine.Debug.LogException(error);
            }

            public void OnCompleted()
            {
            }
        }
    }
}
