/*
 * Implements the same service without any network. Every call answers at once, from the session's
 * data, the test settings' plans, or JSON text assets in the test settings. Writes are accepted
 * and answered with empty strings, and arguments are mostly ignored.
 */
using System;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using TellaRel.StudentPass;
using TellaRel.Testing;
using UniRx;
using UnityEngine;
using VALROVIA.Backend.OAuth;

namespace TellaRel.Service
{
    /// <summary>
    /// For the QA stub environment: answers from the test settings' data instead of a server.
    /// </summary>
    public class TellaRelServiceStub : ITellaRelService
    {
        private readonly TestSettings testSettings;
        private readonly Session session;

        public TellaRelServiceStub(TestSettings testSettings, Session session)
        {
            this.testSettings = testSettings;
            this.session = session;
        }

        /// <summary>
        /// Empty string when the session has no user or no email.
        /// </summary>
        public IObservable<string> GetEmail() => Observable.Return(session.Data.userData?.user?.email ?? "");

        /// <summary>
        /// When the session has no user data, a fresh user is made with the requested ID and type
        /// "STUB", so IsStub() is true for it.
        /// </summary>
        public IObservable<UserData> GetUserData(string userID)
            => Observable.Return(session.Data.userData ?? new UserData { user = new UserData.User { uuid = userID, type = "STUB" } });

        /// <summary>
        /// The same empty answer for every user.
        /// </summary>
        public IObservable<string> VerifyIsSocialUserAndIsNotSubscriber(string userID) => Observable.Return("");

        /// <summary>
        /// Every configured plan, whatever the feature, copied into an array.
        /// </summary>
        public IObservable<IapProduct[]> GetPlansContaining(string featureName) => Observable.Return(testSettings.Plans.ToArray());

        public IObservable<string> SendSubscriptionPurchaseReceipt(string productID, string receipt, string userID) => Observable.Return("");

        public IObservable<string> LoadSubtitles(string httpLiveStreamingLink, string language) => Observable.Return("");

        /// <summary>
        /// Reads the same asset as CreateStubUser, so both give the same token, parsed anew on each
        /// call.
        /// </summary>
        public IObservable<AuthorizationToken> SharedLoginTokenExchange(string idToken, string deviceSecret, string oauthClientId)
            => Observable.Return(JsonUtility.FromJson<AuthorizationToken>(testSettings.stubUserJsonResponse.text));

        public UniTask<AuthorizationToken> CreateStubUser(CancellationToken cancellationToken = default)
            => UniTask.FromResult(JsonUtility.FromJson<AuthorizationToken>(testSettings.stubUserJsonResponse.text));

        /// <summary>
        /// Nothing is migrated; the task is already complete.
        /// </summary>
        public UniTask MigrateStubUser(string sourceUserId, string sourceUserAccessToken, string destinationUserId, CancellationToken cancellationToken = default)
            => UniTask.CompletedTask;

        public IObservable<string> UploadAppReport(string userID, string profileId, string json) => Observable.Return("");

        /// <summary>
        /// A fixed answer: the teacher and token are not checked, and no StudentPassException is
        /// raised.
        /// </summary>
        public IObservable<RedeemFeatureCouponResponse> RedeemStudentPass(string teacherId, string token)
            => Observable.Return(JsonUtility.FromJson<RedeemFeatureCouponResponse>(testSettings.redeemStudentPassJsonResponse.text));

        public IObservable<StudentPassFeatureCoupon> GetStudentPassFeatureCoupon(string userId)
            => Observable.Return(JsonUtility.FromJson<StudentPassFeatureCoupon>(testSettings.studentPassCouponResponse.text));

        public void Dispose()
        {
        }
    }
}
