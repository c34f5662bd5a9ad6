/*
 * Tracks who is signed in and their OAuth token, and runs sign-in, refresh and sign-out. The base
 * class keeps the token in the Session's data and takes the current user id from the token's
 * subject claim. The two subclasses differ only in how Authenticate, RefreshSession and EndSession
 * reach a server: one uses an OAuth manager and a platform browser, the stub uses none. The base
 * class also reads and writes the shared user keystore as JSON through ISharedLoginStorage,
 * keeping the parsed list cached between calls.
 */
using System;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using TellaRel.A3;
using TellaRel.Synchronization;
using UniRx;
using UnityEngine;
using VALROVIA.Backend.Authenticator;
using VALROVIA.Backend.Browser;
using VALROVIA.Backend.OAuth;
using VALROVIA.RalvaniaSharedLogin;

namespace TellaRel.Login
{
    /// <summary>
    /// Who is signed in, with their token kept in the session, and the keystore of users shared
    /// with the maker's other apps.
    /// </summary>
    public abstract class LoginAccessControllerBase : ILoginAccessController, IAuthenticatorProvider, IAuthenticator, IAuthorizationTokenProvider
    {
        private readonly ISharedLoginStorage storage;
        protected readonly Session session;
        private string currentUserID;
        /// <summary>
        /// Cached copy of the parsed keystore. ReadKeystore fills it on first use or when asked to
        /// clear the cache, and WriteKeystore replaces it.
        /// </summary>
        private SharedLoginUsersList keystore;

        public event CurrentUserEvent OnCurrentUserChanged;
        public event Action<AuthorizationToken> OnSuccessfulAuthentication;
        public event Action<string> OnFailedAuthentication;
        public event Action<string> OnFailedGetUserInfo;
        public event Action<IAuthenticator> OnAuthenticatorSet;

        protected LoginAccessControllerBase(ISharedLoginStorage storage, Session session)
        {
            this.storage = storage;
            this.session = session;
        }

        public string CurrentUserID
        {
            get => currentUserID;
            set
            {
                // Assigning the current value does nothing. For example, setting A and then B
                // leaves PreviousUserID as A; setting B again changes neither id and raises no
                // event.
                if (currentUserID == value) return;
                PreviousUserID = currentUserID;
                currentUserID = value;
                OnCurrentUserChanged?.Invoke(value);
            }
        }

        public string PreviousUserID { get; private set; }
        public bool PreviousUserWasStubUser { get; set; }
        /// <summary>
        /// Needs a non-empty access token and a user id. A token whose subject cannot be read
        /// leaves CurrentUserID null, so it counts as not logged in.
        /// </summary>
        public bool LoggedIn => session.Data.token != null && !string.IsNullOrEmpty(session.Data.token.AccessToken) && !string.IsNullOrEmpty(CurrentUserID);
        public bool LoggingIn { get; protected set; }
        /// <summary>
        /// A missing token counts as expired. LoggedInAndSessionValid is therefore true only when
        /// there is a token, an access token, a user id and no expiry.
        /// </summary>
        public bool SessionExpired => session.Data.token == null || session.Data.token.IsExpired;

        public bool LoggedInAndSessionValid() => LoggedIn && !SessionExpired;

        public AuthorizationToken AuthorizationToken => session.Data.token;

        public string AccessToken => session.Data.token?.AccessToken;

        public async UniTask<string> RefreshAccessToken(CancellationToken cancellationToken = default)
        {
            // Waits for the subclass refresh, then reads the token from the session. Both
            // subclasses store the refreshed token there through SetTokenAndUser.
            await RefreshSession().ToUniTask(cancellationToken: cancellationToken);
            return AccessToken;
        }

        public void LoadSession()
        {
            var token = session.Data.token;
            // Restores a saved session without saving it again. A missing or empty token does
            // nothing and leaves the current user unchanged.
            if (token != null && !string.IsNullOrEmpty(token.AccessToken))
            {
                UseToken(token);
                CurrentUserID = JWTTokenDecoder.ExtractUserIDFromToken(token.AccessToken);
                OnAuthenticatorSet?.Invoke(this);
            }
        }

        public void SetTokenAndUser(AuthorizationToken newToken)
        {
            // The session and the subclass receive the token before CurrentUserID changes, so
            // OnCurrentUserChanged handlers already see it. newToken must not be null.
            session.Data.token = newToken;
            UseToken(newToken);
            CurrentUserID = JWTTokenDecoder.ExtractUserIDFromToken(newToken.AccessToken);
            session.Save();
            OnAuthenticatorSet?.Invoke(this);
        }

        /// <summary>
        /// Hook for a subclass to hand the token to its server client. The stub keeps this empty
        /// default.
        /// </summary>
        protected virtual void UseToken(AuthorizationToken token)
        {
        }

        public abstract IObservable<AuthorizationToken> RefreshSession();

        public abstract IObservable<AuthorizationToken> Authenticate();

        public IObservable<string> Logout()
        {
            // Clearing runs on each emitted value and on an error, and the error still reaches the
            // subscriber. An EndSession that completes without a value clears nothing.
            return EndSession().Do(_ => ClearSession()).DoOnError(_ => ClearSession());
        }

        protected abstract IObservable<string> EndSession();

        private void ClearSession()
        {
            session.Data.token = null;
            session.Data.userData = null;
            // Setting the user to null moves the old id into PreviousUserID and raises
            // OnCurrentUserChanged before the save.
            CurrentUserID = null;
            session.Save();
        }

        private IDisposable attempt;

        public void AttemptAuthenticate()
        {
            // Any earlier attempt is disposed first, so only the latest attempt's outcome reaches
            // the events.
            attempt?.Dispose();
            LoggingIn = true;
            attempt = Authenticate().Subscribe(token =>
            {
                // LoggingIn is reset on both the success path and the error path before the event
                // is raised.
                LoggingIn = false;
                OnSuccessfulAuthentication?.Invoke(token);
            }, error =>
            {
                LoggingIn = false;
                OnFailedAuthentication?.Invoke(error.Message);
            });
        }

        public virtual void CancelAttempt()
        {
            // Disposing the subscription means the cancelled attempt raises neither the success
            // event nor the failure event.
            attempt?.Dispose();
            attempt = null;
            LoggingIn = false;
        }

        public SharedLoginUsersList GetUsersFromSharedKeystore(bool clearCache, string backendEnvironment)
        {
            var all = ReadKeystore(clearCache);
            // Users with no environment set match every environment. For "qa", entries tagged "qa"
            // or untagged are kept and entries tagged "prod" are dropped.
            bool InEnvironment(SharedLoginUser u) => string.IsNullOrEmpty(u.environment) || u.environment == backendEnvironment;
            return new SharedLoginUsersList
            {
                users = all.users.Where(InEnvironment).ToArray(),
                stubUsers = all.stubUsers.Where(InEnvironment).ToArray()
            };
        }

        /// <summary>
        /// A stub user goes to the stub users' list; the entry with the same uuid is replaced.
        /// </summary>
        public void AddUserToSharedKeystore(SharedLoginUser user)
        {
            var all = ReadKeystore(false);
            // Whether the user is a stub comes from the session: the user is a stub only when the
            // session is a stub session whose user id equals this uuid.
            var isStub = session.Data.IsStubUser && session.Data.userId == user.uuid;
            // The uuid is removed from both lists first, so the entry stays unique even when a
            // user moves between the two lists.
            all.users = all.users.Where(u => u.uuid != user.uuid).ToArray();
            all.stubUsers = all.stubUsers.Where(u => u.uuid != user.uuid).ToArray();
            if (isStub) all.stubUsers = all.stubUsers.Append(user).ToArray();
            else all.users = all.users.Append(user).ToArray();
            WriteKeystore(all);
        }

        public void RemoveUserFromSharedKeystore(string uuid)
        {
            var all = ReadKeystore(false);
            all.users = all.users.Where(u => u.uuid != uuid).ToArray();
            all.stubUsers = all.stubUsers.Where(u => u.uuid != uuid).ToArray();
            WriteKeystore(all);
        }

        public void ClearSharedKeystore() => WriteKeystore(new SharedLoginUsersList());

        private SharedLoginUsersList ReadKeystore(bool clearCache)
        {
            if (keystore == null || clearCache)
            {
                var json = storage.GetUsersListJson();
                // Empty JSON gives a new list. Null arrays, whether parsed or new, become empty
                // arrays so the filters above can run over them.
                keystore = string.IsNullOrEmpty(json) ? new SharedLoginUsersList() : JsonUtility.FromJson<SharedLoginUsersList>(json);
                keystore.users ??= new SharedLoginUser[0];
                keystore.stubUsers ??= new SharedLoginUser[0];
            }
            return keystore;
        }

        private void WriteKeystore(SharedLoginUsersList list)
        {
            // The cache is set to the given list object itself, so later reads return that same
            // object.
            keystore = list;
            storage.SetUsersListJson(JsonUtility.ToJson(list));
        }
    }

    /// <summary>
    /// Signs in through the OAuth server in the browser this platform uses.
    /// </summary>
    public class LoginAccessController : LoginAccessControllerBase
    {
        private readonly OAuthRxManager oAuthManager;
        private readonly IBrowser browser;

        public LoginAccessController(OAuthRxManager oAuthManager, ISharedLoginStorage storage, Session session) : base(storage, session)
        {
            this.oAuthManager = oAuthManager;
            // The browser is chosen once, at construction: Android and iOS each get their own
            // type, and every other platform gets an external browser.
            browser = Application.platform == RuntimePlatform.Android ? new AndroidBrowserWithGoogleSignIn()
                : Application.platform == RuntimePlatform.IPhonePlayer ? new IOSBrowserWithGoogleSignIn()
                : new ExternalBrowser();
        }

        protected override void UseToken(AuthorizationToken token)
        {
            oAuthManager.BaseManager.CurrentToken = token;
        }

        public override IObservable<AuthorizationToken> Authenticate()
        {
            // Every platform other than Android reads the iOS setting, so the editor and desktop
            // follow the iOS fullscreen choice.
            var fullscreen = Application.platform == RuntimePlatform.Android
                ? oAuthManager.BaseManager.Settings.androidBrowserSettings == Testing.AndroidBrowserTestSettings.Fullscreen
                : oAuthManager.BaseManager.Settings.iOSBrowserSettings == Testing.IOSBrowserTestSettings.Fullscreen;
            return oAuthManager.Authorize(browser, fullscreen);
        }

        public override void CancelAttempt()
        {
            base.CancelAttempt();
            // Besides dropping the subscription, this cancels the OAuth manager's pending work and
            // closes the browser.
            oAuthManager.BaseManager.Cancel();
            browser.Dismiss();
        }

        public override IObservable<AuthorizationToken> RefreshSession()
        {
            // The OAuth manager is given the session's token first, so the refresh starts from the
            // saved token. Each refreshed token is then stored and saved through SetTokenAndUser.
            oAuthManager.BaseManager.CurrentToken = session.Data.token;
            return oAuthManager.Refresh().Do(SetTokenAndUser);
        }

        protected override IObservable<string> EndSession() => oAuthManager.Logout();
    }

    /// <summary>
    /// For the QA stub environment: no OAuth server; a session is kept as it was given.
    /// </summary>
    public class LoginAccessControllerStub : LoginAccessControllerBase
    {
        public LoginAccessControllerStub(ISharedLoginStorage storage, Session session) : base(storage, session)
        {
        }

        /// <summary>
        /// Always fails, so AttemptAuthenticate reports this message through
        /// OnFailedAuthentication.
        /// </summary>
        public override IObservable<AuthorizationToken> Authenticate()
            => Observable.Throw<AuthorizationToken>(new InvalidOperationException("the stub environment has no sign-in"));

        public override IObservable<AuthorizationToken> RefreshSession()
        {
            var token = session.Data.token;
            if (token == null) return Observable.Throw<AuthorizationToken>(new InvalidOperationException("no session to refresh"));
            // Reuses the session's own token: issued_at is cleared, the token is refreshed from
            // itself, and it is stored again without contacting any server.
            token.issued_at = null;
            token.Refresh(token);
            SetTokenAndUser(token);
            return Observable.Return(token);
        }

        /// <summary>
        /// Emits a fixed message, so Logout on the stub always clears the session.
        /// </summary>
        protected override IObservable<string> EndSession() => Observable.Return("logged out");
    }
}
