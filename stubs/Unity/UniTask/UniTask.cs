// Stand-in for Cysharp.Threading.Tasks (UniTask): awaitables over System.Threading.Tasks whose
// continuations come back to the engine's main loop through its SynchronizationContext.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Cysharp.Threading.Tasks
{
    public enum PlayerLoopTiming
    {
        Initialization,
        EarlyUpdate,
        FixedUpdate,
        PreUpdate,
        Update,
        PreLateUpdate,
        PostLateUpdate
    }

    [AsyncMethodBuilder(typeof(AsyncUniTaskMethodBuilder))]
    public readonly struct UniTask
    {
        internal readonly Task task;

        public UniTask(Task task)
        {
            this.task = task;
        }

        public static UniTask CompletedTask => default;

        internal Task AsTask() => task ?? Task.CompletedTask;

        public TaskAwaiter GetAwaiter() => AsTask().GetAwaiter();

        public static UniTask<T> FromResult<T>(T value) => new UniTask<T>(Task.FromResult(value));

        /// <summary>Resumes on the next frame of the main loop.</summary>
        public static YieldAwaitable Yield() => default;

        public static UniTask Delay(int millisecondsDelay, bool ignoreTimeScale = false, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
            => Delay(TimeSpan.FromMilliseconds(millisecondsDelay), ignoreTimeScale, delayTiming, cancellationToken);

        /// <summary>
        /// ignoreTimeScale and delayTiming are ignored in this stub, and the wait is wall-clock
        /// time through Task.Delay; UniTask instead counts time on the chosen player loop timing,
        /// and that time is scaled unless ignoreTimeScale is set.
        /// </summary>
        public static UniTask Delay(TimeSpan delayTimeSpan, bool ignoreTimeScale = false, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
            => new UniTask(Task.Delay(delayTimeSpan, cancellationToken));

        public static UniTask WhenAll(IEnumerable<UniTask> tasks) => new UniTask(Task.WhenAll(tasks.Select(t => t.AsTask())));

        public static UniTask<T[]> WhenAll<T>(IEnumerable<UniTask<T>> tasks) => new UniTask<T[]>(Task.WhenAll(tasks.Select(t => t.AsTask())));

        public static async UniTask<(T1, T2)> WhenAll<T1, T2>(UniTask<T1> task1, UniTask<T2> task2)
        {
            await Task.WhenAll(task1.AsTask(), task2.AsTask());
            return (task1.AsTask().Result, task2.AsTask().Result);
        }

        /// <summary>Checks the condition at each frame until it holds.</summary>
        public static async UniTask WaitUntil(Func<bool> predicate, PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
        {
            while (!predicate())
            {
                cancellationToken.ThrowIfCancellationRequested();
                await Yield();
            }
        }

        /// <summary>True when the task was cancelled, instead of throwing.</summary>
        public async UniTask<bool> SuppressCancellationThrow()
        {
            try
            {
                await AsTask();
                return false;
            }
            catch (OperationCanceledException)
            {
                return true;
            }
        }

        public readonly struct YieldAwaitable
        {
            public Awaiter GetAwaiter() => default;

            public readonly struct Awaiter : ICriticalNotifyCompletion
            {
                public bool IsCompleted => false;

                public void GetResult()
                {
                }

                public void OnCompleted(Action continuation) => EngineLoop.NextFrame(continuation);

                public void UnsafeOnCompleted(Action continuation) => EngineLoop.NextFrame(continuation);
            }
        }
    }

    [AsyncMethodBuilder(typeof(AsyncUniTaskMethodBuilder<>))]
    public readonly struct UniTask<T>
    {
        private readonly Task<T> task;

        public UniTask(Task<T> task)
        {
            this.task = task;
        }

        internal Task<T> AsTask() => task ?? Task.FromResult(default(T));

        public TaskAwaiter<T> GetAwaiter() => AsTask().GetAwaiter();
    }

    [AsyncMethodBuilder(typeof(AsyncUniTaskVoidMethodBuilder))]
    public readonly struct UniTaskVoid
    {
        public void Forget()
        {
        }
    }

    public static class UniTaskExtensions
    {
        /// <summary>Runs the task without awaiting it; a cancellation is dropped, other faults are logged.</summary>
        public static void Forget(this UniTask task) => Observe(task.AsTask());

        public static void Forget<T>(this UniTask<T> task) => Observe(task.AsTask());

        private static async void Observe(Task task)
        {
            try
            {
                await task;
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }
}

namespace Cysharp.Threading.Tasks
{
    public class UniTaskCompletionSource<T>
    {
        private readonly System.Threading.Tasks.TaskCompletionSource<T> source = new System.Threading.Tasks.TaskCompletionSource<T>(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);

        public UniTask<T> Task => new UniTask<T>(source.Task);

        public bool TrySetResult(T result) => source.TrySetResult(result);

        public bool TrySetCanceled(System.Threading.CancellationToken cancellationToken = default) => source.TrySetCanceled(cancellationToken);
    }
}
