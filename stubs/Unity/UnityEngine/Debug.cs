// Stand-in for the engine's UnityEngine.Debug and LogType: each message is raised on
// Application.logMessageReceived with its stack trace and type, and printed to standard error.
using System;
using System.Diagnostics;

namespace UnityEngine
{
    /// <summary>The engine's order: Error, Assert, Warning, Log, Exception.</summary>
    public enum LogType
    {
        Error,
        Assert,
        Warning,
        Log,
        Exception
    }

    public static class Debug
    {
        public static void Log(object message) => Send(message, LogType.Log);

        public static void LogWarning(object message) => Send(message, LogType.Warning);

        public static void LogFormat(string format, params object[] args) => Send(string.Format(format, args), LogType.Log);

        public static void LogError(object message) => Send(message, LogType.Error);

        public static void LogException(Exception exception)
        {
            var text = exception.GetType().Name + ": " + exception.Message;
            Application.RaiseLog(text, exception.StackTrace ?? string.Empty, LogType.Exception);
        }

        private static void Send(object message, LogType type)
        {
            Application.RaiseLog(message?.ToString() ?? "Null", new StackTrace(2, false).ToString(), type);
        }
    }
}
