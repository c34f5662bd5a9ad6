/*
 * Subscribes to Unity's log message event in the constructor and passes each message to a list of
 * appenders, which can be added or removed at runtime. When the settings turn on deferral,
 * messages are buffered instead. Initialize then replays them in arrival order, optionally one
 * frame later. Buffered messages are only delivered if Initialize runs. Dispose unsubscribes from
 * the event.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Zenject;
using Application = UnityEngine.Application;

namespace TalreLin.Diagnostics.Logs
{
    public class ApplicationLogger : IApplicationLogger, IInitializable, IDisposable
    {
        private readonly Settings settings;
        
        private readonly List<ILogAppender> logAppenders;
        
        /// <summary>
        /// Holds message, stack trace and type in arrival order while defer is true;
        /// ProcessDeferredLogs replays and then clears it.
        /// </summary>
        private readonly List<(string, string, LogType)> deferBuffer;
        private bool defer;
        
        public ApplicationLogger(IEnumerable<ILogAppender> logAppenders, Settings settings)
        {
            this.settings = settings;

            this.logAppenders = new List<ILogAppender>(logAppenders);
            deferBuffer = new List<(string, string, LogType)>();

            // Subscribing here, before Initialize, catches messages logged during setup; with
            // defer on they go to the buffer.
            Application.logMessageReceived += OnLogMessageReceived;

            // Copied from settings, so turning deferral off later leaves the settings object
            // unchanged.
            defer = settings.defer;
        }

        public void Add(ILogAppender logAppender)
        {
            logAppenders.Add(logAppender);
        }

        public void Remove(ILogAppender logAppender)
        {
            logAppenders.Remove(logAppender);
        }

        public void Initialize()
        {
            // Fire-and-forget: with deferExtraFrame on, Initialize returns before the buffer is
            // replayed.
            ProcessDeferredLogs().Forget();
        }

        public async UniTask ProcessDeferredLogs()
        {
            if (!defer)
                return;

            // Wait until the next frame so anyone who has subscribed to log messages in this frame can catch up
            if (settings.deferExtraFrame)
            {
                await UniTask.Yield();
            }

            // Cleared after the yield, so messages arriving during the extra frame are buffered
            // behind the older ones.
            defer = false;

            // defer is already false, so each replayed message goes to the appenders rather than
            // back into the list being iterated.
            foreach (var (message, stackTrace, type) in deferBuffer)
            {
                OnLogMessageReceived(message, stackTrace, type);
            }
            
            deferBuffer.Clear();
        }

        public void Dispose()
        {
            Application.logMessageReceived -= OnLogMessageReceived;
        }

        private void OnLogMessageReceived(string condition, string stacktrace, LogType type)
        {
            if (defer)
            {
                deferBuffer.Add((condition, stacktrace, type));
                return;
            }
            // There is no try/catch, so an exception thrown by one appender skips the remaining
            // appenders.
            foreach (var logAppender in logAppenders)
            {
                logAppender.Log(condition, stacktrace, type);
            }
        }

        public class Settings
        {
            public bool defer;
            public bool deferExtraFrame = true;
        }
    }
}
