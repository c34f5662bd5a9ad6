// Stand-in for UniTask's engine integration: awaiting engine operations and web requests,
// coroutines as tasks, and cancellation when a script's object is destroyed.
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Cysharp.Threading.Tasks
{
    public class UnityWebRequestException : Exception
    {
        public UnityWebRequestException(UnityWebRequest request) : base(request.error + (string.IsNullOrEmpty(request.downloadHandler?.text) ? "" : Environment.NewLine + request.downloadHandler.text))
        {
            UnityWebRequest = request;
            Result = request.result;
            Error = request.error;
            ResponseCode = request.responseCode;
            Text = request.downloadHandler?.text;
        }

        public UnityWebRequest UnityWebRequest { get; }
        public UnityWebRequest.Result Result { get; }
        public string Error { get; }
        public string Text { get; }
        public long ResponseCode { get; }
    }

    public static class EngineAwaiters
    {
        public static TaskAwaiter GetAwaiter(this AsyncOperation operation) => operation.ToUniTask().GetAwaiter();

        public static UniTask ToUniTask(this AsyncOperation operation)
        {
            var source = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            operation.completed += _ => source.TrySetResult(true);
            return new UniTask(source.Task);
        }

        /// <summary>Completes with the request; a failed request throws UnityWebRequestException, as UniTask does.</summary>
        public static TaskAwaiter<UnityWebRequest> GetAwaiter(this UnityWebRequestAsyncOperation operation) => operation.ToUniTask().GetAwaiter();

        /// <summary>
        /// In this stub progress, timing and cancellationToken are ignored. UniTask reports
        /// progress and aborts the request when the token is cancelled.
        /// </summary>
        public static UniTask<UnityWebRequest> ToUniTask(this UnityWebRequestAsyncOperation operation, IProgress<float> progress = null, PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
        {
            var source = new TaskCompletionSource<UnityWebRequest>(TaskCreationOptions.RunContinuationsAsynchronously);
            operation.completed += _ =>
            {
                var request = operation.webRequest;
                if (request.result == UnityWebRequest.Result.Success) source.TrySetResult(request);
                else source.TrySetException(new UnityWebRequestException(request));
            };
            return new UniTask<UnityWebRequest>(source.Task);
        }

        public static TaskAwaiter<T> GetAwaiter<T>(this AsyncOperationHandle<T> handle) => handle.Task.GetAwaiter();

        /// <summary>Runs the coroutine on the script and completes when it ends.</summary>
        public static UniTask ToUniTask(this IEnumerator enumerator, MonoBehaviour coroutineRunner)
        {
            var source = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            IEnumerator Run()
            {
                yield return enumerator;
                source.TrySetResult(true);
            }
            coroutineRunner.StartCoroutine(Run());
            return new UniTask(source.Task);
        }

        /// <summary>A token cancelled when the object is destroyed.</summary>
        public static CancellationToken GetCancellationTokenOnDestroy(this Component component)
        {
            var source = new CancellationTokenSource();
            if (!component) source.Cancel();
            else Runtime.OnDestroyed(component.gameObject, source.Cancel);
            return source.Token;
        }
    }
}

namespace Cysharp.Threading.Tasks
{
    public interface IUniTaskAsyncEnumerable<out T>
    {
        IUniTaskAsyncEnumerator<T> GetAsyncEnumerator(CancellationToken cancellationToken = default);
    }

    public interface IUniTaskAsyncEnumerator<out T> : IUniTaskAsyncDisposable
    {
        T Current { get; }

        UniTask<bool> MoveNextAsync();
    }

    public interface IUniTaskAsyncDisposable
    {
        UniTask DisposeAsync();
    }
}

namespace Cysharp.Threading.Tasks.Linq
{
    public static class UniTaskAsyncEnumerableExtensions
    {
        public static async UniTask ForEachAsync<T>(this IUniTaskAsyncEnumerable<T> source, Action<T> action, CancellationToken cancellationToken = default)
        {
            var e = source.GetAsyncEnumerator(cancellationToken);
            try
            {
                while (await e.MoveNextAsync()) action(e.Current);
            }
            finally
            {
                await e.DisposeAsync();
            }
        }

        public static async UniTask ForEachAwaitAsync<T>(this IUniTaskAsyncEnumerable<T> source, Func<T, UniTask> action, CancellationToken cancellationToken = default)
        {
            var e = source.GetAsyncEnumerator(cancellationToken);
            try
            {
                while (await e.MoveNextAsync()) await action(e.Current);
            }
            finally
            {
                await e.DisposeAsync();
            }
        }
    }
}
