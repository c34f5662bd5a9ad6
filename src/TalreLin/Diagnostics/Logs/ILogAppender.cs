using UnityEngine;

namespace TalreLin.Diagnostics.Logs
{
    /// <summary>
    /// A sink that receives each log message with its stack trace and type.
    /// </summary>
    public interface ILogAppender
    {
        void Log(string message, string stackTrace, LogType logType);
    }
}
