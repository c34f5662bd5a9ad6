/*
 * Tests assorted app rules. It covers moving progress from the auto profile to a real one,
 * prefixing plan names and choosing a localized one-time purchase, student-pass coupon expiry, and
 * parsing student-pass deep links. It also covers deep-link dispatch to listeners, removing a
 * cancelled scene transition's spinner, and saving and loading the session. Each test builds its
 * own objects and storage, except that the deep-link test temporarily changes
 * Application.absoluteURL and restores it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralvania.Profiles;
using Ralvania.Profiles.Synchronization.State;
using Ralvania.Synchronization;
using TellaRel;
using TellaRel.DeepLink;
using TellaRel.Runtime.Profiles;
using TellaRel.Service;
using TellaRel.StudentPass;
using TellaRel.Subscription;
using UnityEngine;
using VALROVIA.Persistence;
using Xunit;
using Zenject;
using Commit = TellaRel.Synchronization.Commit;

namespace TellaRel.Tests
{
    public class ShellRulesTests
    {
        /// <summary>
        /// Returns one GameState per profile id, creating it on first use, so the test can inspect
        /// what the transferor read and wrote.
        /// </summary>
        private class States : IFactory<IProfile, IProfileStateManager>
        {
            public readonly Dictionary<string, GameState> ById = new Dictionary<string, GameState>();

            public IProfileStateManager Create(IProfile profile) => ById.TryGetValue(profile.Id, out var s) ? s : ById[profile.Id] = new GameState();
        }

        /// <summary>
        /// The data is the timestamp cast to a byte; the timestamp metadata carries the value the
        /// tests compare.
        /// </summary>
        private static ICommit Progress(long timestamp) => new Commit(new byte[] { (byte)timestamp }, new Dictionary<string, string> { { Commit.TimestampKey, timestamp.ToString() } });

        [Fact]
        public void TheAutoProfilesProgressMovesToAProfileThatIsBehindAndTheSourcesAreCleared()
        {
            var states = new States();
            // A default Profile uses Profile.AutoId. Here the auto profile's progress (20) is
            // newer than Mia's (10).
            states.Create(new Profile()).SetState(Progress(20));
            states.Create(new Profile("mia", "Mia")).SetState(Progress(10));
            new ProfileAutoStateTransferor(states).TryAutoStateTransfer(new Profile("mia", "Mia"));
            // The newer progress moved to Mia and the auto profile's state was cleared.
            Assert.Equal("20", states.ById["mia"].State.Metadata[Commit.TimestampKey]);
            Assert.Null(states.ById[Profile.AutoId].State);

            // This time the auto progress (5) is older than Mia's (20). Mia keeps 20, yet the auto
            // state is still cleared.
            states.Create(new Profile()).SetState(Progress(5));
            new ProfileAutoStateTransferor(states).TryAutoStateTransfer(new Profile("mia", "Mia"));
            Assert.Equal("20", states.ById["mia"].State.Metadata[Commit.TimestampKey]);
            Assert.Null(states.ById[Profile.AutoId].State);
        }

        [Fact]
        public void TheOneTimePurchaseIsTheLocalizedOneForTheCurrencyElseTheDefault()
        {
            // The prefix is the lower-cased application identifier plus "__"; it is added once and
            // not again to a name that already has it.
            var prefix = Application.identifier.ToLower() + "__";
            Assert.Equal(prefix + "plan", "plan".PrependPrefixToPlanName());
            Assert.Equal(prefix + "plan", (prefix + "plan").PrependPrefixToPlanName());

            // The default product is "forever"; the localized "forever_eur" applies to EUR only.
            var settings = JsonUtility.FromJson<NonConsumablesSettings>("{\"defaultProductId\":\"forever\",\"localizedNonConsumables\":[{\"productId\":\"" + prefix + "forever_eur\",\"productType\":0,\"isoCurrencyCodes\":[\"EUR\"]}]}");
            IapProduct Plan(string code, string currency) => new IapProduct { planCode = prefix + code, productType = IAPProductType.NonConsumable, isoCurrencyCode = currency };
            var filter = new IAPLocalizationFilter(settings);
            // With EUR prices, only the localized product is kept; with USD none matches, so only
            // the default remains.
            Assert.Equal(prefix + "forever_eur", filter.ExtractLocalizedNonConsumableOrFallbackToDefault(new[] { Plan("forever_eur", "EUR"), Plan("forever", "EUR") }).Single().planCode);
            Assert.Equal(prefix + "forever", filter.ExtractLocalizedNonConsumableOrFallbackToDefault(new[] { Plan("forever_eur", "USD"), Plan("forever", "USD") }).Single().planCode);
        }

        [Fact]
        public void AStudentPassCouponExpiresAtItsExpiryTime()
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Created a second ago and expiring in three days (86,400,000 ms each), so its
            // remaining time is between 2.9 and 3.0 days.
            var active = new StudentPassFeatureCoupon { created = now - 1000, expires = now + 86_400_000 * 3L };
            Assert.True(active.IsActive());
            Assert.False(active.Expired());
            Assert.InRange(active.RemainingTime().TotalDays, 2.9, 3.0);
            var expired = new StudentPassFeatureCoupon { created = now - 2000, expires = now - 1000 };
            Assert.False(expired.IsActive());
            Assert.True(expired.Expired());
            // Of the expired coupon, an active OTHER coupon and an active STUDENT_PASS coupon,
            // only the last is chosen.
            var data = new UserData { featureCoupons = new[] { expired, new StudentPassFeatureCoupon { featureCoupon = new FeatureCoupon { type = "OTHER" }, expires = active.expires }, new StudentPassFeatureCoupon { featureCoupon = new FeatureCoupon { type = "STUDENT_PASS" }, expires = active.expires } } };
            Assert.Equal("STUDENT_PASS", data.GetValidStudentPassFeatureCoupon().featureCoupon.type);
        }

        [Fact]
        public void StudentPassLinksGiveTheTeacherAndTokenOrTheUser()
        {
            var controller = new StudentPassController(null);
            // An enroll link on the studentpasses host with a teacher and token succeeds and marks
            // a redeem as pending. Another host returns false, and a missing token throws
            // DeepLinkException.
            Assert.True(controller.TryParseStudentPassEnrollDeepLink("com.tellarel.app://studentpasses/teacher-1/enroll?token=CLASS-1"));
            Assert.True(controller.RedeemingIsPending);
            Assert.False(controller.TryParseStudentPassEnrollDeepLink("com.tellarel.app://other/teacher-1/enroll?token=CLASS-1"));
            Assert.Throws<DeepLinkException>(() => controller.TryParseStudentPassEnrollDeepLink("com.tellarel.app://studentpasses/teacher-1/enroll"));
            // A launch link with a userId succeeds and marks a launch as pending.
            Assert.True(controller.TryParseStudentPassLaunchDeepLink("com.tellarel.app://studentpasses/?userId=u-7&referrerApp=x"));
            Assert.True(controller.LaunchIsPending);
        }

        private class Listener : IDeepLinkListener
        {
            public readonly List<string> Heard = new List<string>();

            public void OnLaunchWithDeepLink(string url) => Heard.Add("launch " + url);

            public void OnDeepLinkActivated(string url) => Heard.Add("link " + url);

            public void Dispose()
            {
            }
        }

        [Fact]
        public void TheDeepLinkManagerHandsLinksToItsListenersUntilDisposed()
        {
            // Saved so the global launch URL can be restored after the test.
            var previous = Application.absoluteURL;
            Application.absoluteURL = "com.tellarel.app://start";
            var manager = new DeepLinkManager(null);
            var listener = new Listener();
            manager.AddListener(listener);
            // The launch URL reaches listeners as a launch, and an activated link as a link. After
            // Dispose, activations are no longer delivered.
            manager.HandleLaunchUrl();
            Application.ActivateDeepLink("com.tellarel.app://next");
            manager.Dispose();
            Application.ActivateDeepLink("com.tellarel.app://after");
            Application.absoluteURL = previous;
            Assert.Equal(new[] { "launch com.tellarel.app://start", "link com.tellarel.app://next" }, listener.Heard);
        }

        [Fact]
        public void ACancelledTransitionTakesItsSpinnerAway()
        {
            using var cancel = new System.Threading.CancellationTokenSource();
            // The transition waits 5 seconds; running the engine for 0.5 s lets the spinner object
            // appear first.
            SceneTransitioner.Start((token, progress) => Cysharp.Threading.Tasks.UniTask.Delay(5000, cancellationToken: token), cancel.Token);
            Engine.RunUntil(() => false, 0.5);
            Assert.True(UnityEngine.Object.FindObjectOfType<SceneTransitioner>());
            cancel.Cancel();
            // After cancelling, the transitioner object must disappear within 2 seconds.
            Assert.True(Engine.RunUntil(() => !UnityEngine.Object.FindObjectOfType<SceneTransitioner>(), 2));
        }

        [Fact]
        public void TheSessionIsSavedAndLoadedAndTellsOfANewUser()
        {
            var storage = new DataPersistence("session-" + Guid.NewGuid().ToString("N"));
            var session = new Session(storage);
            // The generated default id starts with "auto_", as asserted below.
            session.Data.GenerateDefaultUserId();
            var heard = new List<string>();
            session.OnUserIdModified += heard.Add;
            session.Save();
            Assert.StartsWith("auto_", session.GetUserId());
            session.Data.userData = new UserData { user = new UserData.User { uuid = "u-1" } };
            session.Data.accessType = SessionData.AccessType.StudentPass;
            // Saving twice with the same user raises only one change, so the handler hears the
            // default id and then "u-1".
            session.Save();
            session.Save();
            Assert.Equal(new[] { session.Data.defaultUserId, "u-1" }, heard);

            // A new Session on the same storage loads the saved user and access type.
            var loaded = new Session(storage);
            Assert.Equal("u-1", loaded.GetUserId());
            Assert.Equal(SessionData.AccessType.StudentPass, loaded.Data.accessType);
            loaded.Delete();
            // After Delete, a new Session on the same storage finds no stored user.
            Assert.False(new Session(storage).Data.userData?.user != null);
        }
    }
}
