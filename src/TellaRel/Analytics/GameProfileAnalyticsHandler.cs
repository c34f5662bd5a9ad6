/*
 * Logs a "Create Profile" analytics event when the profile view controller reports a created
 * profile, and a "Choose Profile" event when it reports a launched one. Start takes analytics from
 * the scene's TellaRelManager and subscribes to both events, and OnDestroy unsubscribes.
 */
using TalreLin.Analytics;
using Ralvania.Profiles;
using UnityEngine;

using TellaRel.Profiles.View;

namespace TellaRel.Analytics
{
    /// <summary>
    /// Handles game profile events and sends them to the analytics system.
    /// </summary>
    public class GameProfileAnalyticsHandler : MonoBehaviour
    {
        [SerializeField] private GameProfileManagementViewController gameProfileManagementViewController;
        private IAnalytics analytics;

        private void Start()
        {
            var manager = FindObjectOfType<TellaRelManager>();
            // With no TellaRelManager in the scene, analytics stays null and both handlers log
            // nothing instead of throwing.
            analytics = manager?.Analytics;

            // gameProfileManagementViewController must be assigned in the Inspector, or Start
            // throws here before it subscribes.
            gameProfileManagementViewController.OnProfileCreated += OnProfileCreated;
            gameProfileManagementViewController.OnProfileLaunched += OnProfileLaunched;
        }

        private void OnProfileCreated()
        {
            analytics?.LogEvent("Create Profile");
        }

        private void OnProfileLaunched(IProfile profile)
        {
            analytics?.LogEvent("Choose Profile");
        }

        private void OnDestroy()
        {
            gameProfileManagementViewController.OnProfileCreated -= OnProfileCreated;
            gameProfileManagementViewController.OnProfileLaunched -= OnProfileLaunched;
        }
    }
}
