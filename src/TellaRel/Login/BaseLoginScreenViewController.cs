/*
 * Drives login after a token is obtained. ChangeActiveUser reads the user ID from the access
 * token, stores the token, then fetches that user's data. On success it records whether the user
 * is a stub, saves the session, shows the spinner and synchronizes profiles before completing the
 * screen. Any fetch or sync failure is reported through Error instead. LoginScreenLaunchData tells
 * a launched screen which action to start with and whether credentials must be entered again.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using TellaRel.A3;
using TellaRel.Service;
using TellaRel.UserDialogSystem;
using UnityEngine;
using UnityEngine.Networking;
using UniRx;
using VALROVIA.Backend.OAuth;
using valrovia.ViewSystem;

namespace TellaRel.Login
{
    public class LoginScreenLaunchData : ScreenLaunchData
    {
        public enum Actions
        {
            Login,
            ChooseSignupLoginOrSkip,
        }

        private bool forceEnterCredentials;
        private Actions action;

        public bool ForceEnterCredentials => forceEnterCredentials;
        public Actions Action => action;

        public LoginScreenLaunchData(Actions action, bool forceEnterCredentials)
        {
            this.action = action;
            this.forceEnterCredentials = forceEnterCredentials;
        }
    }

    public abstract class BaseLoginScreenViewController<T> : BaseLoginScreenViewController where T : View
    {
        /// <summary>
        /// Uses an `as` cast, so this is null when the screen is not a T rather than throwing.
        /// </summary>
        protected T Screen => screen as T;
    }

    public class BaseLoginScreenViewController : ScreenController
    {
        /// <summary>
        /// Empty here; subclasses that need launch behaviour override it.
        /// </summary>
        protected override void Launch(ScreenLaunchData screenLaunchData)
        {
        }

        protected void ChangeActiveUser(AuthorizationToken tokenForUserChangeRequest)
        {
            string userId = JWTTokenDecoder.ExtractUserIDFromToken(tokenForUserChangeRequest.AccessToken);
            Debug.Log($"Change Active User {userId}");
            Manager.LoginAccessController.SetTokenAndUser(tokenForUserChangeRequest);
            // AddTo(this) ties the subscription to this component, so the callbacks stop once it
            // is destroyed.
            Manager.Service.GetUserData(userId).Subscribe(OnGetUserDataComplete, OnGetUserDataError).AddTo(this);
        }

        private void OnGetUserDataError(Exception e)
        {
            // The original exception is folded into the message text, not kept as an inner
            // exception.
            Error(new Exception("Get user data failed:" + e));
        }

        protected virtual void OnGetUserDataComplete(UserData userData)
        {
            // The async work is started and not awaited; SynchronizeProfiles catches its own
            // failures and routes them to Error.
            OnGetUserDataCompleteAsync(userData).Forget();
        }

        private async UniTask OnGetUserDataCompleteAsync(UserData userData)
        {
            Manager.LoginAccessController.PreviousUserWasStubUser = userData.user.IsStub();
            Manager.Session.Data.userData = userData;
            // The session is saved before synchronizing, so the fetched user data persists even if
            // synchronization later fails.
            Manager.Session.Save();

            Manager.Spinner.SetVisible(true);
            await SynchronizeProfiles();
        }


        private async UniTask SynchronizeProfiles()
        {
            Debug.Log("SynchronizeProfiles start");
            try
            {
                // If our environment is settings to use SKU ids that do not exist for the configured game
                // code we have observed the "api-child-profile/v1/profile" endpoint return a 404 not found
                // error code. For this dues we tell the synchro method to ignore trhe error.
                await Manager.ProfileManager.Synchronize(CancellationToken.None, (p, e) =>
                {
                    // The callback returns true only for a web request that failed with status
                    // 404; every other exception type or status returns false.
                    if (e is UnityWebRequestException webRequestException)
                    {
                        if (webRequestException.ResponseCode == 404)
                        {
                            return true;
                        }
                    }
                    return false;
                });
                Debug.Log("SynchronizeProfiles complete");
                // The spinner is hidden by deactivating its GameObject, and only on this success
                // path before Complete.
                Manager.Spinner.gameObject.SetActive(false);
                Complete(null);
            }
            catch (Exception e)
            {
                // Catches everything from Synchronize, so failures reach Error rather than
                // escaping the forgotten task.
                Error(e);
            }
        }
        
        private void ShowTryAgainMessage(UserAccessException userAccessException)
        {
            Manager.UserDialogManager
                .RequestAlert
                    (Manager.LocalizeText("error_" + userAccessException.Reason.ToString()), 
                    Manager.LocalizeText("retry"))
                .Subscribe(popupResult =>
                {
                    RetryLoginAfterFailedUserCheck();
                }).AddTo(this);
        }

        /// <summary>
        /// Does nothing by default; subclasses override it to restart login.
        /// </summary>
        protected virtual void RetryLoginAfterFailedUserCheck()
        {
            
        }
    }
}
