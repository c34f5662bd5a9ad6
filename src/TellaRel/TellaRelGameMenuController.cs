/*
 * An intro-controller variant that reaches profiles from inside the game. It starts straight at
 * the parent gate. Once past it, the player goes to the game profile screen if a non-stub user is
 * logged in, and to login otherwise. After login it fetches the user's backend data, stores it in
 * the session and shared keystore, and opens the game profile. The game, apps hub and subscription
 * destinations all return to the game.
 */
using System;
using TellaRel.Service;
using UniRx;
using UnityEngine;

namespace TellaRel
{
    public class TellaRelGameMenuController : TellaRelIntroController
    {
        protected override void Start()
        {
            // Start is overridden without calling base, so only the manager lookup and the gate
            // run here.
            manager = FindObjectOfType<TellaRelManager>();
            GoToParentGate();
        }

        protected override void OnLoginComplete()
        {
            Debug.Log($"TellaRelIntroSubscriptionController.OnLoginComplete");
            manager.Service
                .GetUserData(manager.LoginAccessController.CurrentUserID)
                .Subscribe(OnBackendUserDataReturned, OnBackendUserDataRequestFail)
                .AddTo(this);
        }

        protected override void OnBackendUserDataReturned(UserData userData)
        {
            Debug.Log($"TellaRelGameMenuController.OnBackendUserDataReturned");
            if (userData == null)
            {
                // A null result throws instead of falling back, so the login flow stops here.
                throw new Exception("Get user data failed. This should no longer happen since we have stub users.");
            }
            manager.LoginAccessController.PreviousUserWasStubUser = userData.user.IsStub();

            // Store user data in manager's session
            manager.Session.Data.userData = userData;

            // Add user data to shared keystore
            manager.LoginAccessController.AddUserToSharedKeystore(userData.GetSharedLoginUserFromUserData(manager.Session.AuthorizationToken, manager.BackendSettings.BackendEnvironment.ToString()));
            loadingScreen.Complete();
            OnLoginSuccess();
        }

        void OnLoginSuccess()
        {
            GoToGameProfile();
        }

        public void GoToParentGate()
        {
            manager.Analytics.LogEvent("Reach In-game Parent Gate Screen");

            manager.GoTroughParentGate(AfterParentGate, manager.GoToGame, true);
        }
        
        private void AfterParentGate()
        {        
            // Stub users are sent to login like logged-out users, with the stub flag passed along.
            if(manager.IsUserLoggedIn && !manager.Session.Data.IsStubUser)
            {
                GoToGameProfile();
            }
            else
            {
                GoToLogin(false, manager.Session.Data.IsStubUser, false);
            }
        }

        protected override void GoToGameOrAppsHub()
        {
            manager.GoToGame();
        }

        protected override void GoToSubscription()
        {
            Debug.Log("Parent's Dialog from gameMenu didn't find access to profiles. Returning to game");
            manager.GoToGame();
        }
    }
}
