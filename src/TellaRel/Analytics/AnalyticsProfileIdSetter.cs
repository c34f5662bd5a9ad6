/*
 * Keeps the analytics user property "profile_id" matched to the selected profile. The constructor
 * writes the current profile's id, or "not_set" when no profile is current, and then subscribes to
 * profile selection so that each later selection overwrites the value. Dispose removes that
 * subscription.
 */
using TalreLin.Analytics;
using Ralvania.Profiles;

namespace TellaRel.Analytics
{
    public class AnalyticsProfileIdSetter : System.IDisposable
    {
        private readonly IProfileManager profileManager;
        private readonly IAnalytics analytics;

        public AnalyticsProfileIdSetter(IProfileManager profileManager, IAnalytics analytics)
        {
            this.profileManager = profileManager;
            this.analytics = analytics;
            Initialize();
        }

        public void Initialize()
        {
            analytics.SetUserProperty("profile_id", profileManager.Current != null ? profileManager.Current.Id : "not_set");
            profileManager.onSelected += OnProfileSelected;
        }

        private void OnProfileSelected(IProfile profile)
        {
            analytics.SetUserProperty("profile_id", profile.Id);
        }

        public void Dispose()
        {
            profileManager.onSelected -= OnProfileSelected;
        }
    }
}
