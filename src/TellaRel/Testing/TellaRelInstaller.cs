/*
 * Unity component that, on Awake, builds and wires the services of the TellaRelManager on the same
 * GameObject, then calls manager.Initialize. Settings come first: product and backend settings are
 * cloned, then test settings and launch parameters are applied. The resulting backend environment
 * decides between stub and real implementations for reachability, login, shared login storage,
 * service and purchasing. The session is cleared when this is asked for or when its stored
 * environment differs from the configured one. Several installers read services set by earlier
 * ones, so the order in Awake matters.
 */
using System;
using TalreLin.Analytics;
using TellaRel.Backend;
using TellaRel.DeepLink;
using TellaRel.Events;
using TellaRel.Login;
using TellaRel.Service;
using TellaRel.StudentPass;
using TellaRel.Subscription;
using TellaRel.Profiles;
using UniRx;
using UnityEngine;
using UnityEngine.Purchasing;
using VALROVIA.Backend.OAuth;
using VALROVIA.RalvaniaSharedLogin;
using VALROVIA.Persistence;
using Ralvania.Profiles.Service;
using Ralvania.Profiles.Storage;

namespace TellaRel.Testing
{
#pragma warning disable 649
    [RequireComponent(typeof(TellaRelManager))]
    public class TellaRelInstaller : MonoBehaviour
    {
        [SerializeField] private TestSettings testSettings;

        private TestSettings TestSettings
        {
            get { return testSettings; }
        }

        [Header("Settings")] [SerializeField]
        private bool clearSession;

        [SerializeField] private TellaRelManager manager;

        [SerializeReference] private OAuthRxManager oAuthManager;

        private TellaRelProductSettings Settings
        {
            get
            {
                return manager.Settings;
            }
            set
            {
                manager.Settings = value;
            }
        }

        private BackendSettings BackendSettings
        {
            get
            {
                return manager.BackendSettings;
            }
            set
            {
                manager.BackendSettings = value;
            }
        }

        private ProfileSystemInstaller ProfileSystemInstaller
        {
            get
            {
                return Settings.ProfileSystemInstaller;
            }
            set
            {
                Settings.ProfileSystemInstaller = value;
            }
        }

        private IStore store;
        private Session Session
        {
            get { return manager.Session; }
            set { manager.Session = value; }
        }

        private IDataStorage storage;
        private IProfileService profileService;
        private ProfileManagerStorer profileManagerStorer;

        public bool ClearSession
        {
            get { return clearSession; }
            set { clearSession = value; }
        }

        private void Awake()
        {
            // One storage instance is shared by the session, the profile system and the clear-data
            // step.
            storage = new DataPersistence("TellaRel");
            InstallSettings();
            InstallSession();
            InstallInternetReachabilityProvider();
            // Login access must exist before InstallService and InstallPurchasingManager, which
            // pass manager.LoginAccessController on; the Slack sender must exist before the
            // purchasing manager, and InstallAnalytics reads manager.ProfileManager, so it runs
            // after InstallProfileManager.
            InstallLoginAccess();
            InstallService();
            InstallProfileManager();
            InstallSlackMessageSender();
            InstallPurchasingManager();
            InstallAnalytics();
            InstallRalvaniaEventManager();
            InstallInternetGate();
            InstallDeepLinkListeners();

            manager.Initialize();
        }

        private void InstallSettings()
        {
            // Product
            Settings = TellaRelProductSettings.Load();
            // Instantiate makes in-memory copies of the ScriptableObject assets, so the changes
            // below don't alter the assets themselves.
            Settings = Instantiate(Settings);
            BackendSettings = Instantiate(BackendSettings);
            ProfileSystemInstaller = Instantiate(ProfileSystemInstaller);

            // Order matters: test settings set the environment first, the launch parameter may
            // then override it, and only after that is it copied to BackendSettings.
            ApplyTestSettingsIfNeeded();
            ConfigureBackendSettingsForProduct();
            ConfigureBackendEnvironment();
            ConfigureReferrer();
        }

        private void ApplyTestSettingsIfNeeded()
        {

            if (TestSettings.TestEnvironment)
            {       
                // ORed so that a clearSession ticked in the inspector still holds when freshStart
                // is off.
                ClearSession = TestSettings.freshStart || ClearSession;

                Settings.BackendEnvironment = TestSettings.backendEnvironment;
                // Default means keep the browser settings from the asset.
                if (TestSettings.iosBrowserSettings != IOSBrowserTestSettings.Default)
                {
                    BackendSettings.OAuthSettings.iOSBrowserSettings = TestSettings.iosBrowserSettings;
                }

                if (TestSettings.androidBrowserSettings != AndroidBrowserTestSettings.Default)
                {
                    BackendSettings.OAuthSettings.androidBrowserSettings = TestSettings.androidBrowserSettings;
                }

                Settings.ProfileSystemInstaller.SynchronizationMode = testSettings.profileSystemInstallationSyncMode;

            }
        }

        /// <summary>
        /// Uses the BackendEnvironment from the product settings; a launch parameter can override it.
        /// </summary>
        private void ConfigureBackendEnvironment()
        {
            var environment = Settings.BackendEnvironment;
            var launchParameter = AppInfoUtility.ExtractLaunchParameter(DeepLinkParameters.TestDomain);
            if (!String.IsNullOrEmpty(launchParameter))
            {
                // Enum.Parse is case-sensitive and throws ArgumentException for a name that
                // matches no BackendEnvironment member; for example, testDomain=stub selects
                // BackendEnvironment.stub.
                environment = (BackendEnvironment)Enum.Parse(typeof(BackendEnvironment), launchParameter);
            }

            // Both settings objects get the same value, so later installers and the session check
            // agree.
            Settings.BackendEnvironment = environment;
            BackendSettings.BackendEnvironment = environment;
            Debug.Log($"{nameof(ConfigureBackendEnvironment)}: {environment}");
        }

        private void ConfigureBackendSettingsForProduct()
        {
            // In the editor, the OAuth redirect URI and client id from the backend settings are
            // kept; on devices, the mobile ones from the product settings replace them.
            if (Application.isEditor)
            {
                return;
            }

            manager.BackendSettings.OAuthSettings.redirectUri = manager.Settings.OauthRedirectUriMobile;
            manager.BackendSettings.OAuthSettings.clientId = manager.Settings.OauthClientIdMobile;
        }

        private void ConfigureReferrer()
        {
            Debug.Log("ConfigureReferrer app:" + AppInfoUtility.ExtractLaunchParameter(DeepLinkParameters.ReferrerApp)+ "   profile:" + AppInfoUtility.ExtractLaunchParameter(DeepLinkParameters.ReferrerProfile) + "    Application.absoluteURL:"+ Application.absoluteURL);
        }

        private void InstallSession()
        {
            Session = new Session(storage);

            // Example: a session saved against stub and started now with production is cleared, so
            // data from one backend isn't reused with the other.
            ClearSession = ClearSession || (Session.Data.backendEnvironment != BackendSettings.BackendEnvironment);

            Debug.Log($"ralvania Family Installing. Fresh session {ClearSession}, backend environment {BackendSettings.BackendEnvironment}");


            if (ClearSession)
            {

                Debug.Log($"Ralvania Family Cleaning Session Data: "+ $"TestSettings.TestEnvironment {TestSettings.TestEnvironment}," +
                          $"TestSettings.freshStart {TestSettings.freshStart}, TestSettings.backendEnvironment {TestSettings.backendEnvironment}" +
                          $" Session.backendEnvironment {Session.Data.backendEnvironment}");

                // Wipes persisted data, drops the current OAuth token, resets and saves the
                // session, and runs the product's clear-data command if one is set.
                storage.DeleteAll();
                oAuthManager.BaseManager.CurrentToken = null;
                Session.Delete();
                Session.Save();
                Settings.ClearDataCommand?.Execute(default, default);
            }

            if (String.IsNullOrEmpty(Session.Data.defaultUserId))
            {
                Session.Data.GenerateDefaultUserId();
            }

            // The environment is stored so the next launch can detect a switch.
            Session.Data.backendEnvironment = BackendSettings.BackendEnvironment;
            Session.Save();
        }

        private void InstallInternetReachabilityProvider()
        {
            Func<bool> getReachability = () => Application.internetReachability != NetworkReachability.NotReachable;
            if (BackendSettings.BackendEnvironment == BackendEnvironment.stub)
            {
                // The stub backend needs no network, so it counts as always reachable.
                getReachability = () => true;
            }

            manager.InternetReachabilityProvider = new InternetReachabilityProvider(getReachability);
        }

        private void InstallPurchasingManager()
        {
            // The stub store offers only the products enabled in TestSettings.
            store = BackendSettings.BackendEnvironment == BackendEnvironment.stub ? new StoreStub(TestSettings.Products) : new Store();

            manager.PurchasingManager = new Subscription.PurchasingManager(Settings.FeatureName, Settings.NonConsumablesSettings, manager.Service, store, manager.LoginAccessController, manager.SlackMessageSender);
        }


        private void InstallService()
        {
            manager.Service = BackendSettings.BackendEnvironment == BackendEnvironment.stub ?
                            new TellaRelServiceStub(testSettings, Session) :
                            new TellaRelServiceBackend(BackendSettings, manager.LoginAccessController, Settings.XRalvaniaTracking, Settings.BackendSettings.OAuthSettings);
            manager.Disposables.Add(manager.Service);
        }

        private void InstallLoginAccess()
        {

            // The OAuth manager gets the backend's OAuth settings and sends the product's tracking
            // value as an X-Ralvania-Tracking header.
            var oAuthMan = (oAuthManager.BaseManager as OAuthManager);
            oAuthMan.OverrideSettings(BackendSettings.OAuthSettings);
            oAuthMan.AdditionalHeadersParameters.Add("X-Ralvania-Tracking", Settings.XRalvaniaTracking);

            if (BackendSettings.UseFullScreenBrowser())
            {
                // The bridge is parented to this object, so it lives and is destroyed with the
                // installer.
                var bridgeGameObject = new GameObject("GoogleSignInBridge");
                bridgeGameObject.transform.SetParent(transform);
                bridgeGameObject.AddComponent<GoogleSignInBridge>();
            }

            // The stub reads its users from the TextAsset in TestSettings, or gets null when none
            // is assigned.
            var sharedLoginStorage = BackendSettings.BackendEnvironment == BackendEnvironment.stub ? 
                                                                        (ISharedLoginStorage)new SharedLoginStorageStub(testSettings.sharedLoginJsonUsersList ? testSettings.sharedLoginJsonUsersList.text : null) : new SharedLoginStorage();
            manager.LoginAccessController = BackendSettings.BackendEnvironment == BackendEnvironment.stub ? new LoginAccessControllerStub(sharedLoginStorage, Session) : new LoginAccessController(oAuthManager, sharedLoginStorage, Session);
        }

        private void InstallProfileManager()
        {
            var authenticatorProvider = manager.LoginAccessController as IAuthenticatorProvider;
            var userIdProvider = (IUserIdProvider)Session;
            // Installs from a further copy of the already cloned installer asset;
            // authenticatorProvider is null when the login controller doesn't implement
            // IAuthenticatorProvider.
            var profileSystemInstaller = Instantiate(Settings.ProfileSystemInstaller);
            profileSystemInstaller.Install(manager, storage, userIdProvider, authenticatorProvider, Settings, BackendSettings);
        }

        private void InstallAnalytics()
        {

            manager.Analytics = BackendSettings.UseAnalytics ? new AmplitudeAnalytics() : new DebugLogAnalytics();
            // The test API key replaces the product key only when useTestAnalytics is set.
            manager.Analytics.Initialize(TestSettings.useTestAnalytics? TestSettings.amplitudeTestAPIKey : Settings.AmplitudeAPIKey, Settings.RalvaniaAppName);

            // The setters are kept in manager.Disposables and bound to the profile manager and
            // session installed earlier.
            manager.Disposables.Add(new Analytics.AnalyticsProfileIdSetter(manager.ProfileManager, manager.Analytics));
            manager.Disposables.Add(new Analytics.AnalyticsUserIdSetter(Session, manager.Analytics));
        }

        private void InstallRalvaniaEventManager()
        {
            manager.RalvaniaEventManager = new RalvaniaEventManager(manager, BackendSettings.RalvaniaEventEndpoint);
        }

        private void InstallInternetGate()
        {
            manager.InternetGate = new InternetGate(manager);
        }

        private void InstallSlackMessageSender()
        {
            manager.SlackMessageSender = new SlackMessageSender(manager);
        }
        private void InstallDeepLinkListeners()
        {
            manager.DeepLinkManager = new DeepLinkManager(manager);
            manager.StudentPassController = new StudentPassController(manager);
            // Listeners are notified in the order they were added: the student pass controller
            // first, then the stub QA listener.
            manager.DeepLinkManager.AddListener(manager.StudentPassController);
            manager.DeepLinkManager.AddListener(new StubUserQADeepLinkListener());
        }

        #pragma warning restore 649
    }
}
