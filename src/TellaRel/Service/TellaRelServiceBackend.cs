/*
 * Implements ITellaRelService over HTTP. Most calls go through Call, which joins the configured
 * endpoint with a path, serializes any body to JSON, and attaches the current access token and the
 * shared tracking header. Responses come back as text and are parsed with JsonUtility or Json.NET
 * depending on the method. The token exchange and stub-user creation are built directly, without a
 * bearer token; the exchange posts a form-encoded body to the OAuth token endpoint. The student
 * pass calls pass through StudentPassCall, which turns backend error bodies into
 * StudentPassException.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TellaRel.Backend;
using TellaRel.Login;
using TellaRel.StudentPass;
using TellaRel.Synchronization;
using UniRx;
using UnityEngine;
using VALROVIA.Backend;
using VALROVIA.Backend.OAuth;

namespace TellaRel.Service
{
    /// <summary>
    /// The maker's backend over HTTP. Calls carry the signed-in user's bearer token and the
    /// tracking header; failed calls surface as UniRx's WebRequestErrorException.
    /// </summary>
    public class TellaRelServiceBackend : ITellaRelService
    {
        private readonly BackendSettings settings;
        private readonly ILoginAccessController loginAccessController;
        private readonly OAuthSettings oAuthSettings;
        /// <summary>
        /// Built once and sent with every request.
        /// </summary>
        private readonly Dictionary<string, string> headers;

        public TellaRelServiceBackend(BackendSettings settings, ILoginAccessController loginAccessController, string tracking, OAuthSettings oAuthSettings)
        {
            this.settings = settings;
            this.loginAccessController = loginAccessController;
            this.oAuthSettings = oAuthSettings;
            headers = new Dictionary<string, string> { { "X-Ralvania-Tracking", tracking } };
        }

        /// <summary>
        /// Null when the login controller is not a token provider or holds no token; the null is
        /// passed on to BackendRequest.Create as is.
        /// </summary>
        private string AccessToken => (loginAccessController as IAuthorizationTokenProvider)?.AuthorizationToken?.AccessToken;

        /// <summary>
        /// Trimming avoids a doubled slash: an endpoint "api/" joined with "/plans" gives
        /// "api/plans".
        /// </summary>
        private string Url(string path) => settings.ApiEndPoint.TrimEnd('/') + path;

        /// <summary>
        /// A null body is sent as no body; any other object is serialized to JSON. The request is
        /// built inside a factory handed to Observe, so the token is read whenever Observe invokes
        /// it.
        /// </summary>
        private IObservable<string> Call(string method, string path, object body = null)
            => BackendRequest.Observe(() => BackendRequest.Create(method, Url(path), AccessToken, body == null ? null : JsonConvert.SerializeObject(body), "application/json", headers));

        /// <summary>
        /// Uses the current user's ID and takes the "email" field of the response; a missing field
        /// yields null.
        /// </summary>
        public IObservable<string> GetEmail()
            => Call("GET", "/users/" + loginAccessController.CurrentUserID + "/email").Select(text => (string)JObject.Parse(text)["email"]);

        public IObservable<UserData> GetUserData(string userID)
            => Call("GET", "/users/" + userID).Select(JsonUtility.FromJson<UserData>);

        /// <summary>
        /// The response text is returned unparsed.
        /// </summary>
        public IObservable<string> VerifyIsSocialUserAndIsNotSubscriber(string userID) => Call("GET", "/users/" + userID + "/social");

        /// <summary>
        /// The response is deserialized with Json.NET into an array of plans.
        /// </summary>
        public IObservable<IapProduct[]> GetPlansContaining(string featureName)
            => Call("GET", "/plans?" + BackendRequest.Query(("feature", featureName))).Select(JsonConvert.DeserializeObject<IapProduct[]>);

        /// <summary>
        /// The anonymous object serializes with the property names productId and receipt.
        /// </summary>
        public IObservable<string> SendSubscriptionPurchaseReceipt(string productID, string receipt, string userID)
            => Call("POST", "/users/" + userID + "/receipts", new { productId = productID, receipt });

        public IObservable<string> LoadSubtitles(string httpLiveStreamingLink, string language)
            => Call("GET", "/subtitles?" + BackendRequest.Query(("link", httpLiveStreamingLink), ("language", language)));

        /// <summary>
        /// Uses the OAuth token endpoint rather than ApiEndPoint, sends no bearer token, and reuses
        /// Query to build the form-encoded body.
        /// </summary>
        public IObservable<AuthorizationToken> SharedLoginTokenExchange(string idToken, string deviceSecret, string oauthClientId)
            => BackendRequest.Observe(() => BackendRequest.Create("POST", oAuthSettings.tokenEndpoint, null,
                    BackendRequest.Query(("grant_type", "urn:ietf:params:oauth:grant-type:token-exchange"), ("subject_token", idToken), ("device_secret", deviceSecret), ("client_id", oauthClientId)),
                    "application/x-www-form-urlencoded", headers))
                .Select(JsonUtility.FromJson<AuthorizationToken>);

        /// <summary>
        /// Sent without an access token and with an empty JSON object as its body.
        /// </summary>
        public async UniTask<AuthorizationToken> CreateStubUser(CancellationToken cancellationToken = default)
        {
            var text = await BackendRequest.SendAsync(BackendRequest.Create("POST", Url("/users/stub"), null, "{}", "application/json", headers), cancellationToken);
            return JsonUtility.FromJson<AuthorizationToken>(text);
        }

        /// <summary>
        /// Sent with the current user's token, while the source user's token travels in the body.
        /// </summary>
        public async UniTask MigrateStubUser(string sourceUserId, string sourceUserAccessToken, string destinationUserId, CancellationToken cancellationToken = default)
        {
            var body = JsonConvert.SerializeObject(new { sourceUserId, sourceUserAccessToken, destinationUserId });
            await BackendRequest.SendAsync(BackendRequest.Create("POST", Url("/users/stub/migrate"), AccessToken, body, "application/json", headers), cancellationToken);
        }

        /// <summary>
        /// The report is already JSON text, so it is embedded as an escaped string field rather
        /// than as a nested object.
        /// </summary>
        public IObservable<string> UploadAppReport(string userID, string profileId, string json)
            => Call("POST", "/users/" + userID + "/reports", new { profileId, report = json });

        /// <summary>
        /// Wrapped before parsing, so HTTP refusals surface as StudentPassException.
        /// </summary>
        public IObservable<RedeemFeatureCouponResponse> RedeemStudentPass(string teacherId, string token)
            => StudentPassCall(Call("POST", "/studentpasses/" + teacherId + "/redeem", new { token })).Select(JsonUtility.FromJson<RedeemFeatureCouponResponse>);

        public IObservable<StudentPassFeatureCoupon> GetStudentPassFeatureCoupon(string userId)
            => StudentPassCall(Call("GET", "/users/" + userId + "/studentpass")).Select(JsonUtility.FromJson<StudentPassFeatureCoupon>);

        /// <summary>A refusal with the backend's error body becomes a StudentPassException naming its key.</summary>
        private static IObservable<string> StudentPassCall(IObservable<string> call)
            => call.Catch((WebRequestErrorException e) =>
            {
                // Stays null when the error text is not valid JSON.
                RalvaniaBackendException body = null;
                try
                {
                    body = JsonConvert.DeserializeObject<RalvaniaBackendException>(e.Text ?? "");
                }
                catch (JsonException)
                {
                }
                // Without a key, the original exception is rethrown. For example, a body
                // {"key":"X","errorCode":404} becomes StudentPassException("X", 404, e).
                return string.IsNullOrEmpty(body?.key)
                    ? Observable.Throw<string>(e)
                    : Observable.Throw<string>(new StudentPassException(body.key, body.errorCode, e));
            });

        /// <summary>
        /// Holds nothing to release.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
