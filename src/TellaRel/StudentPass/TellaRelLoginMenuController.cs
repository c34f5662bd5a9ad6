/*
 * Controls the login scene. It reads its options from static fields and runs the base class login
 * flow. When the base reports completion, it fetches the user's data from the service. On success
 * it stores the data in the session, records whether the user is a stub, adds the account to the
 * shared keystore, finishes the loading screen and calls OnLoginSuccess. On failure it finishes
 * the loading screen and calls OnLoginFailed.
 */
using Cysharp.Threading.Tasks;
using TalreLin.Analytics;
using TellaRel.Analytics;
using TellaRel.Login;
using TellaRel.Service;
using TellaRel.UserDialogSystem;
using Ralvania.Profiles.Session;
using System;
using UniRx;
using UnityEngine;
using UnityEngine.UI;

namespace TellaRel.StudentPass
{
    public class TellaRelLoginMenuController : TellaRelIntroController
    {
        /// <summary>
        /// These three flags are read once in Start and passed to GoToLogin in this order, so
        /// callers set them before the scene starts.
        /// </summary>
        public static bool NoSignupOrSkip = false;
        public static bool ForceEnterCredentials = false;
        public static bool SkipSharedLogin = false;

        /// <summary>
        /// Both are invoked without a null check, so each must be assigned before a login attempt
        /// can finish.
        /// </summary>
        public static Action OnLoginSuccess;
        public static Action OnLoginFailed;

        protected override void Start()
        {
            Debug.Log(nameof(TellaRelLoginMenuController) + " loaded");

            // The manager is found in the loaded scenes; a missing manager is reported only in the
            // editor.
            manager = FindObjectOfType<TellaRelManager>();

            if (Application.isEditor && manager == null)
            {
                Debug.LogError("you are probably trying to run the TellaRelGameMenu scene directly, which won't work. Run the TellaRelIntro scene and get to the game to test this scene");
            }

            GoToLogin(NoSignupOrSkip, ForceEnterCredentials, SkipSharedLogin);
        }

        protected override void OnLoginComplete()
        {
            Debug.Log(nameof(TellaRelLoginMenuController) + ".OnLoginComplete");

            // AddTo ties the request to this controller's lifetime.
            manager.Service.GetUserData(manager.LoginAccessController.CurrentUserID).Subscribe(OnBackendUserDataReturned, OnBackendUserDataRequestFail).AddTo(this);
        }

        protected override void OnBackendUserDataReturned(UserData userData)
        {
            Debug.Log(nameof(TellaRelLoginMenuController) + "." + nameof(OnBackendUserDataReturned));

            if (userData == null)
            {
                // Note: this should not be possible anymore, since we can create "Stub" users
                throw new Exception("Get user data failed. This should no longer happen since we have stub users.");
            }

            // Recorded before the fetched data replaces the session's user data.
            manager.LoginAccessController.PreviousUserWasStubUser = userData.user.IsStub();

            manager.Session.Data.userData = userData;

            // Builds the shared-login entry from the fetched data, the session's authorization
            // token and the backend environment name. StudentPassController later looks up
            // accounts by id among these entries.
            manager.LoginAccessController.AddUserToSharedKeystore(userData.GetSharedLoginUserFromUserData(manager.Session.AuthorizationToken, manager.BackendSettings.BackendEnvironment.ToString()));

            loadingScreen.Complete();

            OnLoginSuccess();
        }

        protected override void OnBackendUserDataRequestFail(Exception exception)
        {
            loadingScreen.Complete();

            OnLoginFailed();
        }
    }
}
