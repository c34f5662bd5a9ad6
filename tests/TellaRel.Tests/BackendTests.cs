/*
 * Integration tests that run the app's backend client classes against a local BackendServer over
 * HTTP. One BackendFixture is shared by every test in BackendTests through xUnit's class fixture.
 * It points Application.persistentDataPath at a temporary folder, starts the server on a free
 * loopback port, and builds BackendSettings whose endpoints all lead to that server. Most tests
 * call SignIn to get a logged-in LoginAccessController with its settings and Session. From these
 * they build a TellaRelServiceBackend, CloudStorageService or ProfileService and block on each
 * call with the Awaiting helpers, which pump engine frames until the answer arrives. Because the
 * server is shared, a test that changes its token lifetime puts it back afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Ralvania.CloudStorage;
using Ralvania.CloudStorage.Client;
using Ralvania.CloudStorage.Models;
using Ralvania.Profiles;
using Ralvania.Profiles.Service;
using TellaRel.Backend;
using TellaRel.Backend.Stub;
using TellaRel.Login;
using TellaRel.Service;
using TellaRel.StudentPass;
using UnityEngine;
using VALROVIA.Backend.OAuth;
using VALROVIA.Persistence;
using VALROVIA.RalvaniaSharedLogin;
using Xunit;

namespace TellaRel.Tests
{
    /// <summary>The app's own client code against the backend stand-in, started on a free loopback port.</summary>
    public sealed class BackendFixture : IDisposable
    {
        /// <summary>
        /// User id that SignIn is expected to yield when no login hint is given; the first test
        /// asserts CurrentUserID against it and later tests use it as the target of user-data
        /// requests.
        /// </summary>
        public const string Subscriber = "4f6c2a10-0000-4000-8000-000000000001";
        /// <summary>
        /// Teacher id passed to RedeemStudentPass; the student-pass test expects the server to
        /// accept it together with a known enrollment title.
        /// </summary>
        public const string Teacher = "4f6c2a10-0000-4000-8000-0000000000a1";
        public readonly BackendServer Server;
        public readonly string Url;
        /// <summary>
        /// Unique per fixture, so parallel or leftover runs never share persisted files; Dispose
        /// deletes it recursively.
        /// </summary>
        public readonly string DataFolder = Path.Combine(Path.GetTempPath(), "backend-" + Guid.NewGuid().ToString("N"));

        /// <summary>A free loopback port.</summary>
        public static int FreePort()
        {
            // Binding to port 0 lets the operating system choose an unused port, which is then
            // read back from LocalEndpoint.
            var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            var port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            // Stopping the probe releases the port so BackendServer can bind it right after.
            probe.Stop();
            return port;
        }

        public BackendFixture()
        {
            // Assigned before the server starts so that anything persisted during the run lands in
            // the temporary folder.
            Application.persistentDataPath = DataFolder;
            var port = FreePort();
            Server = new BackendServer(port);
            Server.Start();
            Url = "http://127.0.0.1:" + port;
        }

        public BackendSettings Settings()
        {
            var settings = JsonUtility.FromJson<BackendSettings>(("{'backendEnvironment':0,'loginEndPoint':'U/oauth/authorize?lang=en','apiEndPoint':'U/api','cloudStorageEndPoint':'U/storage',"
                                           + "'profileServiceEndPoint':'U/profiles','userBackendEndPoint':'U/','ralvaniaEventEndpoint':'U/api/events',"
                                           + "'oAuthSettings':{'tokenEndpoint':'U/oauth/token','logoutEndpoint':'U/oauth/logout','clientId':'tellarel-mobile','redirectUri':'tellarel://oauth/callback'}}")
                .Replace('\'', '"').Replace("U/", Url + "/"));
            // The authorization endpoint reuses the login endpoint, query included, so SignIn can
            // append further parameters with "&".
            settings.OAuthSettings.authorizationEndpoint = settings.LoginEndPoint;
            return settings;
        }

        /// <summary>A controller signed in through the browser redirect, as the login screen does; the seeded subscriber unless another login is named.</summary>
        public (LoginAccessController, BackendSettings, Session) SignIn(string login = null)
        {
            var settings = Settings();
            // The hint is appended only to this settings copy's authorization endpoint, so the
            // default sign-in of other tests is unaffected.
            if (login != null) settings.OAuthSettings.authorizationEndpoint += "&login_hint=" + login;
            var oauth = new OAuthRxManager();
            oauth.BaseManager.OverrideSettings(settings.OAuthSettings);
            // A fresh Session with a uniquely named persistence store keeps each sign-in's tokens
            // separate from every other test.
            var session = new Session(new DataPersistence("test-" + Guid.NewGuid().ToString("N")));
            var controller = new LoginAccessController(oauth, new SharedLoginStorageStub(""), session);
            AuthorizationToken token = null;
            // The handler is attached before AttemptAuthenticate so that a token delivered during
            // the attempt is not missed.
            controller.OnSuccessfulAuthentication += t => token = t;
            controller.AttemptAuthenticate();
            // Frames are pumped for up to the default 10 seconds; without a token the sign-in
            // fails with a TimeoutException instead of hanging.
            if (!Engine.RunUntil(() => token != null)) throw new TimeoutException("no sign-in");
            // Callers read CurrentUserID and session.Data.token right after SignIn returns, so the
            // received token is handed back to the controller first.
            controller.SetTokenAndUser(token);
            return (controller, settings, session);
        }

        public void Dispose()
        {
            // The server is stopped before the folder is deleted.
            Server.Dispose();
            if (Directory.Exists(DataFolder)) Directory.Delete(DataFolder, true);
        }
    }

    public class BackendTests : IClassFixture<BackendFixture>
    {
        private readonly BackendFixture backend;

        public BackendTests(BackendFixture backend)
        {
            this.backend = backend;
            // Re-applied each time xUnit builds a test instance, because the fixture sets this
            // global only once when it is created.
            Application.persistentDataPath = backend.DataFolder;
        }

        /// <summary>
        /// Every service uses the same platform string and the settings' own OAuth block;
        /// controller may be null, as in the stub-user test.
        /// </summary>
        private TellaRelServiceBackend Service(BackendSettings settings, ILoginAccessController controller)
            => new TellaRelServiceBackend(settings, controller, "Platform/Android", settings.OAuthSettings);

        [Fact]
        public void SignInThroughTheBrowserRedirectGivesTheSeededSubscribersDataWithAccess()
        {
            var (controller, settings, session) = backend.SignIn();
            Assert.Equal(BackendFixture.Subscriber, controller.CurrentUserID);
            Assert.True(controller.LoggedInAndSessionValid());

            var userData = Service(settings, controller).GetUserData(controller.CurrentUserID).Result();
            Assert.Equal("Sam Parent", userData.user.username);
            // A user signed in through the browser redirect is expected to be a full account, not
            // a stub.
            Assert.False(userData.user.IsStub());
            Assert.True(userData.HasAccessToFeature("TellaRel"));
            Assert.Equal("tellarel_yearly", userData.GetActiveSubscription().planCode);
        }

        [Fact]
        public void RefreshGivesANewTokenAndLogoutRevokesIt()
        {
            var (controller, settings, session) = backend.SignIn();
            // Captured before the refresh so the new token can be compared with it.
            var first = session.Data.token.AccessToken;
            var refreshed = controller.RefreshSession().Result();
            Assert.NotEqual(first, refreshed.AccessToken);
            // The refreshed token is expected to be written back into the session as well as
            // returned.
            Assert.Equal(refreshed.AccessToken, session.Data.token.AccessToken);

            controller.Logout().Result();
            Assert.False(controller.LoggedIn);
            // After logout the refreshed token is sent again through a ProbeToken controller, and
            // a 401 shows that logout revoked it on the server rather than only clearing it
            // locally.
            var error = Assert.IsType<UniRx.WebRequestErrorException>(Service(settings, new ProbeToken(refreshed)).GetUserData(BackendFixture.Subscriber).Error());
            Assert.Equal(401, error.StatusCode);
        }

        /// <summary>
        /// Controller that carries a chosen token without signing in, so a test can send requests
        /// with any token, including a revoked or stub one.
        /// </summary>
        private class ProbeToken : LoginAccessControllerStub
        {
            public ProbeToken(AuthorizationToken token) : base(new SharedLoginStorageStub(""), new Session(new DataPersistence("probe-" + Guid.NewGuid().ToString("N"))))
            {
                // The token goes straight into the base class's session, bypassing any login flow.
                session.Data.token = token;
            }
        }

        [Fact]
        public void AnExpiredTokenIsRefusedWith401UntilTheSessionIsRefreshed()
        {
            // The lifetime applies to tokens issued from now on, so it is set before SignIn.
            backend.Server.TokenLifetimeSeconds = 1;
            try
            {
                var (controller, settings, _) = backend.SignIn();
                // Sleeping 1.2 seconds outlasts the 1-second lifetime, so the token has expired
                // both on the client and on the server.
                System.Threading.Thread.Sleep(1200);
                Assert.True(controller.SessionExpired);
                var error = Assert.IsType<UniRx.WebRequestErrorException>(Service(settings, controller).GetUserData(controller.CurrentUserID).Error());
                Assert.Equal(401, error.StatusCode);
                // The 401 body is expected to name the reason, distinguishing expiry from a
                // revoked token.
                Assert.Contains("token_expired", error.Text);
                // Raised before the refresh so that the new token stays valid for the request that
                // follows.
                backend.Server.TokenLifetimeSeconds = 3600;
                controller.RefreshSession().Result();
                Assert.NotNull(Service(settings, controller).GetUserData(controller.CurrentUserID).Result());
            }
            finally
            {
                // Restored in finally so that a failed assertion cannot leave short-lived tokens
                // for the other tests sharing the server.
                backend.Server.TokenLifetimeSeconds = 3600;
            }
        }

        [Fact]
        public void AStubUserIsCreatedAndItsSharedLoginExchangesForTokens()
        {
            var settings = backend.Settings();
            // No controller is passed: CreateStubUser and SharedLoginTokenExchange are used here
            // without a signed-in user.
            var service = Service(settings, null);
            var stubToken = service.CreateStubUser().Result();
            stubToken.Refresh(stubToken);
            var stub = new ProbeToken(stubToken);
            // The stub user's id is read from the access token's claims, because no sign-in
            // supplied it.
            var stubId = A3.JWTTokenDecoder.ExtractUserIDFromToken(stubToken.AccessToken);
            var userData = Service(settings, stub).GetUserData(stubId).Result();
            Assert.True(userData.user.IsStub());
            Assert.False(userData.HasAccessToFeature("TellaRel"));

            // Builds the shared-login record for the "production" environment; its id token and
            // device secret are exchanged below.
            var shared = userData.GetSharedLoginUserFromUserData(stubToken, "production");
            var exchanged = service.SharedLoginTokenExchange(shared.oauth.id_token, shared.oauth.device_secret, "tellarel-mobile").Result();
            Assert.Equal(stubId, A3.JWTTokenDecoder.ExtractUserIDFromToken(exchanged.AccessToken));
            // The same id token with a different device secret must fail, so the exchange depends
            // on the secret.
            Assert.IsType<UniRx.WebRequestErrorException>(service.SharedLoginTokenExchange(shared.oauth.id_token, "wrong", "tellarel-mobile").Error());
        }

        [Fact]
        public void AStudentPassIsRedeemedAndAnUnknownEnrollmentIsRefused()
        {
            var (controller, settings, _) = backend.SignIn();
            var service = Service(settings, controller);
            var redeemed = service.RedeemStudentPass(BackendFixture.Teacher, "CLASS-2026").Result();
            Assert.Equal("STUDENT_PASS", redeemed.featureCoupon.type);
            var coupon = service.GetStudentPassFeatureCoupon(controller.CurrentUserID).Result();
            Assert.True(coupon.IsActive());
            Assert.NotNull(service.GetUserData(controller.CurrentUserID).Result().GetValidStudentPassFeatureCoupon());

            // An unknown enrollment title comes back as a StudentPassException carrying the
            // localization key and the error code 4041.
            var error = Assert.IsType<StudentPassException>(service.RedeemStudentPass(BackendFixture.Teacher, "NO-SUCH-CLASS").Error());
            Assert.Equal("student_pass_invalid_enrollment_title", error.TitleLocalizationKey);
            Assert.Equal(4041, error.ErrorCode);
        }

        [Fact]
        public void ACloudWriteOverAStaleVersionIsRefusedAsAConflict()
        {
            var (controller, settings, _) = backend.SignIn();
            // Storage is scoped to the "profiles/p1/" prefix, so paths such as "game/state" are
            // relative to it.
            var storage = new CloudStorageService(settings.CloudStorageEndPoint, "profiles/p1/", controller);
            // Before any write the file has no metadata, and the call returns null rather than
            // failing.
            Assert.Null(storage.GetMetadata("game/state").Result());
            // The first write has no Identifier and creates the file.
            var created = storage.Update(new UpdateRequest { File = Encoding.UTF8.GetBytes("one"), Metadata = new System.Collections.Generic.Dictionary<string, string> { { "version", "1" } } }, "game/state").Result();
            // The second write names the created version's identifier and is accepted.
            var updated = storage.Update(new UpdateRequest { File = Encoding.UTF8.GetBytes("two"), Identifier = created.GetIdentifier() }, "game/state").Result();
            // The third write reuses the first identifier, which the second write has made stale,
            // so it is refused. Awaiting.Error is given an action because the failure surfaces
            // from Result.
            var stale = Assert.IsType<CloudStorageException>(Awaiting.Error(() => storage.Update(new UpdateRequest { File = Encoding.UTF8.GetBytes("three"), Identifier = created.GetIdentifier() }, "game/state").Result()));
            Assert.True(stale.IsConflict);
            // The stored data is still "two", with the second write's identifier, so the refused
            // write changed nothing.
            var file = storage.Get("game/state").Result();
            Assert.Equal("two", Encoding.UTF8.GetString(file.Data));
            Assert.Equal(updated.GetIdentifier(), file.Metadata.GetIdentifier());
        }

        [Fact]
        public void AProfileIsCreatedAndListed()
        {
            var (controller, settings, _) = backend.SignIn();
            // ProfileService takes a factory that returns the controller rather than the
            // controller itself.
            var profiles = new ProfileService(settings.ProfileServiceEndPoint, () => controller);
            // The profile is sent with an empty id, and the server is expected to assign one.
            var mia = profiles.CreateProfile(new Profile("", "Mia")).Result();
            Assert.False(string.IsNullOrEmpty(mia.Id));
            Assert.Contains(profiles.GetProfiles().Result(), p => p.Id == mia.Id && p.Nickname == "Mia");
        }
    }
}
