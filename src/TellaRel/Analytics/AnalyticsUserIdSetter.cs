using System;
using TalreLin.Analytics;

namespace TellaRel.Analytics
{
    /// <summary>
    /// This class automatically updates the analytics component's user id.
    /// The provider is expected to raise OnUserIdModified when the user id changes.
    /// </summary>
    public class AnalyticsUserIdSetter : IDisposable
    {
        /// <summary>
        /// Pushes the provider's current id at once, then every change, until disposed.
        /// </summary>
        private readonly IUserIdProvider provider;
        private readonly IAnalytics analytics;

        public AnalyticsUserIdSetter(IUserIdProvider provider, IAnalytics analytics)
        {
            this.provider = provider;
            this.analytics = analytics;

            SetUserId(provider.GetUserId());
            provider.OnUserIdModified += SetUserId;
        }

        private void SetUserId(string userID)
        {
            analytics.SetUserID(userID);
        }

        public void Dispose()
        {
            provider.OnUserIdModified -= SetUserId;
        }
    }
}
