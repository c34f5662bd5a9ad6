/*
 * Serves as the app-wide hub for session, analytics, dialogs and scene navigation. Its properties
 * are assigned from outside through internal setters. Initialize must run before other members,
 * because it loads the login session, logs the app-open event, hooks quit and start-game
 * analytics, and reads the referrer launch parameter. Most navigation methods wrap a scene load in
 * SceneTransitioner, and many first end, tear down or synchronize the current profile.
 * GoToGameOrAppsHub picks between the apps hub and GoToGame, which either returns to the game menu
 * or starts a profile session.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using TellaRel.Subscription;
using TellaRel.Login;
using TellaRel.UserDialogSystem;
using TellaRel.StudentPass;
using TellaRel.Backend;
using TalreLin.Analytics;
using TalreLin.Views;
using UnityEngine.SceneManagement;
using UniRx;
using TalreLin.Views.Spinners;
using Cysharp.Threading.Tasks;
using TellaRel.Events;
using TellaRel.DeepLink;
using Ralvania.CloudStorage;
using Ralvania.Profiles.Session;
using Ralvania.Synchronization;
using Ralvania.Profiles;
using Ralvania.Profiles.Synchronization;
using Ralvania.Profiles.Synchronization.State;
using TellaRel.Profiles;
using TellaRel.Runtime.Profiles;
using UnityEngine.Localization.Tables;
using TellaRel.Service;
using Zenject;
using TalreLin.AccountServices.Profiles.Synchronization;

namespace TellaRel
{
    /// <summary>
    /// Lives on a GameObject with serialized spinner and dialog references; everything else is
    /// injected through the property setters before Initialize is called.
    /// </summary>
    public class TellaRelManager : MonoBehaviour
    {
        public TellaRelProductSettings Settings { get; internal set; }
        /// <summary>
        /// Forwards to the settings asset, so reading or writing it before Settings is assigned
        /// throws a NullReferenceException.
        /// </summary>
        public BackendSettings BackendSettings { get => Settings.BackendSettings; internal set => Settings.BackendSettings = value; }
        public Session Session { get; internal set; }
        public IAnalytics Analytics { get; internal set; }

        [SerializeField] SpinnerView spinnerView;
        [SerializeField] UserDialogManager userDialogManager;

        public Action StudentPassMenuClosed;

        public PurchasingManager PurchasingManager { get; internal set; }
        public ISyncProfileManager ProfileManager { get; internal set; }
        public IProfileSessionManager ProfileSessionManager { get; internal set; }
        public IFactory<IProfile, IProfileStateManager> ProfileStateManagerFactory { get; internal set; }
        public ProfileSynchronizerManager ProfileSynchronizerManager { get; internal set; }
        public RalvaniaEventManager RalvaniaEventManager { get; internal set; }
        public DeepLinkManager DeepLinkManager { get; internal set; }
        public StudentPassController StudentPassController { get; internal set; }
        public ITellaRelService Service { get; internal set; }
        public ILoginAccessController LoginAccessController { get; internal set; }
        public IInternetReachabilityProvider InternetReachabilityProvider { get; internal set; }
        public UnityEngine.Localization.Tables.StringTable LocalizationTable { get; set; }
        public InternetGate InternetGate { get; internal set; }
        public SlackMessageSender SlackMessageSender { get; internal set; }
        /// <summary>
        /// Stays null until Initialize reads the launch parameter; any non-empty value makes
        /// GoToGameOrAppsHub skip the apps hub.
        /// </summary>
        public string ReferrerApp { get; private set; } = null;
        
        public UserDialogManager UserDialogManager { get => userDialogManager; }

        /// <summary>
        /// One-shot event: Initialize attaches GotoGameAnalytics, and GoToGame invokes it and then
        /// clears it.
        /// </summary>
        event Action startGame;

        /// <summary>
        /// Expects Settings, LoginAccessController, Analytics and Session to be assigned already,
        /// since each is used below.
        /// </summary>
        public void Initialize()
        {
            // Keeps the manager alive across the scene loads that its own navigation methods
            // trigger.
            DontDestroyOnLoad(this);

            // The Unity object bool check is false for a missing or destroyed asset, which is what
            // Load returns when no asset exists at the path.
            if (!Settings)
            {
                throw new Exception($"No settings found with resource path {TellaRelProductSettings.ResourcePath}");
            }

            // Loads the stored login session first, so later IsUserLoggedIn checks see it.
            LoginAccessController.LoadSession();

            OnAppOpen();
            // The same event is logged on quit, with the same payload as the open event.
            Application.quitting += OnAppClose;
            startGame += GotoGameAnalytics;

            ReferrerApp = AppInfoUtility.ExtractLaunchParameter(DeepLinkParameters.ReferrerApp);
        }

        public bool IsInternetReachable => InternetReachabilityProvider.IsInternetReachable;
        
        /// <summary>
        /// Needs both a valid login session and internet. Offline, this is false even with a valid
        /// session, which makes SynchronizeProfileIfNecessary skip syncing.
        /// </summary>
        public bool IsUserLoggedIn => LoginAccessController.LoggedInAndSessionValid() && IsInternetReachable;

        public SpinnerView Spinner => spinnerView;

        /// <summary>
        /// Collected for teardown: OnDestroy disposes each entry and skips null ones.
        /// </summary>
        public List<IDisposable> Disposables { get; } = new List<IDisposable>();

        /// <summary>
        /// A true result runs actionBuy, or opens the subscription menu when no buy action is
        /// given. Any other result runs actionPlayForFree if one is given. AddTo(this) ties the
        /// subscription to this component's lifetime.
        /// </summary>
        public void ShowFreeplayInfoPopup(Action actionBuy = null, Action actionPlayForFree = null)
        {
            userDialogManager.RequestChoice(
                null,
                LocalizeText("cancel_payment_popup_message"),
                LocalizeText("cancel_payment_popup_buy"),
                LocalizeText("cancel_payment_popup_continue_trial"))
                .Subscribe(popupResult =>
                {
                    if (popupResult == true)
                    {
                        if (actionBuy == null)
                        {
                            GoToSubscriptionMenu();
                        }
                        else
                        {
                            actionBuy();
                        }
                    }
                    else
                    {
                        actionPlayForFree?.Invoke();
                    }
                }).AddTo(this);
        }

        public Func<ICloudStorageService> ResolveCloudStorageService { get; internal set; }

        /// <summary>
        /// Returns null when the key is absent, because of the null-conditional call.
        /// LocalizationTable itself must be set before the first call.
        /// </summary>
        public string LocalizeText(string key, params object[] args) =>
            LocalizationTable.GetEntry(key)?.GetLocalizedString(args);

        void OnAppOpen()
        {
            Analytics.LogEvent("Open App", new Dictionary<string, object>
            {
                { "app_name", Settings.RalvaniaAppName },
                { "app_version", Application.version },
                { "session_count", Session.Data.sessionCount }
            });
        }

        void OnAppClose()
        {
            Analytics.LogEvent("Close App", new Dictionary<string, object>
            {
                { "app_name", Settings.RalvaniaAppName },
                { "app_version", Application.version },
                { "session_count", Session.Data.sessionCount }
            });
        }

        /// <summary>
        /// Quits any running profile session before loading the menu. It quits
        /// ProfileManager.Current when set, and otherwise the session's own profile.
        /// </summary>
        public void GoToGameMenu()
        {
            Debug.Log("GoToGameMenu");
            SceneTransitioner.Start(async (token, progress) =>
            {
                if (ProfileSessionManager.GetCurrent() != null)
                {
                    await ProfileSessionManager.Quit(ProfileManager.Current ?? ProfileSessionManager.GetCurrent().Profile);
                }

                await SceneManager.LoadSceneAsync("TellaRelGameMenu");
            });
        }

        /// <summary>
        /// The options go into static fields on the login controller before the scene loads, so the
        /// controller can read them when the login menu starts.
        /// </summary>
        public void GoToTellaRelLoginMenu(bool noSignupOrSkip, bool forceEnterCredentials, bool skipSharedLogin, Action onLoginSuccess, Action onLoginFailed)
        {
            Debug.Log("GoToTellaRelLoginMenu");
            TellaRelLoginMenuController.NoSignupOrSkip = noSignupOrSkip;
            TellaRelLoginMenuController.ForceEnterCredentials = forceEnterCredentials;
            TellaRelLoginMenuController.SkipSharedLogin = skipSharedLogin;
            TellaRelLoginMenuController.OnLoginSuccess = onLoginSuccess;
            TellaRelLoginMenuController.OnLoginFailed = onLoginFailed;

            SceneTransitioner.Start(() => SceneManager.LoadSceneAsync("TellaRelLoginMenu"));
        }

        /// <summary>
        /// Tears the current profile session down instead of quitting it, then loads the
        /// subscription scene.
        /// </summary>
        public void GoToSubscriptionMenu()
        {
            SceneTransitioner.Start(async (token, progress) =>
            {
                var profileSession = ProfileSessionManager.GetCurrent();

                if (profileSession != null)
                {
                    await profileSession.TearDown();
                }

                await SceneManager.LoadSceneAsync("TellaRelSubscriptionMenu");
            });
        }

        /// <summary>
        /// Loads additively on top of the current scene, with no transition, and leaves the profile
        /// session running.
        /// </summary>
        public void GoToStudentPassMenu()
        {
            SceneManager.LoadSceneAsync("RalvaniaStudentPassMenu", LoadSceneMode.Additive);
        }

        /// <summary>
        /// The "Shown" event is logged when this method is called, not on subscription. The dialog
        /// is requested only when a subscriber arrives, once per subscriber, because
        /// Observable.Create is deferred.
        /// </summary>
        public IObservable<bool> ShowLockedForTrialPopup()
        {
            Analytics.LogEvent("FreePlay Locked Popup", new Dictionary<string, object> 
            { 
                { "Shown", true }
            });

            return Observable.Create<bool>(o =>
            {
                var popup = userDialogManager.RequestCancellableAlert(LocalizeText("locked_for_trial_popup_message"), LocalizeText("locked_for_trial_popup_buy"));

                return popup.Subscribe(popupResult =>
                {
                    if (popupResult == true)
                    {
                        Analytics.LogEvent("FreePlay Locked Popup", new Dictionary<string, object>
                        {
                            { "Click Buy", true }
                        });

                        GoToSubscriptionMenu();
                    }
                    else
                    {
                        Analytics.LogEvent("FreePlay Locked Popup", new Dictionary<string, object>
                        {
                            { "Click Dismiss", true }
                        });
                    }

                    // The popup result is forwarded after the analytics event and any navigation
                    // have run. The observable never signals completion itself.
                    o.OnNext(popupResult);
                }, o.OnError);
            });
        }

        /// <summary>
        /// Additive, like the student pass menu, so the current scene and profile session stay in
        /// place.
        /// </summary>
        public void GoToQuickGameMenu()
        {
            SceneManager.LoadSceneAsync("TellaRelQuickGameMenu", LoadSceneMode.Additive);
        }

        /// <summary>
        /// Landscape is enforced before the transition starts. Then the current profile is
        /// synchronized, when possible, before the hub loads.
        /// </summary>
        public void GoToAppsHubMenu()
        {
            DisablePortraitOrientation();

            SceneTransitioner.Start(async (token, progress) =>
            {
                await SynchronizeProfileIfNecessary(ProfileManager.Current, token);

                await SceneManager.LoadSceneAsync("TellaRelAppsHub");
            });
        }

        void GotoGameAnalytics()
        {
            Analytics.SetUserProperty("access_type", Session.Data.accessType.ToString());
            
            Analytics.LogEvent("Start Game", new Dictionary<string, object>
            {
                { "session_count", Session.Data.sessionCount },
                { "access_type", Session.Data.accessType }
            });
        }

        /// <summary>
        /// A non-stub user whose current profile has a default id and whose access is
        /// OneTimePurchase or Subscription goes to the game menu. Every other case starts a profile
        /// session, including StudentPass access, a stub user, or a non-default profile id.
        /// </summary>
        public void GoToGame()
        {
            Analytics.SetUserProperty("is_stub_user", Session.Data.IsStubUser);

            Debug.Log($"GoToGame accessType:{Session.Data.accessType.ToString()}  userId:{Session.Data.userId}");
            startGame?.Invoke();
            // Clearing the event after invoking it means the start-game analytics fire only on the
            // first GoToGame after Initialize.
            startGame = null;

            if (Settings.OrientationSettings.ForceOrientationOnIntroFlowComplete)
            {
                Settings.OrientationSettings.Apply();
            }

            // With no current profile, a new Profile stands in just for the id check and the log.
            var profile = ProfileManager.Current ?? new Profile();

            var isDefaultProfile = profile.Id == "default_k_family_user" ||
                profile.Id == "auto";

            //We don't open family profile if there is an active account already
            //Skip this check when we don't have an account (StubUser)
            if (!Session.Data.IsStubUser && isDefaultProfile)
            {
                //We dont care about SpecialSession type because if we have one we dont open the family profile
                if (Session.Data.accessType == SessionData.AccessType.OneTimePurchase || Session.Data.accessType == SessionData.AccessType.Subscription)
                {
                    Debug.Log("Try GoToGameMenu");
                    GoToGameMenu();
                    return;
                }
            }

            // The profile-session path below also resets parentAccessGranted, so the next
            // GoTroughParentGate call shows the gate again.
            Debug.Log($"GoToGameStartProfile profile.Id:{profile.Id}");

            //Open family user profile 
            parentAccessGranted = false;
            SceneTransitioner.Start(async (token, progress) =>
            {
                // Read again inside the transition. When no profile is current, this is a fresh
                // Profile while the synchronize call below receives null and returns at once.
                var profileToStart = ProfileManager.Current ?? new Profile();

                await SynchronizeProfileIfNecessary(ProfileManager.Current, token);

                // Any automatic state transfer is attempted before the session starts, so the
                // session begins with the transferred state.
                var transferor = new ProfileAutoStateTransferor(ProfileStateManagerFactory);

                transferor.TryAutoStateTransfer(profileToStart);

                await ProfileSessionManager.Start(profileToStart);

            });
        }

        /// <summary>
        /// Returns its input unchanged on every path. It skips syncing when the user is not logged
        /// in or the profile is null. Cancellation is turned into a normal return, and any other
        /// exception is logged and swallowed, so navigation always goes on.
        /// </summary>
        async UniTask<IProfile> SynchronizeProfileIfNecessary(IProfile profile, CancellationToken cancellationToken)
        {
            if (!IsUserLoggedIn)
            {
                return profile;
            }

            if (profile == null)
            {
                return profile;
            }

            try
            {
                await ProfileManager.Synchronize(profile, cancellationToken).SuppressCancellationThrow();
            }
            catch (Exception)
            {
                Debug.Log($"Impossible to synchronize, start anyways {profile}");
            }

            return profile;
        }

        /// <summary>
        /// Example: with ShowAppsHubAtStart on, SessionsBeforeShowingAppsHub 3, no referrer and
        /// non-StudentPass access, sessionCount 4 opens the hub. sessionCount 3 goes to the game,
        /// because the comparison is strictly greater.
        /// </summary>
        public void GoToGameOrAppsHub()
        {
            if (string.IsNullOrEmpty(ReferrerApp) && Settings.ShowAppsHubAtStart && Session.Data.sessionCount > Settings.SessionsBeforeShowingAppsHub && Session.Data.accessType != SessionData.AccessType.StudentPass)
            {
                GoToAppsHubMenu();
            }
            else {
                GoToGame();
            }
        }

        /// <summary>
        /// Enables all four orientations and hands control to autorotation.
        /// </summary>
        public static void AllowPortraitOrientation()
		{
			Screen.autorotateToLandscapeLeft = true;
			Screen.autorotateToLandscapeRight = true;
			Screen.autorotateToPortrait = true;
			Screen.autorotateToPortraitUpsideDown = true;
            Screen.orientation = ScreenOrientation.AutoRotation;
		}

		/// <summary>
		/// Limits autorotation to landscape. Only a current portrait or upside-down orientation is
		/// forced to LandscapeLeft; an AutoRotation setting stays, now limited to landscape.
		/// </summary>
		public static void DisablePortraitOrientation()
        {
            Screen.autorotateToLandscapeLeft = true;
            Screen.autorotateToLandscapeRight = true;
            Screen.autorotateToPortrait = false;
            Screen.autorotateToPortraitUpsideDown = false;
            if (Screen.orientation == ScreenOrientation.Portrait ||
                Screen.orientation == ScreenOrientation.PortraitUpsideDown)
            {
                Screen.orientation = ScreenOrientation.LandscapeLeft;
            }
        }

        /// <summary>
        /// Disposes the collected disposables when this component is destroyed.
        /// </summary>
        void OnDestroy()
        {
            foreach(var disposable in Disposables)
            {
                disposable?.Dispose();
            }
        }

        /// <summary>
        /// Logs the given event name with the reason as its only parameter.
        /// </summary>
        public void TriggerSkipToGameEvent(string eventName, string reason)
        {
            Analytics.LogEvent(eventName, new Dictionary<string, object>
                    {
                        { "Reason", reason }
                    });
        }
        
        /// <summary>
        /// Once set, it lets later gate calls pass without a dialog until GoToGame resets it.
        /// </summary>
        private bool parentAccessGranted = false;
        public void GoTroughParentGate(Action actionOnAgeVerified, Action actionOnClose, bool showCloseButton)
        {
            // StudentPass access bypasses the gate without setting the flag. The null-conditional
            // chain treats a missing Session or Data as not StudentPass.
            if (parentAccessGranted || Session?.Data?.accessType == SessionData.AccessType.StudentPass)
            {
                actionOnAgeVerified?.Invoke();
            }
            else
            {
                Analytics.LogEvent("Reach Parent Gate Screen");
                IObservable<ParentsGateDialogResult> parentGateObservable;

                // The close button decides whether the cancellable variant of the dialog is
                // requested.
                if (showCloseButton)
                {
                    parentGateObservable = UserDialogManager.RequestCancellableParentsGateDialog();
                }
                else
                {
                    parentGateObservable = UserDialogManager.RequestParentsGateDialog();
                }
                parentGateObservable
                    .Subscribe(result =>
                    {
                        // AgeVerified means the gate was passed. Every other result runs the close
                        // action and leaves access not granted.
                        if (result == ParentsGateDialogResult.AgeVerified)
                        {
                            parentAccessGranted = true;
                            actionOnAgeVerified?.Invoke();
                        }
                        else {
                            actionOnClose?.Invoke();
                        }
                    }).AddTo(this);
            }
        }
    }
}
