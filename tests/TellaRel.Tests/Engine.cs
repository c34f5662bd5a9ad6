/*
 * Test helpers that drive the engine's main loop by hand. For its lifetime, Engine redirects
 * Application.ScreenOutput into a StringWriter so tests can read what was printed, and Dispose
 * restores the previous writer. RunUntil is the frame pump: it runs EngineLoop.RunFrame with short
 * sleeps until a condition holds or a deadline passes. Awaiting builds on RunUntil to turn Task,
 * UniTask and IObservable results into blocking calls that return the value or rethrow the fault.
 * This lets asynchronous code that continues on the main loop finish inside an ordinary test.
 */
using System;
using System.IO;
using UnityEngine;

namespace TellaRel.Tests
{
    /// <summary>Runs the engine stand-in's frames for a test and records what the device's screen prints.</summary>
    public sealed class Engine : IDisposable
    {
        private readonly StringWriter screen = new StringWriter();
        /// <summary>
        /// Captured at field initialization, before the constructor swaps in the recorder, so
        /// Dispose can put back whatever was active.
        /// </summary>
        private readonly TextWriter previous = Application.ScreenOutput;

        public Engine()
        {
            Application.ScreenOutput = screen;
        }

        public string Screen => screen.ToString();

        public void Run(Func<bool> until, double seconds = 10)
        {
            if (!RunUntil(until, seconds)) throw new TimeoutException("condition not reached");
        }

        /// <summary>
        /// The condition never holds, so this always runs for the full time; the false result is
        /// ignored.
        /// </summary>
        public void Frames(double seconds) => RunUntil(() => false, seconds);

        /// <summary>Runs frames until the condition holds or the time runs out; true if it held.</summary>
        public static bool RunUntil(Func<bool> condition, double seconds = 10)
        {
            // The condition is checked before each frame, so a condition that already holds
            // returns true without running any frame.
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end) return false;
                EngineLoop.RunFrame();
                // The 2-millisecond pause gives other threads, such as those completing HTTP
                // requests, time between frames.
                System.Threading.Thread.Sleep(2);
            }
            return true;
        }

        public void Dispose() => Application.ScreenOutput = previous;
    }
}

namespace TellaRel.Tests
{
    using System.Reactive.Linq;
    using System.Reactive.Threading.Tasks;
    using System.Threading.Tasks;
    using Cysharp.Threading.Tasks;

    public static class Awaiting
    {
        /// <summary>Pumps the main loop until the task ends; gives its result or throws its fault.</summary>
        public static T Result<T>(this Task<T> task, double seconds = 10)
        {
            // GetAwaiter().GetResult() rethrows the task's own exception rather than wrapping it
            // in an AggregateException.
            if (!Engine.RunUntil(() => task.IsCompleted, seconds)) throw new TimeoutException("task not completed");
            return task.GetAwaiter().GetResult();
        }

        public static async Task AsTask(this UniTask task) => await task;

        public static async Task<T> AsTask<T>(this UniTask<T> task) => await task;

        public static T Result<T>(this UniTask<T> task, double seconds = 10) => task.AsTask().Result(seconds);

        /// <summary>
        /// ContinueWith turns the non-generic task into a Task&lt;int&gt;; GetResult inside it
        /// rethrows any fault, so the generic Result surfaces it.
        /// </summary>
        public static void Result(this UniTask task, double seconds = 10) => task.AsTask().ContinueWith(t => { t.GetAwaiter().GetResult(); return 0; }).Result(seconds);

        /// <summary>The observable's last value, pumping the main loop meanwhile.</summary>
        public static T Result<T>(this IObservable<T> observable, double seconds = 10) => observable.LastAsync().ToTask().Result(seconds);

        /// <summary>
        /// Reuses the action form, so a timeout that occurs while waiting is returned as the error
        /// too.
        /// </summary>
        public static Exception Error<T>(this IObservable<T> observable) => Error(() => observable.Result());

        public static Exception Error(Action action)
        {
            try
            {
                action();
            }
            catch (AggregateException e)
            {
                // Faults wrapped by task waits are unwrapped to their first inner exception, so
                // tests can assert on the real type.
                return e.InnerException;
            }
            catch (Exception e)
            {
                return e;
            }
            // Reaching this point means the action succeeded, which makes the calling test fail.
            throw new Xunit.Sdk.XunitException("no error");
        }
    }
}
