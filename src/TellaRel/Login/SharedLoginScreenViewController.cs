/*
 * Offers accounts from a shared keystore one at a time so the user can sign in with one of them.
 * Launch loads the accounts for the current backend environment and completes at once with null if
 * there are none. Otherwise it walks the list from the start, showing the first account whose uuid
 * is not yet in usedUpUserIDs. Skipping moves on to the next account. Continuing exchanges the
 * shown account's id token and device secret for an access token, which ChangeActiveUser then
 * uses. A failed exchange removes that account from the keystore and completes after an alert. A
 * failed user check skips to the next account.
 */
using System;
using System.Collections.Generic;
using TellaRel.UserDialogSystem;
using UniRx;
using UnityEngine;
using valrovia.ViewSystem;
using VALROVIA.Backend.OAuth;

namespace TellaRel.Login
{
    public class SharedLoginScreenViewController : BaseLoginScreenViewController<SharedLoginScreenView>
    {
        /// <summary>
        /// Position in sharedUsers; after GetNextUser it points at the shown account.
        /// </summary>
        private int userIndex;
        private SharedLoginUsersList sharedUsersList;

        private List<SharedLoginUser> sharedUsers;

        /// <summary>
        /// Only ever added to and never cleared, so accounts offered during an earlier launch of
        /// this instance stay excluded.
        /// </summary>
        private List<string> usedUpUserIDs = new List<string>();
        
        private SharedLoginUser selectedUser;

        /// <summary>
        /// Reset to false on each launch and set to true only when every account has been shown or
        /// skipped; an empty keystore and a failed exchange both complete with it still false.
        /// </summary>
        private bool sharedAuthenticationCompleteWithoutLoggingIn;

        public bool SharedAuthenticationCompleteWithoutLoggingIn => sharedAuthenticationCompleteWithoutLoggingIn;

        protected override void Launch(ScreenLaunchData screenLaunchData)
        {
            sharedAuthenticationCompleteWithoutLoggingIn = false;
            
            RemoveEventListeners();
            AddEventListeners();

            var launchData = (SharedLoginScreenLaunchData) screenLaunchData;
            sharedUsersList = Manager.LoginAccessController
                .GetUsersFromSharedKeystore(launchData.ClearCache, Manager.BackendSettings.BackendEnvironment.ToString());

            // With no accounts, the screen completes without showing anything.
            if (sharedUsersList == null || sharedUsersList.Count == 0)
            {
                Debug.Log("SharedLoginScreenViewController found no shared users");
                Complete(null);
                return;
            }

            // A copy made with new List, so sharedUsers is a separate list object from
            // sharedUsersList.users.
            sharedUsers = new List<SharedLoginUser>(sharedUsersList.users);
            // Each launch walks the fresh list from its start; accounts already offered are
            // still skipped.
            userIndex = 0;

            Analytics.LogEvent("Reach Shared Login");
            ShowNextUserIfAvailable();
        }

        private void OnDontUseAccountClick()
        {
            Analytics.LogEvent("Shared Authentication Skip Account");
            SkipCurrentUserAndTryNext();
        }

        private void ShowNextUserIfAvailable()
        {
            selectedUser = GetNextUser();

            if (selectedUser != null)
            {
                Screen.SetUser(selectedUser.username);
                // The uuid is recorded as soon as the account is shown, so it is never shown
                // again, even after skipping or relaunching.
                usedUpUserIDs.Add(selectedUser.uuid);
            }
            else
            {
                Debug.Log("ShowNextUserIfAvailable no more available users to display");
                sharedAuthenticationCompleteWithoutLoggingIn = true;
                Analytics.LogEvent("Shared Authentication Complete Without Logging In");
                Complete(null);
            }
        }

        /// <summary>
        /// Example: with users [A, B, C] and A already used, index 0 holds A and is skipped, so B
        /// is returned while the index stays at 1. Once the index passes the end, null is returned
        /// and the screen completes.
        /// </summary>
        private SharedLoginUser GetNextUser()
        {
            while (userIndex < sharedUsers.Count)
            {
                if (!usedUpUserIDs.Contains(sharedUsers[userIndex].uuid))
                {
                    return sharedUsers[userIndex];
                }
                userIndex++;
            }
            return null;
        }

        private void SkipCurrentUserAndTryNext()
        {
            // Example: with B shown at index 1, skipping moves to index 2, and C is shown if
            // unused. B is already in usedUpUserIDs, so the increment only saves rechecking it.
            userIndex++; //skip this one for now, try to move to next
            ShowNextUserIfAvailable();
        }

        private void OnContinueClick()
        {
            Analytics.LogEvent("Shared Authentication Continue");
            
            // Buttons are disabled while the exchange runs, so a second Continue cannot start
            // another exchange.
            Screen.ShowSpinnerAndDisableButtons();

            // Uses the shown account's id token and device secret with the mobile OAuth client id;
            // the subscription is disposed when this component is destroyed.
            Manager.Service.SharedLoginTokenExchange(
                    selectedUser.oauth.id_token,
                    selectedUser.oauth.device_secret, 
                    Manager.Settings.OauthClientIdMobile
                ).Subscribe(HandleSuccessfulAuthentication, HandleFailedAuthentication)
                .AddTo(this);
        }
        
        private void HandleSuccessfulAuthentication(AuthorizationToken newToken)
        {
            Debug.Log("SharedLoginScreenViewController Successful Authentication");

            Analytics.LogEvent("Authenticate",
                new Dictionary<string, object>{
                    {"authentication_action", "Log In"},
                    {"authentication_source", "Shared Log In"}
                } );
            
            // Tokens without an issue time are stamped with the local current time before being
            // used.
            if (newToken.IssuedAtIsNull())
            {
                newToken.IssuedAt = DateTime.Now;
            }
            
            ChangeActiveUser(newToken);
        }
        
        /// <summary>
        /// Moves on to the next unused account; the rejected one is already in usedUpUserIDs.
        /// </summary>
        protected override void RetryLoginAfterFailedUserCheck()
        {
            // Retry with next credentials
            SkipCurrentUserAndTryNext();
        }

        /// <summary>
        /// The failing account is removed from the keystore. Whatever the alert returns, the screen
        /// then completes with null and the completion flag stays false.
        /// </summary>
        private void HandleFailedAuthentication(Exception e)
        {
            Debug.LogException(e);
            Manager.LoginAccessController.RemoveUserFromSharedKeystore(selectedUser.uuid);
            Manager.UserDialogManager.RequestAlert(Manager.LocalizeText("shared_login_failed"),
                    Manager.LocalizeText("change_user_continue"))
                .Subscribe(popupResult =>
                {
                    Complete(null);

                })
                .AddTo(this);
        }
        
        private void AddEventListeners()
        {
            // Only screen events are wired here; the exchange result arrives through the
            // subscription made in OnContinueClick.
            Screen.OnDontUseAccountClick += OnDontUseAccountClick;
            Screen.OnContinueClick += OnContinueClick;
        }
        
        private void RemoveEventListeners()
        {
            Screen.OnDontUseAccountClick -= OnDontUseAccountClick;
            Screen.OnContinueClick -= OnContinueClick;
        }
        
        private void OnDestroy()
        {
            RemoveEventListeners();
        }
    }
}
