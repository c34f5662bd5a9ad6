/*
 * Logs a "View Video" analytics event each time the video screen reports a completed video,
 * sending the finished player's url as video_url. Start takes analytics from the scene's
 * TellaRelManager and subscribes, and OnDestroy unsubscribes.
 */
using System.Collections.Generic;
using TalreLin.Analytics;
using UnityEngine;
using UnityEngine.Video;
using Ralvania.Profiles;

using TellaRel.Profiles.View;
using TellaRel.Video;

namespace TellaRel.Analytics
{
    /// <summary>
    /// Handles video events and sends them to the analytics system.
    /// </summary>
    public class VideoAnalyticsHandler : MonoBehaviour
    {
        [SerializeField] private VideoScreenView VideoScreenView;
        private IAnalytics analytics;
        
        private void OnVideoComplete(VideoPlayer source)
        {
            analytics?.LogEvent("View Video", new Dictionary<string, object>
            {
                { "video_url", source.url },
            });
        }
        
        private void Start()
        {
            var manager = FindObjectOfType<TellaRelManager>();
            // Without a TellaRelManager, analytics stays null and completed videos are not logged.
            analytics = manager?.Analytics;

            VideoScreenView.OnVideoComplete += OnVideoComplete;
        }

        private void OnDestroy()
        {
            VideoScreenView.OnVideoComplete -= OnVideoComplete;
        }
    }
}
