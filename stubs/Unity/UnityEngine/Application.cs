// Stand-in for the engine's UnityEngine.Application: the device's state, set by the host.
using System;

namespace UnityEngine
{
    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        /// <summary>Where debug output goes; standard error unless the host sets another.</summary>
        public static System.IO.TextWriter DebugOutput = Console.Error;

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            lock (DebugOutput)
                DebugOutput.WriteLine(type + ": " + condition);
            logMessageReceived?.Invoke(condition, stackTrace, type);
        }
    }
}
