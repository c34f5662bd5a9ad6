/*
 * Defines one analytics interface with two implementations: one turns each call into a log line,
 * and the other passes each call to the Amplitude SDK. On the Amplitude implementation, Initialize
 * must run before any other call, because the other methods use the instance that Initialize gets
 * and stores.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TalreLin.Analytics
{
    public interface IAnalytics
    {
        void Initialize(string apiKey, string appName);
        void LogEvent(string eventName);
        void LogEvent(string eventName, Dictionary<string, object> properties);
        void SetUserProperty(string name, object value);
        void SetUserID(string userId);
    }

    /// <summary>
    /// Writes each event to the log instead of sending it.
    /// </summary>
    public class DebugLogAnalytics : IAnalytics
    {
        public void Initialize(string apiKey, string appName) => Debug.Log("Analytics: initialized for " + appName);

        /// <summary>
        /// The one-argument form goes through the dictionary form with null, so both forms write
        /// the same kind of line.
        /// </summary>
        public void LogEvent(string eventName) => LogEvent(eventName, null);

        /// <summary>
        /// Null or empty properties leave just the prefix and event name. Otherwise key=value pairs
        /// follow, joined by commas: an event "finish" with {level=3, won=true} logs "Analytics:
        /// finish level=3, won=true".
        /// </summary>
        public void LogEvent(string eventName, Dictionary<string, object> properties)
            => Debug.Log("Analytics: " + eventName + (properties == null || properties.Count == 0 ? "" : " " + string.Join(", ", properties.Select(p => p.Key + "=" + p.Value))));

        public void SetUserProperty(string name, object value) => Debug.Log("Analytics: user property " + name + "=" + value);

        public void SetUserID(string userId) => Debug.Log("Analytics: user " + userId);
    }

    /// <summary>
    /// Sends events to Amplitude through its SDK.
    /// </summary>
    public class AmplitudeAnalytics : IAnalytics
    {
        /// <summary>
        /// Null until Initialize runs. Every other method calls into it without a null check.
        /// </summary>
        private Amplitude amplitude;

        public void Initialize(string apiKey, string appName)
        {
            // The instance is fetched by app name, and init then starts it with the API key.
            amplitude = Amplitude.getInstance(appName);
            amplitude.init(apiKey);
        }

        public void LogEvent(string eventName) => amplitude.logEvent(eventName);

        public void LogEvent(string eventName, Dictionary<string, object> properties) => amplitude.logEvent(eventName, properties);

        public void SetUserProperty(string name, object value) => amplitude.setUserProperty(name, value);

        public void SetUserID(string userId) => amplitude.setUserId(userId);
    }
}
