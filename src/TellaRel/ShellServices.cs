using System;
using TellaRel.DeepLink;
using TellaRel.Service;

namespace TellaRel
{
    /// <summary>
    /// The names of the scenes the shell loads.
    /// </summary>
    public static class TellaRelSceneNames
    {
        public const string Intro = "TellaRelIntro";
        public const string GameMenu = "TellaRelGameMenu";
        public const string QuickGameMenu = "TellaRelQuickGameMenu";
        public const string AppsHub = "TellaRelAppsHub";
        public const string SubscriptionMenu = "TellaRelSubscriptionMenu";
        public const string LoginMenu = "TellaRelLoginMenu";
        public const string StudentPassMenu = "RalvaniaStudentPassMenu";
    }

    /// <summary>
    /// QA helper: while Active, switching to a sibling app asks it to use its stub user.
    /// </summary>
    public static class StubUserQAGUI
    {
        public static bool Active { get; set; }
    }

    /// <summary>
    /// Turns StubUserQAGUI on for a launch or deep link that carries the stubUserQA parameter.
    /// </summary>
    public class StubUserQADeepLinkListener : IDeepLinkListener
    {
        public void OnLaunchWithDeepLink(string url) => OnDeepLinkActivated(url);

        public void OnDeepLinkActivated(string url)
        {
            if (url != null && url.Contains(DeepLinkParameters.EnableStubUserQA + "=true")) StubUserQAGUI.Active = true;
        }

        public void Dispose()
        {
        }
    }
}

namespace TellaRel.Service
{
    public class InternetReachabilityProvider : IInternetReachabilityProvider
    {
        private readonly Func<bool> isReachable;

        public InternetReachabilityProvider(Func<bool> isReachable)
        {
            this.isReachable = isReachable;
        }

        public bool IsInternetReachable => isReachable();
    }

    public class LoggedInStatusProvider : ILoggedInStatusProvider
    {
        private readonly TellaRelManager manager;

        public LoggedInStatusProvider(TellaRelManager manager)
        {
            this.manager = manager;
        }

        public bool IsUserLoggedIn => manager.IsUserLoggedIn;

        public bool IsStubUser => manager.Session.Data.IsStubUser;
    }
}

namespace TellaRel.StudentPass
{
    public static class StudentPassUntility
    {
        /// <summary>
        /// The student pass no longer gives access: the session goes back to the free play the
        /// product offers, and forgets the pass.
        /// </summary>
        public static void DowngradeToFreemium(TellaRelManager manager)
        {
            var data = manager.Session.Data;
            data.accessType = manager.Settings.FreeplayType == FreeplayType.freeplayWithoutIntroFlow
                ? SessionData.AccessType.FreePlayWithoutIntroFlow
                : SessionData.AccessType.FreePlayAfterIntroFlow;
            data.cachedStudentPassFeatureCoupon = null;
            manager.Session.Save();
        }
    }
}
