/*
 * Drives browser-based sign-in for the login screen. On launch, the launch data's action either
 * starts a login at once or shows a choice dialog. The session's access type picks which dialog is
 * shown. A chosen login or sign-up checks connectivity, builds an authorization address with query
 * parameters, writes it into the shared OAuth settings and asks the access controller to
 * authenticate. The controller's success, failure and user-info events then arrive here through
 * handlers registered at launch. Success hands the token to ChangeActiveUser, while a failure
 * cancels the attempt and shows the error. The fields forceEnterCredentials and
 * authenticationAction carry state from the start of an attempt to the way its address is built
 * and its analytics events are reported.
 */
using System;
using System.Collections.Generic;
using TellaRel.Service;
using UniRx;
using UnityEngine;
using valrovia.ViewSystem;
using VALROVIA.Backend.OAuth;

namespace TellaRel.Login
{
    public class LoginScreenViewController : BaseLoginScreenViewController<LoginScreenView>
    {

        /// <summary>
        /// Taken from the launch data and set to true by RetryLoginAfterFailedUserCheck; when true,
        /// only the login address gains a prompt=login parameter.
        /// </summary>
        private bool forceEnterCredentials;
        /// <summary>
        /// Either "Log In" or "Create Account", set at the start of each attempt and repeated in
        /// the success and error analytics events; it is null if an event arrives before any
        /// attempt.
        /// </summary>
        private string authenticationAction;
        /// <summary>
        /// Set to true when a browser attempt starts and to false on cancel, success or
        /// authentication error; OnFailedGetUserInfo leaves it unchanged.
        /// </summary>
        private bool browserIsVisible;
        private LoginScreenLaunchData loginScreenLaunchData;
        
        protected override void Launch(ScreenLaunchData screenLaunchData)
        {
            // Removing first means a relaunch of the same controller does not register each
            // handler twice, since removing a delegate that was never added has no effect.
            RemoveEventListeners();
            AddEventListeners();

            Debug.Log($"LoginScreenViewController launch  UseFullScreenBrowser:{Manager.BackendSettings.UseFullScreenBrowser()}");
            Screen.UseFullscreenBrowser = Manager.BackendSettings.UseFullScreenBrowser();
            // The cast throws InvalidCastException if any other launch data type is passed.
            loginScreenLaunchData = (LoginScreenLaunchData)screenLaunchData;
            Debug.Log("LoginScreenViewController SetupLogin,   loginScreenLaunchData.Action:" + loginScreenLaunchData.Action);
            forceEnterCredentials = loginScreenLaunchData.ForceEnterCredentials;
            ShowOptionsOrForceLogin();

        }

        /// <summary>
        /// Shared entry point for launch, cancel, retry and failed-user-check retry, so every path
        /// back to sign-in goes through the same action switch; any Action other than the two
        /// handled does nothing.
        /// </summary>
        private void ShowOptionsOrForceLogin()
        {
            switch (loginScreenLaunchData.Action)
            {
                case LoginScreenLaunchData.Actions.Login:
                    OnAttemptLoginClick();
                    break;
                case LoginScreenLaunchData.Actions.ChooseSignupLoginOrSkip:
                    ShowSignUpLoginOrSkipPopup();
                    break;
            }
        }
 
        private void ShowSignUpLoginOrSkipPopup()
        {
            // Subscription sessions get the subscriber dialog, whose Skip leads to the benefits
            // popup; all other access types get the non-subscriber dialog, whose Skip completes
            // the screen directly.
            if (Manager.Session.Data.accessType == SessionData.AccessType.Subscription)
            {
                // AddTo(this) disposes the subscription when this component's GameObject is
                // destroyed, so a result cannot arrive at a destroyed controller.
                Manager.UserDialogManager.RequestAuthenticationChoicesSubscriber()
                    .Subscribe(OnAuthenticationChoicesSubscriber)
                    .AddTo(this);
            }
            else
            {
                Manager.UserDialogManager.RequestAuthenticationChoicesNonSubscriber()
                    .Subscribe(OnAuthenticationChoicesNonSubscriber)
                    .AddTo(this);
            }
        }

        private void OnAuthenticationChoicesSubscriber(AuthenticationChoicesSubscriberDialogResult choice)
        {
            Analytics.LogEvent("Authentication Popup Choice", new Dictionary<string, object> {{ "choice:", choice }});
            switch (choice)
            {
                case AuthenticationChoicesSubscriberDialogResult.Login:
                    OnAttemptLoginClick();
                    break;
                case AuthenticationChoicesSubscriberDialogResult.Signup:
                    OnAttemptSignUpClick();
                    break;
                case AuthenticationChoicesSubscriberDialogResult.Skip:
                    // For subscribers, skipping does not complete the screen; it shows the
                    // benefits dialog, which can still lead to login or sign-up.
                    ShowSkipAuthenticationPopup();
                    break;
            }
        }
        
        private void OnAuthenticationChoicesNonSubscriber(AuthenticationChoicesNonSubscriberDialogResult choice)
        {
            Analytics.LogEvent("Authentication Popup Choice", new Dictionary<string, object> {{ "choice:", choice }});
            switch (choice)
            {
                case AuthenticationChoicesNonSubscriberDialogResult.Login:
                    OnAttemptLoginClick();
                    break;
                case AuthenticationChoicesNonSubscriberDialogResult.Signup:
                    OnAttemptSignUpClick();
                    break;
                case AuthenticationChoicesNonSubscriberDialogResult.Skip:
                    // Completing with null ends the screen without authenticating.
                    Complete(null);
                    break;
            }
        }
 
        /// <summary>
        /// Only reached from the subscriber Skip choice.
        /// </summary>
        private void ShowSkipAuthenticationPopup()
        {
            Manager.UserDialogManager.RequestAuthenticationBenefits()
                .Subscribe(OnAuthenticationBenefitsChoice)
                .AddTo(this);
        }
        
        private void OnAuthenticationBenefitsChoice(AuthenticationBenefitsDialogResult result)
        {
            Analytics.LogEvent("Authentication Benefits Popup Choice", new Dictionary<string, object>{{"choice:", result}});
            switch (result)
            {
                case AuthenticationBenefitsDialogResult.Login:
                    OnAttemptLoginClick();
                    break;
                case AuthenticationBenefitsDialogResult.SignUp:
                    OnAttemptSignUpClick();
                    break;
                case AuthenticationBenefitsDialogResult.Skip:
                    // A second Skip, made on the benefits dialog, is what finally lets a
                    // subscriber leave without signing in.
                    Complete(null);
                    break;
            }
        }
        
        /// <summary>
        /// The callback is handed to the internet gate, and the returned subscription is tied to
        /// this component's lifetime.
        /// </summary>
        private void ShowNoConnectionPopup(Action onReconnected)
        {
            Analytics.LogEvent("Authenticate No Connection Error");
            Manager.InternetGate.ShowNoConnectionPopup(onReconnected).AddTo(this);
        }

        private void OnAttemptLoginClick()
        {
            // Set before any branch so the error and success events of this attempt report the
            // right action.
            authenticationAction = "Log In";
            Analytics.LogEvent("Authenticate Popup Choice",
                new Dictionary<string, object>{{"authentication_action", authenticationAction}});
            if (Manager.IsInternetReachable)
            {
                // Unity's Invoke runs the method by name after 0.7 seconds; nameof keeps that name
                // correct if the method is renamed.
                Invoke(nameof(LaunchBrowserLogin), 0.7f);
            }
            else
            {
                // Without a connection there is no delay: the browser launch is handed to the
                // no-connection popup as its callback.
                ShowNoConnectionPopup(LaunchBrowserLogin);
            }
        }

        private void OnAttemptSignUpClick()
        {
            authenticationAction = "Create Account";
            Analytics.LogEvent("Authenticate Popup Choice",
                new Dictionary<string, object>{{"authentication_action", authenticationAction}});
            if (Manager.IsInternetReachable)
            {
                Invoke(nameof(LaunchBrowserSignUp), 0.7f);
            }
            else
            {
                ShowNoConnectionPopup(LaunchBrowserSignUp);
            }
        }

        /// <summary>
        /// Builds the login address and starts authentication. For example, with language "fr",
        /// forceEnterCredentials true and no stub user, the result is LoginEndPoint followed by
        /// "&amp;appName=N&amp;appVersion=V&amp;lang=fr&amp;prompt=login". Every parameter starts
        /// with "&amp;", so the endpoint must already contain a query string.
        /// </summary>
        private void LaunchBrowserLogin()
        {
            browserIsVisible = true;
            // Portrait is allowed and the screen state is updated before the browser opens.
            TellaRelManager.AllowPortraitOrientation();
            Screen.AttemptLogin();

            string address = Manager.BackendSettings.LoginEndPoint + "&appName=" + Manager.Settings.RalvaniaAppName + "&appVersion=" + Application.version;

            // English is the one language that adds no lang parameter; every other code is
            // appended as given.
            if (LocalizationUtility.GetApplicationLanguageCode() != "en")
            {
                address += "&lang=" + LocalizationUtility.GetApplicationLanguageCode();
            }

            if (forceEnterCredentials)
            {
                // The Contains check keeps prompt=login from appearing twice when the endpoint
                // already carries it.
                if (!address.Contains("&prompt=login"))
                {
                    address += "&prompt=login";
                }   
            }
            
            // stub user info
            if (Manager.Session.Data.IsStubUser)
            {
                // For a stub session, the current user id and the session's access token are added
                // as query parameters.
                address += $"&stubUser=true&stubUserId={Manager.Session.Data.userId}&stubUserToken={Manager.Session.AuthorizationToken.AccessToken}";
            }
            
            // The built address overwrites the shared OAuth settings' authorization endpoint.
            // AttemptAuthenticate must follow this write, and each attempt rebuilds the address
            // instead of reusing the last one.
            Manager.BackendSettings.OAuthSettings.authorizationEndpoint = address;
            Manager.LoginAccessController.AttemptAuthenticate();
        }

        /// <summary>
        /// Same steps as the login launch but starting from SignupEndPoint; forceEnterCredentials
        /// is never applied here.
        /// </summary>
        private void LaunchBrowserSignUp()
        {
            browserIsVisible = true;
            TellaRelManager.AllowPortraitOrientation();
            Screen.AttemptSignUp();

            string address = Manager.BackendSettings.SignupEndPoint + "&appName=" + Manager.Settings.RalvaniaAppName + "&appVersion=" + Application.version;

            if (LocalizationUtility.GetApplicationLanguageCode() != "en")
            {
                address += "&lang=" + LocalizationUtility.GetApplicationLanguageCode();
            }
            
            // stub user info
            if (Manager.Session.Data.IsStubUser)
            {
                address += $"&stubUser=true&stubUserId={Manager.Session.Data.userId}&stubUserToken={Manager.Session.AuthorizationToken.AccessToken}";
            }
            
            Manager.BackendSettings.OAuthSettings.authorizationEndpoint = address;
            Manager.LoginAccessController.AttemptAuthenticate();
        }

        /// <summary>
        /// Cancels the running attempt, then goes back to the launch action, which either reopens
        /// the choice dialog or restarts a login.
        /// </summary>
        private void OnCancelLoginClick()
        {
            browserIsVisible = false;
            Manager.LoginAccessController.CancelAttempt();
            ShowOptionsOrForceLogin();
        }

        private void OnRetryLoginClick()
        {
            ShowOptionsOrForceLogin();
        }

        /// <summary>
        /// Reports the action of this attempt with source "Browser", updates the screen, then hands
        /// the token to ChangeActiveUser.
        /// </summary>
        private void OnSuccessfulAuthentication(AuthorizationToken newToken)
        {
            browserIsVisible = false;
            
            Analytics.LogEvent("Authenticate",
                new Dictionary<string, object>{
                    {"authentication_action", authenticationAction},
                    {"authentication_source", "Browser"}
                } );

            Screen.OnSuccessfulAuthentication();
            Debug.Log("LoginScreenViewController OnSuccessfulAuthentication");
            
            ChangeActiveUser(newToken);
        }
        
        /// <summary>
        /// The attempt is cancelled before the error is shown, so a retry starts from a clean
        /// controller state.
        /// </summary>
        private void OnAuthenticationError(string message)
        {
            Debug.LogException(new Exception("OnAuthenticationError:" + message));
            Manager.LoginAccessController.CancelAttempt();
            browserIsVisible = false;

            Analytics.LogEvent("Authenticate Error",
                new Dictionary<string, object>{
                    {"authentication_action", authenticationAction},
                } );
            
            Screen.ShowError(message);
        }

        /// <summary>
        /// Cancels the attempt like the authentication error handler does, but leaves
        /// browserIsVisible unchanged.
        /// </summary>
        private void OnFailedGetUserInfo(string message)
        {
            Debug.LogException(new Exception("OnFailedGetUserInfo:" + message));
            Manager.LoginAccessController.CancelAttempt();
            
            Analytics.LogEvent("Authenticate FailedGetUserInfo Error",
                new Dictionary<string, object>{
                    {"authentication_action", authenticationAction},
                } );
            
            Screen.ShowError(message);
        }

        /// <summary>
        /// Called back by the base class; forcing credentials means the next login address includes
        /// prompt=login. If the action is ChooseSignupLoginOrSkip, the choice dialog appears again
        /// first.
        /// </summary>
        protected override void RetryLoginAfterFailedUserCheck()
        {
            // Retry 
            forceEnterCredentials = true;
            ShowOptionsOrForceLogin();
        }

        protected override void OnGetUserDataComplete(UserData userData)
        {
            // The user is stored in the shared keystore before the base class continues its
            // completion.
            AddUserToSharedKeystore(userData);
            base.OnGetUserDataComplete(userData);
        }

        private void AddUserToSharedKeystore(UserData userData)
        {
            // Runs only when shared login is enabled; the entry is built from the session token
            // and the backend environment name.
            if (Manager.Settings.SharedLogInEnabled)
            {
                Manager.LoginAccessController.AddUserToSharedKeystore(userData.GetSharedLoginUserFromUserData(Manager.Session.Data.token, Manager.BackendSettings.BackendEnvironment.ToString()));
            }
        }

        private void AddEventListeners()
        {
            Manager.LoginAccessController.OnSuccessfulAuthentication += OnSuccessfulAuthentication;
            Manager.LoginAccessController.OnFailedAuthentication += OnAuthenticationError;
            Manager.LoginAccessController.OnFailedGetUserInfo += OnFailedGetUserInfo;

            Screen.OnAttemptLoginClick += OnAttemptLoginClick;
            Screen.OnAttemptSignUpClick += OnAttemptSignUpClick;
            Screen.OnCancelLoginClick += OnCancelLoginClick;
            Screen.OnRetryLoginClick += OnRetryLoginClick;
        }

        private void RemoveEventListeners()
        {
            // Manager and its access controller are checked for null because this also runs from
            // OnDestroy and at the start of Launch; Screen is not checked.
            if (Manager != null && Manager.LoginAccessController != null)
            {
                Manager.LoginAccessController.OnSuccessfulAuthentication -= OnSuccessfulAuthentication;
                Manager.LoginAccessController.OnFailedAuthentication -= OnAuthenticationError;
                Manager.LoginAccessController.OnFailedGetUserInfo -= OnFailedGetUserInfo;
            }

            Screen.OnAttemptLoginClick -= OnAttemptLoginClick;
            Screen.OnAttemptSignUpClick -= OnAttemptSignUpClick;
            Screen.OnCancelLoginClick -= OnCancelLoginClick;
            Screen.OnRetryLoginClick -= OnRetryLoginClick;
        }
        
        /// <summary>
        /// Unsubscribing stops the access controller and the screen from holding delegates to this
        /// destroyed controller.
        /// </summary>
        private void OnDestroy()
        {
            RemoveEventListeners();
            
        }
    }
}
