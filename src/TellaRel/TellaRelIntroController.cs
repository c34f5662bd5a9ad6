/*
 * Runs the start-up sequence that decides which screen a player sees first. After a short delay it
 * loads the TellaRel localization table and refreshes an expired login session if needed. It then
 * walks through login state, connectivity, a saved user id and the shared keystore to pick a path.
 * Most paths meet in CheckHasAccess, which fetches backend user data for a logged-in user, or
 * loads or creates a stub user and then calls itself again. Access comes from a backend
 * subscription or student pass, then local subscription and one-time-purchase receipts, and a user
 * with none ends on free play, the subscription screen or a forced login. Screens are observables
 * whose completions chain to the next step, and all steps read and save session state through the
 * shared TellaRelManager found at Start.
 */
using TalreLin.Views.Spinners;
using Ralvania.CloudStorage;
using TellaRel.DeepLink;
using TellaRel.Login;
using TellaRel.StudentPass;
using TellaRel.Subscription;
using TellaRel.UserDialogSystem;
using Ralvania.Profiles;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UniRx;
using Cysharp.Threading.Tasks;
using TellaRel.Service;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;
using VALROVIA.Backend.OAuth;
using TalreLin.Analytics;

namespace TellaRel
{
    /// <summary>
    /// Intro-scene component. Subclasses can override Start and the protected virtual completion
    /// handlers to change where login, subscription and no-access outcomes lead.
    /// </summary>
    public class TellaRelIntroController : MonoBehaviour
    {
        /// <summary>
        /// Launched at Start and again after a shared login. Complete is called on it before most
        /// other screens or the game are shown.
        /// </summary>
        [SerializeField] protected ScreenController loadingScreen = null;
        [SerializeField] protected ScreenController loginScreen = null;
        /// <summary>
        /// Typed as the shared-login controller rather than a plain ScreenController because
        /// OnSharedLoginComplete reads its SharedAuthenticationCompleteWithoutLoggingIn flag.
        /// </summary>
        [SerializeField] protected SharedLoginScreenViewController sharedLoginScreen = null;
        [SerializeField] protected ScreenController gameProfileScreen = null;
        [SerializeField] protected ScreenController subscriptionScreen = null;
        
        /// <summary>
        /// Assigned only in Start. Every later step reads settings, session and controllers through
        /// it, so none of them may run before Start.
        /// </summary>
        protected TellaRelManager manager;

        #region Start Flow
        /// <summary>
        /// The loading screen's completion is not observed here; it is closed later through
        /// Complete. The localization load is deferred by 1.5 seconds with Invoke.
        /// </summary>
        protected virtual void Start()
        {
            manager = FindObjectOfType<TellaRelManager>();
            loadingScreen.Launch(manager).Subscribe().AddTo(this);
            Invoke(nameof(LoadLocalizationTable), 1.5f);
        }

        private void LoadLocalizationTable()
        {
            // Turning the coroutine into an observable means OnLocalizationInitialized runs only
            // after the table has been stored on the manager.
            LoadLocalizationTableCoroutine().ToObservable().Subscribe(_ => OnLocalizationInitialized()).AddTo(this);
        }

        private IEnumerator LoadLocalizationTableCoroutine()
        {
            // The table is requested only after the localization settings finish initializing.
            yield return LocalizationSettings.InitializationOperation;

            var loadTableOperation = LocalizationSettings.StringDatabase.GetTableAsync("TellaRel");
            yield return loadTableOperation;

            // This assignment is the last step before the rest of the start-up flow begins.
            manager.LocalizationTable = loadTableOperation.Result;
        }

        private void OnLocalizationInitialized()
        {
            CheckIfSessionNeedsRefreshing();
        }

        /// <summary>
        /// Only a logged-in user whose session has expired gets a refresh. Every other case goes
        /// straight to DetermineFirstScreen.
        /// </summary>
        private void CheckIfSessionNeedsRefreshing()
        {
            if (manager.LoginAccessController != null)
            {
                Debug.Log($"CheckIfSessionNeedsRefreshing  LoggedInAndSessionValid:{manager.LoginAccessController.LoggedInAndSessionValid()}  IsSessionExpired:{manager.LoginAccessController.SessionExpired}   CurrentUserID is null:{string.IsNullOrEmpty(manager.LoginAccessController.CurrentUserID)}");
            }
            else 
            {
                Debug.LogError($"CheckIfSessionNeedsRefreshing manager.LoginAccessController is null");
            }
            
            if(SessionExpired())
            {
                Debug.Log("Session needs refreshing");
                if (manager.IsInternetReachable)
                {
                    RefreshExpiredSession();
                }
                else
                {
                    // When offline, RefreshExpiredSession is handed to the no-connection popup as
                    // its action instead of being called now.
                    manager.InternetGate.ShowNoConnectionPopup(RefreshExpiredSession).AddTo(this);
                }
            }
            else
            {
                Debug.Log("No previous session to refresh");
                DetermineFirstScreen();
            }
        }

        /// <summary>
        /// Both flags must hold, so a logged-out user never counts as expired. For example,
        /// LoggedIn false with SessionExpired true returns false.
        /// DetermineNextScreenForUserWithoutAccess also uses this check.
        /// </summary>
        private bool SessionExpired()
        {
            Debug.Log($"SessionExpired:{manager.LoginAccessController.LoggedIn && manager.LoginAccessController.SessionExpired}" + $"   --LoggedIn:{manager.LoginAccessController.LoggedIn}" + $"  --SessionExpired:{manager.LoginAccessController.SessionExpired}");
            return manager.LoginAccessController.LoggedIn && manager.LoginAccessController.SessionExpired;
        }

        private void RefreshExpiredSession()
        {
            Debug.Log("RefreshExpiredSession");
            // Success and failure both continue to DetermineFirstScreen, so a failed refresh never
            // halts start-up. The branch chosen there then depends on IsUserLoggedIn after the
            // attempt.
            manager.LoginAccessController.RefreshSession()
                .Subscribe(OnRefreshExpiredSessionSuccess, OnRefreshExpiredSessionError)
                .AddTo(this);
        }

        private void OnRefreshExpiredSessionSuccess(AuthorizationToken token)
        {
            Debug.Log("OnRefreshExpiredSessionSuccess");
            DetermineFirstScreen();
        }

        private void OnRefreshExpiredSessionError(Exception e)
        {
            Debug.Log($"OnRefreshExpiredSessionError:{e}");
            DetermineFirstScreen();
        }

        /// <summary>
        /// Checks six numbered cases in this order: logged in, offline, a saved userId without a
        /// session, then shared keystore or a plain access check. Deep-link parsing runs first so
        /// the StudentPass pending flags are already set when the access check reads them.
        /// </summary>
        private void DetermineFirstScreen()
        {
            InstallDeepLinkListeners();
            if (manager.Settings.SharedLogInEnabled)
            {
                // With shared login on, a delete-data launch parameter clears the shared keystore
                // and asks the app to quit before any screen is chosen.
                CheckLaunchParametersToDeleteData();
            }

            Debug.Log($"{"DetermineFirstScreen"} manager.IsUserLoggedIn: {manager.IsUserLoggedIn}");
            Debug.Log($"{"DetermineFirstScreen"} manager.Session.Data.accessType: {manager.Session.Data.accessType}");

            if (manager.IsUserLoggedIn)
            {
                //1. we are logged in and session valid ===> proceed to backend subscription check
                manager.Analytics.LogEvent("Authenticate User Through Session");
                Debug.Log("DetermineFirstScreen case 1, valid session");

                // A stub user under shared login is re-authenticated from the keystore entry that
                // matches CurrentUserID, not from the current session.
                if (manager.Session.Data.IsStubUser && manager.Settings.SharedLogInEnabled)
                {
                    // Keystore entries are read for the current backend environment name, passed
                    // as a string.
                    SharedLoginUsersList sharedLoginUsers = manager.LoginAccessController.GetUsersFromSharedKeystore(true, manager.BackendSettings.BackendEnvironment.ToString());
                    if (sharedLoginUsers.users.Length > 0)
                    {
                        // The result is null when the keystore holds users but none with the
                        // current user's uuid.
                        SharedLoginUser stubUser = sharedLoginUsers.users.FirstOrDefault(x => x.uuid == manager.LoginAccessController.CurrentUserID);
                        if (stubUser != null)
                        {
                            LoginWithStubUserFromSharedLogin(stubUser).Forget();
                        }
                        else // previous logged in user is no longer in session 
                        {
                            loadingScreen.Complete();
                            // false is passed as showCloseButton.
                            GoTroughParentGate(GoToSharedLoginWithoutGoingToWebLogin, false);                                    
                        }
                    }
                    else // could not find any user saved in session 
                    {
                        CheckHasAccess();                        
                    }
                }
                else // user is logged in and session is valid, we check backend for access
                { 
                    CheckHasAccess();
                }
            } 
            else if(!manager.IsInternetReachable) //no connection check local receipt
            {
                loadingScreen.Complete();
                // The flag comes from the last online check. A backend subscription, a student
                // pass or a local subscription receipt sets it true. The one-time-purchase check
                // sets it to its own result.
                if (manager.Session.Data.hadAccessToGameLastTimeOnline)
                {
                    Debug.Log($"DetermineFirstScreen case 2, offline but had access");
                    manager.TriggerSkipToGameEvent("Start-up screen", "Lack of connectivity");
                    GoToGameDueToLackOfConnectivity();
                }
                else
                {
                    Debug.Log($"DetermineFirstScreen case 3, force connecting to internet to check for receipts");
                    // Offline with no past access: CheckHasAccess becomes the popup's action, so
                    // the access check starts from the popup.
                    manager.InternetGate.ShowNoConnectionPopup(CheckHasAccess).AddTo(this);
                }
            }
            else if (!string.IsNullOrEmpty(manager.Session.Data.userId))
            {
                //user was logged in, no session, but has a userId saved, force user to log in again                                    
                loadingScreen.Complete();
                Debug.Log($"DetermineFirstScreen case 4, Force Log in for user who was previously logged in");
                // A stored userId without a valid session leads to login behind the parent gate,
                // with the sign-up and skip options suppressed.
                ForceLogIn();
            } 
            else
            {
                Debug.Log($"{"DetermineFirstScreen"} case pre 5-6: {"SharedLogInEnabled"} {manager.Settings.SharedLogInEnabled}, {"sessionCount"} {manager.Session.Data.sessionCount}, {"BackendEnvironment"} {manager.BackendSettings.BackendEnvironment.ToString()}, {"GetUsersFromSharedKeystore"}: {JsonUtility.ToJson(manager.LoginAccessController.GetUsersFromSharedKeystore(true, manager.BackendSettings.BackendEnvironment.ToString()))}");
                
                // Case 5 needs all three conditions: shared login enabled, sessionCount 0, and at
                // least one user in the keystore. For example, sessionCount 1 with keystore users
                // falls through to case 6.
                if (manager.Settings.SharedLogInEnabled && manager.Session.Data.sessionCount == 0 &&
                    manager.LoginAccessController.GetUsersFromSharedKeystore(true, manager.BackendSettings.BackendEnvironment.ToString()).users.Length > 0)
                {
                    //at least another game exists with the same login, take user record with user keystore before going to web login
                    Debug.Log($"DetermineFirstScreen case 5, GoToSharedLogin AfterParentGate");
                    loadingScreen.Complete();
                    GoTroughParentGate(GoToSharedLoginWithoutGoingToWebLogin, false);
                }
                else
                {
                    Debug.Log($"DetermineFirstScreen case 6, CheckHasAccess");
                    //6. log in option (either partially or fully anonymous OR fully authenticated. ignore credentials if we had them)
                    CheckHasAccess();
                }
            }
        }

        #endregion

        /// <summary>
        /// Enroll links take precedence. The launch-link parse runs only when the URL does not
        /// parse as an enroll link.
        /// </summary>
        private void InstallDeepLinkListeners()
        {
            manager.DeepLinkManager.HandleLaunchUrl();

            // Account for StudentPass deep link launch (open from Mail)
            string launchDeepLink = Application.absoluteURL;
            if (!manager.StudentPassController.TryParseStudentPassEnrollDeepLink(launchDeepLink))
            {
                manager.StudentPassController.TryParseStudentPassLaunchDeepLink(launchDeepLink);
            }
        }

        /// <summary>
        /// Passes the manager's gate this controller's fallback: if the gate closes without age
        /// verification, OnParentGateClosedWithoutVerifyingAge sends the player to the game and
        /// actionOnAgeVerified does not run.
        /// </summary>
        protected void GoTroughParentGate(Action actionOnAgeVerified, bool showCloseButton)
        {
            manager.GoTroughParentGate(actionOnAgeVerified, OnParentGateClosedWithoutVerifyingAge, showCloseButton);
        }

        protected void OnParentGateClosedWithoutVerifyingAge()
        {
            Debug.Log("Parent's Dialog from intro closed without verifying Age");
            manager.GoToGame();
        }

        /// <summary>
        /// Completion goes to OnSharedLoginWithoutGoingToWebLoginComplete, which rechecks access.
        /// Any screen error sends the player to the game.
        /// </summary>
        private void GoToSharedLoginWithoutGoingToWebLogin()
        {
            loadingScreen.Complete();
            SharedLoginScreenLaunchData launchData = new SharedLoginScreenLaunchData(false);
            sharedLoginScreen.Launch(manager, launchData).Subscribe(OnSharedLoginWithoutGoingToWebLoginComplete,
                (Exception exception) => { GoToGameDueToSharedLoginError(); }).AddTo(this);
        }

        /// <summary>
        /// check first, should we check backend or just send user to game because they still have a local receipt.
        /// </summary>
        private void CheckHasAccess()
        {
            Debug.Log("CheckHasAccess");
            // Logged-in users get backend user data. Otherwise a stub user is loaded or created
            // once internet is reachable. Both stub paths end by calling CheckHasAccess again,
            // this time logged in, so the loop ends on the backend branch.
            if (manager.IsUserLoggedIn)
            {
                manager.Service.GetUserData(manager.LoginAccessController.CurrentUserID)
                    .Subscribe(OnBackendUserDataReturned, OnBackendUserDataRequestFail)
                    .AddTo(this);
            }
            else
            {
                manager.InternetGate.EnsureInternetReachable(LoadOrCreateStubUser);
            }
        }

        private void LoadOrCreateStubUser()
        {
            try
            {
                // Reads the keystore with false as the first argument and takes the first stub
                // user when several exist.
                SharedLoginUser stubUser = manager.LoginAccessController.GetUsersFromSharedKeystore(false, manager.BackendSettings.BackendEnvironment.ToString()).stubUsers.FirstOrDefault();
                if (stubUser == null)
                {
                    Debug.Log("No stub users found in shared login. We create a new one instead.");
                    // Forget starts the async method without awaiting it; failures inside it lead
                    // to the retry alert.
                    CreateStubUser().Forget();
                }
                else
                {
                    Debug.Log("Stub user found in shared login. Try login with the shared stub user.");
                    LoginWithStubUserFromSharedLogin(stubUser).Forget();
                }
            }
            catch (Exception e)
            {
                throw e;
            }
          
        }
        
        /// <summary>
        /// Exchanges the stored stub user's id token and device secret, using the mobile OAuth
        /// client id, for a new token. It then stores the token and user and re-enters
        /// CheckHasAccess. Failures go to a dialog whose action reruns this same exchange.
        /// </summary>
        private async UniTask LoginWithStubUserFromSharedLogin(SharedLoginUser stubUser)
        {
            // A failed exchange arrives in the error callback after Subscribe has returned, so it
            // is shown there as well as in the catch below.
            void OnFailed(Exception e)
            {
                Debug.LogException(e);
                DisplayErrorDialogAndRetry(manager.LocalizeText("generic_error_unexpected_title"),
                    manager.LocalizeText("generic_error_unexpected_message") + "\n[LoginWithStubUserFromSharedLogin]", 
                    () => LoginWithStubUserFromSharedLogin(stubUser).Forget());
            }

            try
            {
                manager.Service.SharedLoginTokenExchange(stubUser.oauth.id_token,
                        stubUser.oauth.device_secret, manager.Settings.OauthClientIdMobile)
                    .Subscribe((AuthorizationToken newToken) =>
                    {
                        // Refresh is called with the token itself before SetTokenAndUser, the same
                        // order OnStubUserCreated uses.
                        newToken.Refresh(newToken);
                        manager.LoginAccessController.SetTokenAndUser(newToken);      
                        CheckHasAccess();                        
                        
                    }, (Exception e) => OnFailed(new Exception("SharedLoginTokenExchange failed:" + e))).AddTo(this);
            }
            catch (Exception e)
            {
                OnFailed(e);
            }
        }

        /// <summary>
        /// Awaits creation of a stub user on the backend. Any failure is turned into a message and
        /// an alert whose retry reruns this whole method.
        /// </summary>
        private async UniTask CreateStubUser()
        {
            Debug.Log("CreateStubUser");
            AuthorizationToken token = null;
            try
            {
                // OnStubUserCreated is inside the try, so an exception thrown while storing the
                // token or during the follow-up access check also reaches the retry alert.
                token = await manager.Service.CreateStubUser();
                OnStubUserCreated(token);
            }
            catch (Exception error)
            {
                // The message is the generic text plus the tag, extended below when the error is a
                // web request exception. For example: generic text, then "   [StubUser] Error #"
                // and the backend error code.
                string errorMessage = manager.LocalizeText("generic_error_unexpected_message") + "   [StubUser] ";
                if (error is Cysharp.Threading.Tasks.UnityWebRequestException unityWebRequestException)
                {
                    try 
                    {
                        // When the response body is not parseable JSON this throws and the catch
                        // below ignores it, leaving only the generic text and tag.
                        var backendException = JsonConvert.DeserializeObject<RalvaniaBackendException>(unityWebRequestException.Text);
                        if(backendException != null)
                        {
                            errorMessage += "Error #" + backendException.errorCode;
                        }
                        else
                        {
                            errorMessage += unityWebRequestException.Message;
                        }
                    }
                    catch(Exception)
                    {
                        // Cannot decipher unityWebRequestException, this can happen and is fine. 
                        // It can be a networking issue that cannot send a backendException for example per backend team.
                    }
                }

                ShowGenericErrorAlertWithRetry(errorMessage, () => CreateStubUser().Forget());
            }         
        }

        /// <summary>
        /// The alert offers only a retry button, and any value it emits runs onRetry.
        /// </summary>
        private void ShowGenericErrorAlertWithRetry(string errorMessage, Action onRetry)
        {
            manager.UserDialogManager.RequestAlert(manager.LocalizeText("generic_error_unexpected_title"), errorMessage, manager.LocalizeText("retry"))
                .Subscribe(_ => onRetry());
        }

        private void OnStubUserCreated(AuthorizationToken token)
        {
            token.Refresh(token);
            manager.LoginAccessController.SetTokenAndUser(token);
            Debug.Log($"New stub user created.");
            CheckHasAccess();
        }

        /// <summary>
        /// Before any routing, records whether the user is a stub, stores the data in the session
        /// and writes the user into the shared keystore.
        /// </summary>
        protected virtual void OnBackendUserDataReturned(UserData userData)
        {
            Debug.Log("OnBackendUserDataReturned");

            if (userData == null)
            {
                // A null result ends the flow with an exception instead of choosing a screen.
                throw new Exception("Get user data failed. This should no longer happen since we have stub users.");
            }

            manager.LoginAccessController.PreviousUserWasStubUser = userData.user.IsStub();
            manager.Session.Data.userData = userData;
            // The keystore entry combines the user data, the session's current token and the
            // backend environment name. DetermineFirstScreen's stub lookup and
            // LoadOrCreateStubUser read entries from this keystore.
            manager.LoginAccessController.AddUserToSharedKeystore(userData.GetSharedLoginUserFromUserData(manager.Session.AuthorizationToken, manager.BackendSettings.BackendEnvironment.ToString()));

            // The different-user choice restarts the whole access check rather than reusing this
            // userData.
            if (manager.StudentPassController.LaunchIsPending)
            {
                // If StudentPassController was launched with launch parameter, then check the associated userID with the backend user
                manager.StudentPassController.ConfirmStudentPassUserIsSignedIn(
                    onProceedWithCurrentUser: () => VerifyAccessToFeature(userData),
                    onProceedAsDifferentUser: CheckHasAccess
                );
            }
            else
            {
                VerifyAccessToFeature(userData);
            }
        }

        /// <summary>
        /// A pending StudentPass redemption takes priority and hands control to the
        /// StudentPassController. Otherwise feature access is confirmed by an active subscription
        /// first, then a valid StudentPass coupon. Feature access with neither, or no feature
        /// access at all, falls back to local receipts.
        /// </summary>
        private void VerifyAccessToFeature(UserData userData)
        {
            if (manager.StudentPassController.RedeemingIsPending)
            {
                manager.StudentPassController.OnStudentPassEnrollDeepLinkMatched();
            }
            else if (userData.HasAccessToFeature(manager.Settings.FeatureName))
            {
                // User has a valid subscription
                loadingScreen.Complete();
                Debug.Log("OnBackendUserDataReturned access to feature found. Check if is still valid");
                UserSubscription subscription = userData.GetActiveSubscription();
                StudentPassFeatureCoupon studentPassCoupon = userData.GetValidStudentPassFeatureCoupon();
                if (subscription != null) {
                    Debug.Log("OnBackendUserDataReturned Has Valid Subscription");
                    manager.Session.Data.accessType = SessionData.AccessType.Subscription;
                    manager.Session.Data.hadAccessToGameLastTimeOnline = true;
                    // Saved before leaving, so the offline branch of DetermineFirstScreen can rely
                    // on hadAccessToGameLastTimeOnline at the next launch.
                    manager.Session.Save();
                    GoToGame();
                } else if (studentPassCoupon != null) {
                    Debug.Log("OnBackendUserDataReturned Has Valid StudentPass");
                    manager.Session.Data.accessType = SessionData.AccessType.StudentPass;
                    // The coupon is cached in the session next to the StudentPass access type.
                    manager.Session.Data.cachedStudentPassFeatureCoupon = studentPassCoupon;
                    manager.Session.Data.hadAccessToGameLastTimeOnline = true;
                    manager.Session.Save();
                    GoToGame();
                } else {
                    Debug.Log("OnBackendUserDataReturned Has Feature but is expired.");
                    CheckLocalSubscriptionReceiptPresent();
                }
            }
            else
            {
                // User has neither subscription or pass, 
                Debug.Log("OnBackendSubscriptionCheckComplete no access found on backend; check locally");
                CheckLocalSubscriptionReceiptPresent();
            }
        }

        /// <summary>
        /// Second fallback after the subscription receipt: a one-time-purchase receipt goes to the
        /// game, and its absence leads to OnNoAccessToGame.
        /// </summary>
        private void OnNoSubscriptionFound()
        {
            CheckLocalOneTimePurchaseReceiptPresent(GoToGame, OnNoAccessToGame);
        }

        private void CheckLocalSubscriptionReceiptPresent()
        {
            // A failed receipt check is treated like an absent receipt and moves on to the
            // one-time-purchase check.
            manager.PurchasingManager.CheckLocalSubscriptionReceiptPresent().Subscribe(receiptPresent =>
                {
                    if (receiptPresent)
                    {
                        manager.Session.Data.hadAccessToGameLastTimeOnline = true;
                        manager.Session.Data.accessType = SessionData.AccessType.Subscription;
                        manager.Session.Save();

                        // The receipt is uploaded only when IsUserLoggedIn.
                        // OnValidLocalSubscriptionFound then writes and saves the same two session
                        // fields again.
                        if (manager.IsUserLoggedIn)
                        {
                            manager.PurchasingManager.SaveReceiptToBackend();
                        }

                        Debug.Log("CheckSubscriptionReceiptPresent: true, user had receipt for Subscription");
                        OnValidLocalSubscriptionFound();
                    }
                    else
                    {
                        Debug.Log("CheckSubscriptionReceiptPresent: false, no receipt found");
                        OnNoSubscriptionFound();
                    }
                },
                _ => OnNoSubscriptionFound()
            ).AddTo(this);
        }

        /// <summary>
        /// hadAccessToGameLastTimeOnline is overwritten with the result either way, so a missing
        /// receipt clears earlier offline access. accessType changes only when a receipt is found.
        /// On error, nothing is saved and the absent callback runs.
        /// </summary>
        private void CheckLocalOneTimePurchaseReceiptPresent(Action onOneTimePurchaseReceiptPresent,
            Action onOneTimePurchaseReceiptAbsent)
        {
            Debug.Log("CheckLocalOneTimePurchaseReceiptPresent");
            manager.PurchasingManager.CheckLocalOneTimePurchaseReceiptPresent().Subscribe(receiptPresent =>
                {
                    manager.Session.Data.hadAccessToGameLastTimeOnline = receiptPresent;
                    if (receiptPresent)
                    {
                        manager.Session.Data.accessType = SessionData.AccessType.OneTimePurchase;
                    }

                    manager.Session.Save();

                    if (receiptPresent)
                    {
                        Debug.Log("CheckLocalOneTimePurchaseReceiptPresent: true, user had receipt for OneTimePurchase");
                        onOneTimePurchaseReceiptPresent?.Invoke();
                    }
                    else
                    {
                        Debug.Log("CheckLocalOneTimePurchaseReceiptPresent: false, no receipt found");
                        onOneTimePurchaseReceiptAbsent?.Invoke();
                    }
                },
                error =>
                {
                    Debug.Log(
                        "failed checking One-time Purchase. Is non-consumable set up properly? ");
                    Debug.LogException(error);
                    onOneTimePurchaseReceiptAbsent?.Invoke();
                }
            ).AddTo(this);
        }

        /// <summary>
        /// Used for returning users with a saved userId, for expired sessions without access, and
        /// after a 401. Login opens with noSignupOrSkip true once the parent gate is passed.
        /// </summary>
        private void ForceLogIn()
        {
            GoTroughParentGate(() => GoToLogin(true), false);
        }

        /// <summary>
        /// just go straight to log-in that will then load subscription screen. At this point we know we have no access.
        /// </summary>
        protected void GoToLogin(bool noSignupOrSkip = false, bool forceEnterCredentials = false, bool skipSharedLogin = false)
        {
            Debug.Log($"{"GoToLogin"}( forceEnterCredentials: {forceEnterCredentials})");

            // Goes to web login directly when shared login is off or skipSharedLogin is set.
            // Otherwise the shared-login screen comes first, and OnSharedLoginComplete may still
            // forward to web login with the same flags. Shared-login errors send the player to the
            // game.
            if (!manager.Settings.SharedLogInEnabled || skipSharedLogin)
            {
                GoToWebLogIn(noSignupOrSkip, forceEnterCredentials);
            }
            else
            {
                SharedLoginScreenLaunchData launchData = new SharedLoginScreenLaunchData(false);
                sharedLoginScreen.Launch(manager, launchData).Subscribe(
                    (ScreenCompletionDefault completion) => { OnSharedLoginComplete(completion, noSignupOrSkip, forceEnterCredentials); },
                    (Exception exception) => { GoToGameDueToSharedLoginError(); }).AddTo(this);
            }
        }

        private void GoToWebLogIn(bool noSignupOrSkip, bool forceEnterCredentials)
        {
            manager.Analytics.LogEvent("Reach Login Screen");
            Debug.Log($"Reach Login Screen, manager.Session.Data.accessType:{manager.Session.Data.accessType} , forceEnterCredentials:{forceEnterCredentials}");

            LoginScreenLaunchData launchData;
            // Plain Login mode applies when no access type is recorded or noSignupOrSkip is true.
            // Any recorded access type, free play included, gets the choice of sign-up, login or
            // skip.
            if (manager.Session.Data.accessType ==
                SessionData.AccessType.None || noSignupOrSkip)
            {
                launchData = new LoginScreenLaunchData(LoginScreenLaunchData.Actions.Login, forceEnterCredentials);
            }
            else
            {
                launchData = new LoginScreenLaunchData(LoginScreenLaunchData.Actions.ChooseSignupLoginOrSkip, forceEnterCredentials);
            }
            
            loginScreen.Launch(manager, launchData)
                .Subscribe(OnWebLoginComplete, (Exception exception) => { GoToGameOrAppsHub(); }).AddTo(this);
        }

        private void OnSharedLoginComplete(ScreenCompletionDefault completion, bool noSignupOrSkip = false, bool forceEnterCredentials = false)
        {
            Debug.Log(
                $"Shared Login complete  isLoggedIn:{manager.LoginAccessController.LoggedIn} isStubUser: {manager.Session.Data.IsStubUser}");
            

            // Login counts as complete only for a logged-in non-stub user, and not when
            // forceEnterCredentials is set while the shared screen reports authentication finished
            // without logging in. For example, a stub user still continues to web login after
            // shared login.
            if (manager.LoginAccessController.LoggedIn && !manager.Session.Data.IsStubUser &&
                !(sharedLoginScreen.SharedAuthenticationCompleteWithoutLoggingIn & forceEnterCredentials)) // shared login and web browser login
            {
                OnLoginComplete();
            }
            else
            {               
                GoToWebLogIn(noSignupOrSkip, forceEnterCredentials);
                    
            }
        }

        protected virtual void OnSharedLoginWithoutGoingToWebLoginComplete(ScreenCompletionDefault completion)
        {
            // The loading screen is relaunched because GoToSharedLoginWithoutGoingToWebLogin
            // completed it. The access check then runs with whatever login the shared screen
            // produced.
            loadingScreen.Launch(manager).Subscribe().AddTo(this);
            Debug.Log($"Shared Login complete  isLoggedIn:{manager.LoginAccessController.LoggedIn}");
            CheckHasAccess();
        }

        protected virtual void OnWebLoginComplete(ScreenCompletionDefault completion)
        {
            Debug.Log($"Login complete, manager.Session.Data.accessType:{manager.Session.Data.accessType} , isLoggedIn:{manager.LoginAccessController.LoggedIn}");
            OnLoginComplete();
        }

        /// <summary>
        /// Routes on the access type recorded before or during login. Subscription and one-time
        /// purchase upload the receipt when logged in and grant access. Either free-play type sees
        /// the subscription offer. Any other type, such as None or StudentPass, reruns
        /// CheckHasAccess.
        /// </summary>
        protected virtual void OnLoginComplete()
        {
            Debug.Log($"OnLoginComplete: {manager.Session.Data.accessType}");
            if (manager.Session.Data.accessType == SessionData.AccessType.Subscription ||
                manager.Session.Data.accessType == SessionData.AccessType.OneTimePurchase)
            {
                if (manager.LoginAccessController.LoggedIn)
                {
                    manager.PurchasingManager.SaveReceiptToBackend();
                }

                OnAccessGranted();
            }
            else if (manager.Session.Data.accessType == SessionData.AccessType.FreePlayAfterIntroFlow || manager.Session.Data.accessType == SessionData.AccessType.FreePlayWithoutIntroFlow)
            {
                GoToSubscription();
            }
            else
            {
                CheckHasAccess();
            }
        }

        protected void GoToGameProfile()
        {
            manager.Analytics.LogEvent("Reach Profile Screen");
            Debug.Log($"GoToGameProfile");
            // After the profile screen, a logged-in user continues to the game or hub. Otherwise
            // the flow returns to the local receipt checks.
            gameProfileScreen.Launch(manager).Subscribe(_ =>
            {
                if (manager.IsUserLoggedIn)
                {
                    GoToGameOrAppsHub();
                }
                else
                {
                    CheckLocalSubscriptionReceiptPresent();
                }
            }).AddTo(this);
        }

        /// <summary>
        /// This exit and GoToGame both increment and save sessionCount. Once sessionCount is above
        /// zero, the case-5 shared-login route and the first-session login in
        /// OnValidLocalSubscriptionFound no longer apply.
        /// </summary>
        protected virtual void GoToGameOrAppsHub()
        {
            manager.Session.Data.sessionCount++;
            manager.Session.Save();
            manager.GoToGameOrAppsHub();
        }
        
        /// <summary>
        /// Unlike GoToGameOrAppsHub, this completes the loading screen and calls manager.GoToGame
        /// rather than the hub route.
        /// </summary>
        private void GoToGame()
        {
            //no need to login or pick player profile, game is unlocked and all data backed up in app.        
            loadingScreen.Complete();
            manager.Session.Data.sessionCount++;
            manager.Session.Save();
            manager.GoToGame();
        }

        protected virtual void GoToSubscription()
        {
            manager.Analytics.LogEvent("Reach Subscription Screen");
            Debug.Log($"GoToSubscription");
            
            // The cast expects a SubscriptionScreenCompletion, and a destination outside the three
            // cases does nothing. Screen errors are logged and still lead to the game or hub.
            subscriptionScreen.Launch(manager).Subscribe(completion =>
                    {
                        switch (((SubscriptionScreenCompletion)completion).Destination)
                        {
                            case SubscriptionScreenCompletion.Destinations.Login:
                                // noSignupOrSkip and forceEnterCredentials are both true, so login
                                // opens in plain Login mode with credential entry forced.
                                GoToLogin(true, true);
                                break;
                            case SubscriptionScreenCompletion.Destinations.LoginOrSignup:
                                // An already authenticated non-stub user skips login and goes
                                // straight to access granted. Everyone else gets login with
                                // credentials forced and sign-up allowed.
                                if (manager.IsUserLoggedIn && !manager.Session.Data.IsStubUser)
                                {
                                    OnAccessGranted();
                                }
                                else
                                {
                                    GoToLogin(false, true);
                                }

                                break;
                            case SubscriptionScreenCompletion.Destinations.Game:
                                GoToGameOrAppsHub();
                                break;
                        }
                    },
                    exception =>
                    {
                        Debug.LogException(exception);
                        GoToGameOrAppsHub();
                    }).AddTo(this);
        }


        /// <summary>
        /// Each of the three fallbacks logs its own analytics event before the shared exit, so the
        /// reason for skipping to the game is recorded.
        /// </summary>
        private void GoToGameDueToBackendError()
        {
            manager.Analytics.LogEvent("GoTo Game Due To Backend Error");
            Debug.Log($"GoToGameDueToBackendError");
            GoToGameOrAppsHub();
        }

        private void GoToGameDueToSharedLoginError()
        {
            manager.Analytics.LogEvent("GoTo Game Due To Shared Login Error");
            Debug.Log($"GoToGameDueToSharedLoginError");
            GoToGameOrAppsHub();
        }

        private void GoToGameDueToLackOfConnectivity()
        {
            manager.Analytics.LogEvent("GoTo Game Due To Lack Of Connectivity");
            Debug.Log($"GoToGameDueToLackOfConnectivity");
            GoToGameOrAppsHub();
        }

        private void OnAccessGranted()
        {
            // The profile screen is reached only by a logged-in non-stub user with a subscription
            // or one-time purchase and either no current profile or a non-empty ReferrerApp. Every
            // other combination goes to the game or hub.
            if (manager.IsUserLoggedIn && !manager.Session.Data.IsStubUser && (manager.ProfileManager.Current == null || !string.IsNullOrEmpty(manager.ReferrerApp)))
            {
                //only take parents to game play profile if no profile is selected. This can happen in cases
                //where we did not actually ask to select a profile, like in a direct case of app purchase.

                if (manager.Session.Data.accessType == SessionData.AccessType.OneTimePurchase ||
                    manager.Session.Data.accessType == SessionData.AccessType.Subscription)
                {
                    Debug.Log($"OnAccessGranted GoToGameProfile");
                    GoToGameProfile();
                }
                else
                {
                    Debug.Log($"OnAccessGranted GoToGameOrAppsHub");
                    GoToGameOrAppsHub();
                }
            }
            else
            {
                Debug.Log($"OnAccessGranted GoToGameOrAppsHub");
                GoToGameOrAppsHub();
            }
        }

        /// <summary>
        /// With sessionCount 0 and not logged in, GoToLogin opens with default flags. A later
        /// session or a logged-in user goes straight to the game or hub.
        /// </summary>
        private void OnValidLocalSubscriptionFound()
        {
            //we know there's a local subscription, so we either go to game
            //or we ask the user to log in depending on device status.
            loadingScreen.Complete();
            manager.Session.Data.hadAccessToGameLastTimeOnline = true;
            manager.Session.Data.accessType = SessionData.AccessType.Subscription;
            manager.Session.Save();

            if (manager.Session.Data.sessionCount == 0 && !manager.LoginAccessController.LoggedIn)
            {
                Debug.Log($"OnValidLocalSubscriptionFound GoToLogin");
                GoToLogin();
            }
            else
            {
                Debug.Log($"OnValidLocalSubscriptionFound GoToGameOrAppsHub");
                GoToGameOrAppsHub();
            }
        }

        /// <summary>
        /// The free-play-without-intro setting records that access type and enters the game. Any
        /// other setting clears the access type to None and chooses between forced login and the
        /// subscription screen.
        /// </summary>
        protected virtual void OnNoAccessToGame() //also called when there's a subscription issue
        {
            loadingScreen.Complete();
            Debug.Log($"OnNoAccessToGame");
            if (manager.Settings.FreeplayType == FreeplayType.freeplayWithoutIntroFlow)
            {
                manager.Session.Data.accessType = SessionData.AccessType.FreePlayWithoutIntroFlow;
                manager.Session.Save();
                manager.Analytics.LogEvent("Free Play Without Intro Flow");
                GoToGameOrAppsHub();
            }

            else // default behavior for all games
            {
                manager.Session.Data.accessType = SessionData.AccessType.None;
                manager.Session.Save();
                DetermineNextScreenForUserWithoutAccess();
            }

        }

        private void DetermineNextScreenForUserWithoutAccess()
        {
            // A logged-in user with an expired session is forced to log in. Everyone else sees the
            // subscription offer.
            if (SessionExpired())
            {
                ForceLogIn();
            }
            else
            {
                GoToSubscription();
            }
        }

        /// <summary>
        /// Only HTTP 401 in a WebRequestErrorException is treated as lost authorization. Any other
        /// failure sends the player to the game with a skip-to-game event, and the saved access
        /// type is left unchanged.
        /// </summary>
        protected virtual void OnBackendUserDataRequestFail(Exception exception)
        {
            loadingScreen.Complete();
            if (exception is WebRequestErrorException error)
            {
                if ((int)error.StatusCode == 401) //log-in after force log out requested
                {
                    if (manager.Settings.SharedLogInEnabled)
                    {
                        // The user is removed from the shared keystore before logout, so later
                        // launches do not reuse the rejected entry.
                        manager.LoginAccessController.RemoveUserFromSharedKeystore(manager.LoginAccessController.CurrentUserID);
                    }
                    // Forced login follows whether logout succeeds or fails.
                    manager.LoginAccessController.Logout()
                        .Subscribe(_ => ForceLogIn(), e => ForceLogIn())
                        .AddTo(this);
                }
                else
                {
                    //NO INTERNET OR OTHER ERROR; DO NOT IMPLY NO SUBSCRIPTION, PROCEED ACCORDING TO LOCAL RECEIPT                
                    Debug.LogException(new Exception("OnSubscriptionCheckError:" + exception));
                    manager.TriggerSkipToGameEvent("Start-up screen", "Subscription check error");
                    GoToGameDueToBackendError();
                }
            }
            else
            {
                Debug.LogException(new Exception("OnSubscriptionCheckError:" + exception));
                manager.TriggerSkipToGameEvent("Start-up screen", "Subscription check error");
                GoToGameDueToBackendError();
            }
        }

        private void OnValidSessionRefreshed(string userID)
        {
            Debug.Log($"OnSessionRefreshed, userID:{userID}");
        }

        private void OnValidSessionRefreshError(Exception error)
        {
            Debug.LogError($"SessionRefreshError:{error}");
            Debug.LogException(error);
        }

        /// <summary>
        /// When the delete-data launch parameter is present, the keystore is cleared and the app is
        /// asked to quit. Otherwise nothing changes.
        /// </summary>
        private void CheckLaunchParametersToDeleteData()
        {
            string launchParameter = DeepLinkParameters.DeleteSharedLoginData;
            if (AppInfoUtility.IsLaunchParameterPresent(launchParameter))
            {
                Debug.Log($"CheckLaunchParametersToDeleteData");
                manager.LoginAccessController.ClearSharedKeystore();
                Application.Quit();
            }
        }

        /// <summary>
        /// Any alert result, not only OK, runs OnClickOk. LoginWithStubUserFromSharedLogin passes a
        /// rerun of its token exchange here.
        /// </summary>
        private void DisplayErrorDialogAndRetry(string title, string message, Action OnClickOk)
        {
            manager.UserDialogManager.RequestAlert
                    (title, message, manager.LocalizeText("ok"))
                .Subscribe((bool result) =>
                {
                    OnClickOk?.Invoke();
                });
        }
    }
}
