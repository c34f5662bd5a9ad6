// Stand-in for the engine's main thread: work posted to it (UniTask continuations, work sent
// back from other threads) runs when a frame is pumped; each frame also runs the scripts' messages.
using System;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine
{
    public static class EngineLoop
    {
        private sealed class MainContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => EngineLoop.Post(() => d(state));

            public override void Send(SendOrPostCallback d, object state) => d(state);

            public override SynchronizationContext CreateCopy() => this;
        }

        private static readonly object gate = new object();
        private static List<Action> posted = new List<Action>();
        private static List<Action> nextFrame = new List<Action>();

        public static readonly SynchronizationContext Context = new MainContext();

        static EngineLoop()
        {
            // As UniTask does, a fault nobody observed is logged.
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
            {
                e.SetObserved();
                if (!(e.Exception.InnerException is OperationCanceledException)) Post(() => Debug.LogException(e.Exception.InnerException ?? e.Exception));
            };
        }

        /// <summary>Frames run so far.</summary>
        public static int FrameCount { get; private set; }

        /// <summary>Runs the action on the main thread, in this frame's drain or the next one.</summary>
        public static void Post(Action action)
        {
            lock (gate) posted.Add(action);
        }

        /// <summary>Runs the action at the start of the next frame.</summary>
        public static void NextFrame(Action action)
        {
            lock (gate) nextFrame.Add(action);
        }

        /// <summary>One frame: the actions waiting for it, the frame's updates, then posted work.</summary>
        public static void RunFrame()
        {
            SynchronizationContext.SetSynchronizationContext(Context);
            FrameCount++;
            Time.BeginFrame();
            List<Action> due;
            lock (gate)
            {
                due = nextFrame;
                nextFrame = new List<Action>();
            }
            foreach (var action in due) Run(action);
            Runtime.Frame();
            Runtime.LateFrame();
            Drain();
        }

        /// <summary>Runs the posted work until none is left.</summary>
        public static void Drain()
        {
            SynchronizationContext.SetSynchronizationContext(Context);
            while (true)
            {
                List<Action> work;
                lock (gate)
                {
                    if (posted.Count == 0) return;
                    work = posted;
                    posted = new List<Action>();
                }
                foreach (var action in work) Run(action);
            }
        }

        private static void Run(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }
}
