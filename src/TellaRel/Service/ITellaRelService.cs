using System;

using VALROVIA.Backend.OAuth;
using TellaRel.StudentPass;
using Cysharp.Threading.Tasks;
using System.Threading; 

namespace TellaRel.Service
{
    /// <summary>
    /// The authorization service for SSO.
    /// </summary>
    public interface ITellaRelService : IDisposable
    {
        /// <summary>
        /// Backend calls as observables. Errors are delivered through OnError instead of being
        /// thrown.
        /// </summary>
        IObservable<string> GetEmail();
        IObservable<UserData> GetUserData(string userID);
        IObservable<string> VerifyIsSocialUserAndIsNotSubscriber(string userID);
        IObservable<IapProduct[]> GetPlansContaining(string featureName);
        IObservable<string> SendSubscriptionPurchaseReceipt(string productID, string receipt, string userID);
        IObservable<string> LoadSubtitles(string httpLiveStreamingLink, string language);
        /// <summary>
        /// Exchange id token to get credentials for a user
        /// </summary>
        IObservable<AuthorizationToken> SharedLoginTokenExchange(string idToken, string deviceSecret, string oauthClientId);


        /// <summary>
        /// This method creates a new stub user
        /// </summary>
        UniTask<AuthorizationToken> CreateStubUser(CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// This method migrates one stub user to another user
        /// </summary>
        UniTask MigrateStubUser(string sourceUserId, string sourceUserAccessToken, string destinationUserId, CancellationToken cancellationToken = default(CancellationToken));

        IObservable<string> UploadAppReport(string userID, string profileId, string json);

        /// <summary>
        /// Redeems a student pass token for a teacher and returns the coupon together with its
        /// token.
        /// </summary>
        IObservable<RedeemFeatureCouponResponse> RedeemStudentPass(string teacherId, string token);
        /// <summary>
        /// May fail with StudentPassException, and the student pass menu falls back to the cached
        /// coupon on that failure.
        /// </summary>
        IObservable<StudentPassFeatureCoupon> GetStudentPassFeatureCoupon(string userId);
    }
}
