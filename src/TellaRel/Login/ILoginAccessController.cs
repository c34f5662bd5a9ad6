using System;
using VALROVIA.Backend.OAuth;
using VALROVIA.Backend.Authenticator;

namespace TellaRel.Login
{
    /// <summary>
    /// Delegate used to receive an event containing the user id of the current user.
    /// </summary>
    public delegate void CurrentUserEvent(string currentUserID);

    /// <summary>
    /// Login state and shared keystore access for the current user. OnCurrentUserChanged carries
    /// the new id when CurrentUserID changes.
    /// </summary>
    public interface ILoginAccessController
    {
        event CurrentUserEvent OnCurrentUserChanged;
        event Action<AuthorizationToken> OnSuccessfulAuthentication;
        event Action<string> OnFailedAuthentication;

        event Action<string> OnFailedGetUserInfo;

        /// <summary>
        /// The id of the user that should currently be logged in. Can be changed.
        /// </summary>
        string CurrentUserID { get; set; }

        /// <summary>
        /// The user id of the previously logged in user.
        /// </summary>
        string PreviousUserID { get; }

        /// <summary>
        /// Whether the previously logged in user was a stub user.
        /// </summary>
        bool PreviousUserWasStubUser { get; set; }

        /// <summary>
        /// Whether or not a user is logged in or not.
        /// </summary>
        bool LoggedIn { get; }

        /// <summary>
        /// True while an authentication attempt is in progress.
        /// </summary>
        bool LoggingIn { get; }

        bool SessionExpired { get; }

        /// <summary>
        /// Logged in with a session that has not expired.
        /// </summary>
        bool LoggedInAndSessionValid();

        /// <summary>
        /// Refresh the current session.
        /// Will return an Token or an Exception.
        /// </summary>
        /// <returns>Returns an observable token that is pushed when the authentication completes. Logged out users will fail with an AuthenticationException.</returns>
        IObservable<AuthorizationToken> RefreshSession();

        /// <summary>
        /// Authenticate the user.
        /// </summary>
        /// <returns>Returns an observable token that is pushed when the authentication completes.</returns>
        IObservable<AuthorizationToken> Authenticate();

        /// <summary>
        /// Logout the currently logged in user.
        /// </summary>
        IObservable<string> Logout();

        void LoadSession();

        void AttemptAuthenticate();
        void CancelAttempt();

        void SetTokenAndUser(AuthorizationToken newToken);

        /// <summary>
        /// clearCache asks for a fresh read. Users are stored separately per backend environment.
        /// </summary>
        SharedLoginUsersList GetUsersFromSharedKeystore(bool clearCache, string backendEnvironment);
        void AddUserToSharedKeystore(SharedLoginUser user);
        /// <summary>
        /// Users are removed by uuid.
        /// </summary>
        void RemoveUserFromSharedKeystore(string uuid);
        void ClearSharedKeystore();
    }
}
