/*
 * Handles student-pass deep links: enroll links that carry a teacher uuid and token, and launch
 * links that carry a user id. Parsing stores these values in public fields and sets a pending
 * flag, which the follow-up methods clear. For an enroll link with a user logged in, the pass is
 * redeemed unless a valid one exists, the fetched coupon is cached in the session, and the
 * student-pass menu opens. A launch link for a user other than the logged-in one offers to sign in
 * as that user. Profiles are synchronized first, then either a matching shared-login account or
 * the login menu is used.
 */
using Cysharp.Threading.Tasks;
using TellaRel;
using TellaRel.DeepLink;
using TellaRel.Login;
using TellaRel.Service;
using TellaRel.UserDialogSystem;
using Ralvania.Profiles.Session;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using UniRx;
using UnityEngine;
using UnityEngine.SceneManagement;
using VALROVIA.Backend.OAuth;

namespace TellaRel.StudentPass
{
    public class StudentPassController : IDeepLinkListener, IDisposable
    {
        const string StudentPassEnrollPattern = @"(\w+\.\w+\.\w+:\/\/(?i)studentpasses\/).*?(?=\/)\/(?i)enroll.*";
        const string StudentPassAppLaunchPattern = @"(\w+\.\w+\.\w+:\/\/(?i)studentpasses\/{0,1}\?).*?(?i)userId=.*";
        const string ExtractUuidAndTokenPattern = @"((?<=(?i)studentpasses\/)(.*?)(?=\/))|((?<=enroll\?token=)|(?<=enroll\/\?token=)).+?(?=&|$)";
        /// <summary>
        /// Takes the userId value up to the next "&amp;" or the end of the link.
        /// </summary>
        const string ExtractUserIdPattern = @"(?<=userId=).+?(?=&|$)";

        TellaRelManager tellaRelManager;

        /// <summary>
        /// Set when an enroll link is parsed, and cleared as soon as RedeemStudentPass starts.
        /// </summary>
        public bool RedeemingIsPending { get; private set; }

        /// <summary>
        /// Set when a launch link is parsed. Cleared when the signed-in check starts or when the
        /// user cancels a prompt.
        /// </summary>
        public bool LaunchIsPending { get; private set; }

        public string teacherUuid;
        public string token;
        public string userId;

        /// <summary>
        /// While true, TrySignIn skips profile synchronization. It is set only after the user skips
        /// a failed synchronization, and reset whenever the user chooses to sign in again.
        /// </summary>
        bool skipSynchronization = false;

        public StudentPassController(TellaRelManager tellaRelManager)
        {
            this.tellaRelManager = tellaRelManager;
        }

        public bool IsStudentPassEnrollDeeplink(string url)
        {
            return Regex.IsMatch(url, StudentPassEnrollPattern);
        }

        bool IsStudentPassAppLaunchDeeplink(string url)
        {
            return Regex.IsMatch(url, StudentPassAppLaunchPattern);
        }

        public void OnLaunchWithDeepLink(string url)
        {
        }

        public void OnDeepLinkActivated(string url)
        {
            Debug.Log(nameof(StudentPassController) + "." + nameof(OnDeepLinkActivated) + "(" + url + ") triggered.");

            // Enroll links are tried first. Either parser throws DeepLinkException when the link
            // matches but its values can't be extracted, and that exception propagates out of this
            // method.
            if (TryParseStudentPassEnrollDeepLink(url))
            {
                OnStudentPassEnrollDeepLinkMatched();
            }
            else if (TryParseStudentPassLaunchDeepLink(url))
            {
                // No action is passed for the case where the user already matches or nobody is
                // logged in. Only switching to a different user leads on to the student-pass menu.
                ConfirmStudentPassUserIsSignedIn(null, GoToStudentPassMenu);
            }
        }

        public bool TryParseStudentPassLaunchDeepLink(string url)
        {
            if (!IsStudentPassAppLaunchDeeplink(url))
            {
                return false;
            }

            MatchCollection matches = Regex.Matches(url, ExtractUserIdPattern);

            // A link with no userId and a link with several are both rejected.
            if (matches.Count != 1)
            {
                Debug.Log("OnDeepLinkActivated throw exception");
                throw new DeepLinkException("Failed to extract userId from \"" + url + "\" using ExtractUserIdPattern");
            }

            userId = matches[0].Value.Trim();
            LaunchIsPending = true;

            return true;
        }

        public void ConfirmStudentPassUserIsSignedIn(Action onProceedWithCurrentUser, Action onProceedAsDifferentUser)
        {
            LaunchIsPending = false;

            // A logged-out user passes this check. Only a logged-in user whose id differs from the
            // link's userId gets the prompt.
            if (tellaRelManager.IsUserLoggedIn && !tellaRelManager.Session.GetUserId().Equals(userId))
            {
                OnSignedInWithTheWrongUser(onProceedWithCurrentUser, onProceedAsDifferentUser);
            }
            else
            {
                onProceedWithCurrentUser?.Invoke();
            }
        }

        public bool TryParseStudentPassEnrollDeepLink(string url)
        {
            if (!IsStudentPassEnrollDeeplink(url))
            {
                return false;
            }

            MatchCollection matches = Regex.Matches(url, ExtractUuidAndTokenPattern);
            // Any count other than exactly two is rejected, such as a link with no token.
            if (matches.Count != 2)
            {
                Debug.Log("OnDeepLinkActivated throw exception");
                throw new DeepLinkException("Failed to extract uuid & token from \"" + url + "\" using ExtractUuidAndTokenPattern");
            }

            teacherUuid = matches[0].Value.Trim();
            token = matches[1].Value.Trim();
            RedeemingIsPending = true;

            return true;
        }

        public void OnStudentPassEnrollDeepLinkMatched()
        {
            Debug.Log($"OnStudentPassDeepLinkMatched uuid:{teacherUuid}   token:{token}   logged in:{tellaRelManager.IsUserLoggedIn}");

            // The caller must make sure someone is logged in first; otherwise this throws.
            if (!tellaRelManager.IsUserLoggedIn)
            {
                throw new Exception("Cannot redeem student pass without first being logged in.");
            }

            // A user who already holds a valid pass goes straight to the menu without redeeming
            // again.
            if (tellaRelManager.Session.Data.userData.GetValidStudentPassFeatureCoupon() != null)
            {
                Debug.Log("User already has valid student pass.");
                GoToStudentPassMenu();
            }
            else
            {
                RedeemStudentPass();
            }
        }

        public void RedeemStudentPass()
        {
            // Cleared before the request, so it stays false whether the redemption succeeds or
            // fails.
            RedeemingIsPending = false;

            Debug.Log("RedeemStudentPass(" + teacherUuid + ", " + token + ")");

            tellaRelManager.Spinner.SetVisible(true);

            // Two chained requests run here: the redeem call, then a fetch of the user's
            // student-pass coupon. Both send failures to HandleRedeemStudentPassException, and
            // AddTo ties each subscription to the manager's lifetime.
            tellaRelManager.Service.RedeemStudentPass(teacherUuid, token).Subscribe(redeemStudentPassResponse =>
            {
                tellaRelManager.Spinner.gameObject.SetActive(false);

                if (redeemStudentPassResponse == null)
                {
                    DisplayErrorDialog("Error", "redeemStudentPassResponse is null");
                    return;
                }

                if (redeemStudentPassResponse.featureCoupon.type != "STUDENT_PASS")
                {
                    DisplayErrorDialog("Error", "unexpected pass type:" + redeemStudentPassResponse.featureCoupon.type);
                    return;
                }

                tellaRelManager.Service.GetStudentPassFeatureCoupon(tellaRelManager.LoginAccessController.CurrentUserID).Subscribe(coupon => OnGetStudentPassCoupon(redeemStudentPassResponse, coupon), HandleRedeemStudentPassException).AddTo(tellaRelManager);
            }, HandleRedeemStudentPassException).AddTo(tellaRelManager);
        }

        private void HandleRedeemStudentPassException(Exception ex)
        {
            tellaRelManager.Spinner.gameObject.SetActive(false);

            // A StudentPassException brings its own localization keys and error code. Any other
            // exception gets the generic text and is also logged.
            if (ex is StudentPassException exception)
            {
                DisplayErrorDialog(tellaRelManager.LocalizeText(exception.TitleLocalizationKey), $"{tellaRelManager.LocalizeText(exception.MessageLocalizationKey)}   Error #{exception.ErrorCode}");
            }
            else
            {
                DisplayErrorDialog(tellaRelManager.LocalizeText("generic_error_unexpected_title"), tellaRelManager.LocalizeText("generic_error_unexpected_message"));
                Debug.LogException(ex);
            }
        }

        /// <summary>
        /// The redeem response supplies the analytics values, while the separately fetched coupon
        /// is what gets cached in the session.
        /// </summary>
        private void OnGetStudentPassCoupon(RedeemFeatureCouponResponse redeemStudentPassResponse, StudentPassFeatureCoupon studentPassFeatureCouponResponse)
        {
            Debug.Log("Student Pass redeemed successfully!");
            if (studentPassFeatureCouponResponse == null)
            {
                DisplayErrorDialog("Error", "studentPassFeatureCouponResponse is null");
                return;
            }

            if (studentPassFeatureCouponResponse.featureCoupon.type != "STUDENT_PASS")
            {
                DisplayErrorDialog("Error", "unexpected pass type:" + studentPassFeatureCouponResponse.featureCoupon.type);
                return;
            }

            tellaRelManager.Session.Data.hadAccessToGameLastTimeOnline = true;
            tellaRelManager.Session.Data.accessType = SessionData.AccessType.StudentPass;
            tellaRelManager.Session.Data.cachedStudentPassFeatureCoupon = studentPassFeatureCouponResponse;
            // All three session fields are set before a single Save call, and only then does the
            // menu open.
            tellaRelManager.Session.Save();

            tellaRelManager.Analytics?.LogEvent("Redeem Student Pass", new System.Collections.Generic.Dictionary<string, object>
            {
                { "student_passes_available", redeemStudentPassResponse.featureCoupon.remainingRedemptions },
                { "id", redeemStudentPassResponse.featureCoupon.id },
                { "redemptionLength", redeemStudentPassResponse.featureCoupon.redemptionLength },
                { "redemptionUnit", redeemStudentPassResponse.featureCoupon.redemptionUnit },
                { "trial", redeemStudentPassResponse.featureCoupon.trial }
            });

            GoToStudentPassMenu();
        }

        /// <summary>
        /// Clears the closing callback first, so it runs once per opening of the menu. It then
        /// awaits teardown of any current profile session, and only after that goes to the game.
        /// </summary>
        async void OnStudentPassMenuClosedAfterRedeeming()
        {
            Debug.Log(nameof(OnStudentPassMenuClosedAfterRedeeming));

            tellaRelManager.StudentPassMenuClosed = null;
            var currentSession = tellaRelManager.ProfileSessionManager.GetCurrent();
            if (currentSession != null)
            {
                await currentSession.TearDown();
            }

            tellaRelManager.GoToGame();
        }

        void DisplayErrorDialog(string title, string message)
        {
            tellaRelManager.UserDialogManager.RequestAlert(title, message, tellaRelManager.LocalizeText("ok"))
                .Subscribe(result =>
            {
                // After the alert is dismissed, orientation is applied again if the settings ask
                // for it when the intro flow completes.
                if (tellaRelManager.Settings.OrientationSettings.ForceOrientationOnIntroFlowComplete)
                {
                    tellaRelManager.Settings.OrientationSettings.Apply();
                }
            });
        }

        /// <summary>
        /// The parameters are renamed here: "skip" runs onCancel, while "sign in" runs TrySignIn,
        /// which ends with onSignInComplete.
        /// </summary>
        void OnSignedInWithTheWrongUser(Action onCancel, Action onSignInComplete)
        {
            Debug.Log("OnSignedInWithTheWrongUser triggered");

            string title = tellaRelManager.LocalizeText("student_pass_sign_in_with_wrong_user_title");
            string message = tellaRelManager.LocalizeText("student_pass_sign_in_with_wrong_user_message");

            string yesButtonText = tellaRelManager.LocalizeText("sign_in");
            string noButtonText = tellaRelManager.LocalizeText("skip_registration");

            tellaRelManager.UserDialogManager.RequestChoice(title, message, yesButtonText, noButtonText)
                .Subscribe(signInSelected =>
                {
                    Debug.Log($"signInSelected: {signInSelected}");

                    if (!signInSelected)
                    {
                        LaunchIsPending = false;
                        onCancel?.Invoke();
                        return;
                    }

                    // A fresh choice to sign in always tries synchronization again, even if an
                    // earlier attempt was skipped.
                    skipSynchronization = false;

                    TrySignIn(onCancel, onSignInComplete).Forget();
                });
        }

        async Cysharp.Threading.Tasks.UniTask TrySignIn(Action onCancel, Action onSignInComplete)
        {
            Debug.Log(nameof(TrySignIn));

            tellaRelManager.Spinner.gameObject.SetActive(true);

            try
            {
                // Stub users, and users who already skipped a failed sync, go straight to the
                // account lookup.
                if (!skipSynchronization && !tellaRelManager.Session.Data.IsStubUser)
                {
                    await tellaRelManager.ProfileManager.Synchronize();
                }
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
                // Hidden while the user chooses; skipping shows it again through TrySignIn.
                tellaRelManager.Spinner.gameObject.SetActive(false);
                // The user can skip, which retries TrySignIn with synchronization off, or cancel,
                // which runs onCancel.
                OnMandatorySynchronizationFailed(onCancel, onSignInComplete);
                return;
            }

            SharedLoginUsersList suitableSharedLoginUsers = tellaRelManager.LoginAccessController.GetUsersFromSharedKeystore(false, tellaRelManager.BackendSettings.BackendEnvironment.ToString());

            // Include stubUsers here since we might have chosen to have the same stubUser on multiple devices.
            var suitableSharedLoginUsersAndStubUsers = suitableSharedLoginUsers.users.Concat(suitableSharedLoginUsers.stubUsers);

            // Looks for the link's userId among this backend environment's shared-login accounts,
            // stub users included; the first match is used.
            var userFoundInSharedLogin = suitableSharedLoginUsersAndStubUsers.FirstOrDefault(x => x.uuid == userId);
            Debug.Log($"userFoundInSharedLogin: {userFoundInSharedLogin}");

            if (userFoundInSharedLogin != null)
            {
                LoginWithUserFromSharedLogin(userFoundInSharedLogin, onCancel, onSignInComplete);
            }
            else
            {
                tellaRelManager.Spinner.gameObject.SetActive(false);
                // No stored account has that id, so the login menu opens with all three flags set
                // and the same two callbacks.
                tellaRelManager.GoToTellaRelLoginMenu(true, true, true, onSignInComplete, onCancel);
            }
        }

        void OnMandatorySynchronizationFailed(Action OnCancel, Action OnSuccess)
        {
            string title = tellaRelManager.LocalizeText("student_pass_sync_failed_title");
            string message = tellaRelManager.LocalizeText("student_pass_sync_failed_message");

            string skipButtonText = tellaRelManager.LocalizeText("skip");
            string cancelButtonText = tellaRelManager.LocalizeText("cancel");

            tellaRelManager.UserDialogManager.RequestChoice(title, message, skipButtonText, cancelButtonText).Subscribe(skipSelected =>
            {
                Debug.Log($"skipSelected: {skipSelected}");

                if (!skipSelected)
                {
                    LaunchIsPending = false;
                    OnCancel?.Invoke();
                    return;
                }

                skipSynchronization = true;

                TrySignIn(OnCancel, OnSuccess).Forget();
            });
        }


        void LoginWithUserFromSharedLogin(SharedLoginUser sharedLoginUser, Action onCancel, Action onSignInComplete)
        {
            Debug.Log("LoginWithUserFromSharedLogin");

            // Used for both synchronous and asynchronous failures. Retry calls this method again
            // with the same account, so the user can keep retrying until choosing cancel.
            void OnFailed(Exception error)
            {
                Debug.LogException(error);
                tellaRelManager.Spinner.gameObject.SetActive(false);

                DisplayErrorDialogAndRetry(tellaRelManager.LocalizeText("generic_error_unexpected_title"),
                    tellaRelManager.LocalizeText("generic_error_unexpected_message") + "\n[LoginWithStubUserFromSharedLogin]",
                    () => LoginWithUserFromSharedLogin(sharedLoginUser, onCancel, onSignInComplete),
                    onCancel);
            }

            try
            {
                tellaRelManager.Service.SharedLoginTokenExchange(
                    sharedLoginUser.oauth.id_token,
                    sharedLoginUser.oauth.device_secret,
                    tellaRelManager.Settings.OauthClientIdMobile).Subscribe(newToken =>
                    {
                        // The exchanged token is refreshed with itself and stored together with
                        // its user before onSignInComplete runs.
                        newToken.Refresh(newToken);
                        tellaRelManager.LoginAccessController.SetTokenAndUser(newToken);
                        onSignInComplete();
                    },
                    e =>
                    {
                        // Runs after Subscribe has returned, so the catch below does not see this
                        // exception; it is shown here in the same way.
                        OnFailed(new Exception(nameof(tellaRelManager.Service.SharedLoginTokenExchange) + " failed:" + e));
                    });
            }
            catch (Exception error)
            {
                OnFailed(error);
            }
        }

        void GoToStudentPassMenu()
        {
            // If the menu scene is already loaded, nothing is opened and the closing callback is
            // left unchanged.
            if (SceneManager.GetSceneByName("RalvaniaStudentPassMenu").isLoaded)
                return;

            tellaRelManager.GoToStudentPassMenu();

            // Set after the menu is opened; OnStudentPassMenuClosedAfterRedeeming clears it again
            // when it runs.
            tellaRelManager.StudentPassMenuClosed = OnStudentPassMenuClosedAfterRedeeming;
        }

        void DisplayErrorDialogAndRetry(string title, string message, Action onRetry, Action onCancel)
        {
            string OKButtonText = tellaRelManager.LocalizeText("ok");
            string CancelButtonText = tellaRelManager.LocalizeText("cancel");

            // The first button (OK) retries and the second (cancel) cancels.
            tellaRelManager.UserDialogManager.RequestChoice(title, message, OKButtonText, CancelButtonText).Subscribe(result =>
            {
                if (result)
                {
                    onRetry?.Invoke();
                    return;
                }

                onCancel?.Invoke();
            });
        }

        /// <summary>
        /// Shows an expiry alert; dismissing it triggers nothing further.
        /// </summary>
        public void OnStudentPassExpired()
        {
            string title = tellaRelManager.LocalizeText("student_pass_expired_title");
            string message = tellaRelManager.LocalizeText("student_pass_expired_title", Application.productName);
            string acceptButtonText = tellaRelManager.LocalizeText("accept");

            tellaRelManager.UserDialogManager.RequestAlert(title, message, acceptButtonText).Subscribe(result =>
            {
                return;

            });
        }

        public void Dispose()
        {
            // Drops the manager reference that every other method here relies on.
            tellaRelManager = null;
        }
    }
}
