/*
 * Installs the profile system into a TellaRelManager: Install sets the manager's cloud storage
 * factory, session manager, state manager factory, synchronizer manager and profile manager.
 * Synchronized mode uses the profile service at the backend endpoint and gives each profile a
 * synchronizer built from a metadata part and a state part, resolved through a Zenject container.
 * Local mode seeds a stub service with the profiles saved in device storage and uses a stub
 * synchronizer factory. The factories read the authenticator field when they create services, and
 * that field follows OnAuthenticatorSet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralvania.CloudStorage.Client;
using Ralvania.Profiles;
using Ralvania.Profiles.Service;
using Ralvania.Profiles.Session;
using Ralvania.Profiles.Storage;
using Ralvania.Profiles.Synchronization;
using Ralvania.Profiles.Synchronization.State;
using Ralvania.Synchronization;
using TalreLin.AccountServices.Profiles.Synchronization;
using TalreLin.SceneFieldUtility;
using TellaRel.Backend;
using TellaRel.Login;
using UnityEngine;
using VALROVIA.Backend.Authenticator;
using VALROVIA.Persistence;
using Zenject;

namespace TellaRel.Profiles
{
    /// <summary>
    /// Joins the profile system for the app: the profiles kept on the device and, in Synchronized
    /// mode, on the profile service, each synchronized with its cloud storage through
    /// AccountServices' synchronizers; the sessions that play the game scene; and the game's state
    /// managers.
    /// </summary>
    public abstract class ProfileSystemInstaller : ScriptableObject
    {
        public enum SyncMode
        {
            /// <summary>
            /// Unity stores enum fields as their numbers, so renumbering these values changes what
            /// existing assets select.
            /// </summary>
            Synchronized = 0,
            Local = 1
        }

        [SerializeField] private SyncMode synchronizationMode;
        [SerializeField] private SceneField gameScene;
        /// <summary>
        /// The maximum number of profiles passed to ProfileManager; 6 unless the asset sets another
        /// value.
        /// </summary>
        [SerializeField] private int profileCapacity = 6;
        [SerializeField] private CloudStorageSynchronizer.Settings cloudStorageSynchronizerSettings;

        protected TellaRelManager manager;
        private IProfileSessionManager profileSessionManager;
        private IAuthenticator authenticator;

        public SyncMode SynchronizationMode
        {
            get => synchronizationMode;
            set => synchronizationMode = value;
        }

        public void Install(TellaRelManager manager, IDataStorage storage, IUserIdProvider userIdProvider, IAuthenticatorProvider authenticatorProvider,
            TellaRelProductSettings settings, BackendSettings backendSettings)
        {
            this.manager = manager;
            // Starts from the provider itself when it is also an authenticator. A null provider
            // leaves the field null and attaches no handler.
            authenticator = authenticatorProvider as IAuthenticator;
            // Later authenticators replace the field. The service lambdas read the field when they
            // run, so they pick up the newest one.
            if (authenticatorProvider != null) authenticatorProvider.OnAuthenticatorSet += a => authenticator = a;

            // This service uses an empty cloud folder, unlike the per-profile services below,
            // which use profile.GetCloudFolder().
            manager.ResolveCloudStorageService = () => new CloudStorageService(backendSettings.CloudStorageEndPoint, string.Empty, authenticator);
            // With the default ResolveProfileSessionManager, this is the same cached instance that
            // is bound into the synchronizer container.
            manager.ProfileSessionManager = ResolveProfileSessionManager();
            var stateManagers = ResolveProfileStateManagerFactory();
            manager.ProfileStateManagerFactory = stateManagers;

            var profiles = new ProfileManager(profileCapacity);
            IProfileService service;
            IFactory<IProfile, ISynchronizer<IProfile>> synchronizers;
            if (synchronizationMode == SyncMode.Synchronized)
            {
                service = new ProfileService(backendSettings.ProfileServiceEndPoint, () => authenticator);
                synchronizers = ResolveProfileSynchronizerFactory(profiles, stateManagers, backendSettings);
            }
            else
            {
                // Reads the saved profile list from the key ProfileManagerStorer.storageKey. If
                // that key is absent, the stub service starts with an empty list.
                var stored = storage.HasKey(ProfileManagerStorer.storageKey)
                    ? JsonUtility.FromJson<ProfileManagerState>(storage.GetString(ProfileManagerStorer.storageKey)).profiles
                    : new List<Profile>();
                service = new ProfileServiceStub(stored, 0f);
                synchronizers = new ProfileSynchronizerFactoryStub();
            }
            // Built before SyncProfileManager, which takes this synchronizer manager in its
            // constructor.
            manager.ProfileSynchronizerManager = new ProfileSynchronizerManager(synchronizers);

            var profileManager = new SyncProfileManager(userIdProvider, profiles, service, manager.ProfileSynchronizerManager);
            var storer = new ProfileManagerStorer("Profiles", profileManager, profileManager, storage);
            // Initialized here; its disposal is left to the manager's Disposables.
            storer.Initialize();
            manager.Disposables.Add(storer);
            manager.ProfileManager = profileManager;
        }

        /// <summary>Each profile's synchronizer: its metadata and its game state, each with its cloud file.</summary>
        private IFactory<IProfile, ISynchronizer<IProfile>> ResolveProfileSynchronizerFactory(IProfileManager profiles, IFactory<IProfile, IProfileStateManager> stateManagers, BackendSettings backendSettings)
        {
            // A fresh container is made for each Install call and is used only to build the
            // synchronizer parts; its bindings supply their constructor arguments.
            var container = new DiContainer();
            container.Bind<IProfileCloudResourcePathProvider>().To<ApplicationBundleIdentifierCloudResourcePathProvider>().AsSingle();
            container.BindInstance(ResolveProfileSessionManager());
            // Session state managers come from the same factory the manager uses, created for the
            // session's profile.
            container.BindInstance<IFactory<IProfileSession, IProfileStateManager>>(new Factory<IProfileSession, IProfileStateManager>(session => stateManagers.Create(session.Profile)));
            container.BindInstance<IFactory<IProfile, ICloudStorageServiceWithRefreshableToken>>(
                new Factory<IProfile, ICloudStorageServiceWithRefreshableToken>(profile => new CloudStorageService(backendSettings.CloudStorageEndPoint, profile.GetCloudFolder(), authenticator)));
            container.BindInstance(cloudStorageSynchronizerSettings ?? new CloudStorageSynchronizer.Settings());
            container.BindInstance(profiles);
            foreach (var trigger in ResolveProfileStateSynchronizerTriggers())
            {
                // Each trigger is bound only for injection into the state synchronizer, so the
                // metadata synchronizer receives none. With no triggers from the subclass, the
                // state synchronizer receives none either.
                container.Bind<ISynchronizationTrigger>().FromInstance(trigger).WhenInjectedInto<TalreLin.AccountServices.Profiles.Synchronization.ProfileStateCloudSynchronizer>();
            }
            // Two parts per profile, metadata first and then state. The extra Instantiate argument
            // supplies the profile, which has no binding in the container.
            var parts = new IFactory<IProfile, ISynchronizer<IProfile>>[]
            {
                new Factory<IProfile, ISynchronizer<IProfile>>(profile => container.Instantiate<TalreLin.AccountServices.Profiles.Synchronization.ProfileMetadataCloudSynchronizer>(new object[] { profile })),
                new Factory<IProfile, ISynchronizer<IProfile>>(profile => container.Instantiate<TalreLin.AccountServices.Profiles.Synchronization.ProfileStateCloudSynchronizer>(new object[] { profile }))
            };
            // Each Create call builds a new ProfileSynchronizer for that profile, and through the
            // part factories new part synchronizers as well.
            return new Factory<IProfile, ISynchronizer<IProfile>>(profile => new ProfileSynchronizer(profile, parts, null));
        }

        protected abstract IFactory<IProfile, IProfileStateManager> ResolveProfileStateManagerFactory();

        /// <summary>
        /// Subclasses override this to add triggers; the default adds none.
        /// </summary>
        protected virtual IEnumerable<ISynchronizationTrigger> ResolveProfileStateSynchronizerTriggers() => Enumerable.Empty<ISynchronizationTrigger>();

        /// <summary>One session manager for the installer, playing its game scene.</summary>
        protected virtual IProfileSessionManager ResolveProfileSessionManager()
            => profileSessionManager ??= new ProfileSessionManager(gameScene.SceneName);

        /// <summary>
        /// Wraps a delegate as an IFactory so that lambdas can be used where factories are
        /// expected. Each Create calls the delegate again.
        /// </summary>
        private sealed class Factory<TParam, TValue> : IFactory<TParam, TValue>
        {
            private readonly Func<TParam, TValue> create;

            public Factory(Func<TParam, TValue> create)
            {
                this.create = create;
            }

            public TValue Create(TParam param) => create(param);
        }
    }
}
