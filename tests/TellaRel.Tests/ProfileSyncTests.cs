/*
 * Tests profile synchronization against the shared backend fixture, with a second
 * CloudStorageService on the same cloud folder standing in for another device that edits a
 * profile. ProfileSystem builds the profile stack in a Zenject container. It keeps one in-memory
 * GameState per profile id, gives each profile its own cloud storage, and uses a
 * ProfileSynchronizer that runs a metadata and a state cloud synchronizer. The tests change local
 * or cloud state, call Synchronize on SyncProfileManager, and check game states, cloud contents
 * and synchronizer states. Two further tests cover the user-backend synchronizer and saving and
 * loading profiles through ProfileManagerStorer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Ralvania.CloudStorage.Client;
using Ralvania.CloudStorage.Models;
using Ralvania.Profiles;
using Ralvania.Profiles.Service;
using Ralvania.Profiles.Session;
using Ralvania.Profiles.Storage;
using Ralvania.Profiles.Synchronization;
using Ralvania.Profiles.Synchronization.State;
using Ralvania.Synchronization;
using TalreLin.AccountServices.Profiles.Synchronization;
using TellaRel.Login;
using UnityEngine;
using UserBackend.Student;
using VALROVIA.Backend.UserBackend;
using VALROVIA.Persistence;
using Xunit;
using Zenject;
using Commit = TellaRel.Synchronization.Commit;

namespace TellaRel.Tests
{
    /// <summary>A game's state for one profile, in memory.</summary>
    internal class GameState : IProfileStateManager
    {
        /// <summary>
        /// Subscribe passes this list and the observer to Unsubscriber, so disposing the
        /// subscription works on the same list that UpdateState notifies.
        /// </summary>
        private readonly List<IObserver<ICommit>> observers = new List<IObserver<ICommit>>();
        /// <summary>
        /// Public so tests can read the current commit directly; assigning it, like SetState,
        /// notifies no observer.
        /// </summary>
        public ICommit State;

        public IDisposable Subscribe(IObserver<ICommit> observer)
        {
            observers.Add(observer);
            return new Unsubscriber<ICommit>(observers, observer);
        }

        public ICommit GetState() => State;

        /// <summary>
        /// Replaces the state silently, unlike UpdateState; tests use it to preset a state.
        /// </summary>
        public void SetState(ICommit state) => State = state;

        public void Initialize()
        {
        }

        public void UpdateState(ICommit commit)
        {
            // The state is stored before notifying, so an observer that calls GetState already
            // sees the new commit.
            State = commit;
            // Iterating a copy lets an observer subscribe or unsubscribe during notification
            // without breaking the loop.
            foreach (var observer in observers.ToList()) observer.OnNext(commit);
        }

        public void Dispose()
        {
        }
    }

    public class ProfileSyncTests : IClassFixture<BackendFixture>
    {
        private readonly BackendFixture backend;

        public ProfileSyncTests(BackendFixture backend)
        {
            this.backend = backend;
            // Every test instance points Unity's persistent data path at the fixture's folder, so
            // local saves land there.
            Application.persistentDataPath = backend.DataFolder;
        }

        /// <summary>
        /// Adapts a lambda to Zenject's IFactory, so the tests can supply factories inline.
        /// </summary>
        private class Factory<TParam, TValue> : IFactory<TParam, TValue>
        {
            private readonly Func<TParam, TValue> create;

            public Factory(Func<TParam, TValue> create)
            {
                this.create = create;
            }

            public TValue Create(TParam param) => create(param);
        }

        /// <summary>
        /// For example, Score(3, 10) gives the bytes of "score 3" with timestamp metadata "10".
        /// </summary>
        private static ICommit Score(int score, long timestamp)
            => new Commit(Encoding.UTF8.GetBytes("score " + score), new Dictionary<string, string> { { Commit.TimestampKey, timestamp.ToString() } });

        /// <summary>The profile manager with AccountServices' synchronizers, as the profile system installer joins them.</summary>
        private (SyncProfileManager, ProfileSynchronizerManager, Dictionary<string, GameState>, LoginAccessController) ProfileSystem()
        {
            var (controller, settings, _) = backend.SignIn();
            var states = new Dictionary<string, GameState>();
            var container = new DiContainer();
            container.Bind<IProfileCloudResourcePathProvider>().To<ApplicationBundleIdentifierCloudResourcePathProvider>().AsSingle();
            container.BindInstance<IProfileSessionManager>(new ProfileSessionManager("Game"));
            // Returns the same GameState for a profile id each time, creating it on first use. The
            // synchronizers and the test's states dictionary therefore share one object.
            container.BindInstance<IFactory<IProfileSession, IProfileStateManager>>(new Factory<IProfileSession, IProfileStateManager>(s => states.TryGetValue(s.Profile.Id, out var g) ? g : states[s.Profile.Id] = new GameState()));
            container.BindInstance<IFactory<IProfile, ICloudStorageServiceWithRefreshableToken>>(
                new Factory<IProfile, ICloudStorageServiceWithRefreshableToken>(p => new CloudStorageService(settings.CloudStorageEndPoint, p.GetCloudFolder(), controller)));
            container.BindInstance(new CloudStorageSynchronizer.Settings());
            var profiles = new ProfileManager(6);
            container.BindInstance<IProfileManager>(profiles);
            // Instantiate passes the profile as an extra argument, so each child synchronizer gets
            // both the container's bindings and its profile.
            var children = new IFactory<IProfile, ISynchronizer<IProfile>>[]
            {
                new Factory<IProfile, ISynchronizer<IProfile>>(p => container.Instantiate<TalreLin.AccountServices.Profiles.Synchronization.ProfileMetadataCloudSynchronizer>(new object[] { p })),
                new Factory<IProfile, ISynchronizer<IProfile>>(p => container.Instantiate<TalreLin.AccountServices.Profiles.Synchronization.ProfileStateCloudSynchronizer>(new object[] { p }))
            };
            // Each profile's synchronizer runs both children above.
            var synchronizers = new ProfileSynchronizerManager(new Factory<IProfile, ISynchronizer<IProfile>>(p => new ProfileSynchronizer(p, children, null)));
            var manager = new SyncProfileManager(null, profiles, new ProfileService(settings.ProfileServiceEndPoint, () => controller), synchronizers);
            return (manager, synchronizers, states, controller);
        }

        [Fact]
        public void AProfileEditedOnAnotherDeviceComesBackAtTheNextSync()
        {
            var (manager, synchronizers, states, controller) = ProfileSystem();
            // SynchronizedCreate creates the profile and synchronizes it, so its synchronizer is
            // already Synchronized.
            var mia = manager.SynchronizedCreate("Mia").Result();
            Assert.Equal(SynchronizationState.Synchronized, synchronizers.GetOrCreate(mia).State);
            // A local score 3 at timestamp 10 is pushed by the next Synchronize(mia).
            states[mia.Id].UpdateState(Score(3, 10));
            manager.Synchronize(mia).Result();

            var otherDevice = new CloudStorageService(backend.Settings().CloudStorageEndPoint, mia.GetCloudFolder(), controller);
            var path = "com.tellarel.app/state";
            var current = otherDevice.GetMetadata(path).Result();
            // Confirms the earlier push reached the cloud before the other device overwrites it.
            Assert.Equal("10", current.metadata[Commit.TimestampKey]);
            // The identifier just read makes this an update of the current cloud version; the new
            // score 7 carries the later timestamp 20.
            otherDevice.Update(new UpdateRequest { File = Score(7, 20).Data, Metadata = Score(7, 20).Metadata, Identifier = current.GetIdentifier() }, path).Result();

            // Synchronize with no profile synchronizes every profile, pulling score 7 into Mia's
            // game state while keeping her nickname.
            manager.Synchronize().Result();
            Assert.Equal("score 7", Encoding.UTF8.GetString(states[mia.Id].State.Data));
            Assert.Contains(manager, p => p.Id == mia.Id && p.Nickname == "Mia");
        }

        [Fact]
        public void ALocalChangeOverAStaleCloudVersionGivesTheConflictState()
        {
            var (manager, synchronizers, states, controller) = ProfileSystem();
            var leo = manager.SynchronizedCreate("Leo").Result();
            states[leo.Id].UpdateState(Score(1, 10));
            manager.Synchronize(leo).Result();

            var otherDevice = new CloudStorageService(backend.Settings().CloudStorageEndPoint, leo.GetCloudFolder(), controller);
            var current = otherDevice.GetMetadata("com.tellarel.app/state").Result();
            // The other device replaces the cloud state but keeps timestamp 10, the same as the
            // version Leo last pushed.
            otherDevice.Update(new UpdateRequest { File = Score(11, 10).Data, Metadata = Score(11, 10).Metadata, Identifier = current.GetIdentifier() }, "com.tellarel.app/state").Result();

            // The local change at timestamp 30 now meets a cloud version that differs from the one
            // it was based on.
            states[leo.Id].UpdateState(Score(2, 30));
            // The first sync must fail with a SynchronizationException whose state is Conflict,
            // and the synchronizer must keep that state.
            Assert.Equal(SynchronizationState.Conflict, Assert.IsAssignableFrom<SynchronizationException>(Awaiting.Error(() => manager.Synchronize(leo).Result())).State);
            Assert.Equal(SynchronizationState.Conflict, synchronizers.GetOrCreate(leo).State);

            // Synchronizing again resolves the conflict in favour of the local commit, so the
            // cloud ends up with "score 2".
            manager.Synchronize(leo).Result();
            Assert.Equal(SynchronizationState.Synchronized, synchronizers.GetOrCreate(leo).State);
            Assert.Equal("score 2", Encoding.UTF8.GetString(otherDevice.Get("com.tellarel.app/state").Result().Data));
        }

        [Fact]
        public void TheUserBackendSynchronizerPullsANicknameChangedOnTheBackendAndPushesALocalRename()
        {
            var (controller, settings, _) = backend.SignIn("teacher");
            var client = new UserBackendClient(settings.UserBackendEndPoint, () => controller);
            var students = new StudentService(client);
            var mia = new Profile("p1", "Mia");
            var teacher = new TellaRel.Host.AccountServicesExample.TeacherAccount();
            // The teacher account object is passed for two parameters; the synchronizer works on
            // the profile held by this one-profile manager.
            var synchronizer = new ProfileUserBackendSynchronizer(mia, new ProfileManager(new[] { mia }), teacher, teacher, students, new GroupService(client), null);

            // The rename happens on the backend first, so the next sync must pull it. The group
            // "Class 2B" comes from the fixture's backend data.
            students.UpdateStudent(new UserStudentInfo("p1", "Mia B.")).Result();
            synchronizer.Synchronize().Result();
            Assert.Equal("Mia B.", mia.Nickname);
            Assert.Equal("Class 2B", Assert.Single(mia.GetGroups()).Name);

            // The local rename must now be pushed, replacing the backend's user name.
            mia.Nickname = "Mimi";
            synchronizer.Synchronize().Result();
            Assert.Equal("Mimi", students.GetStudent("p1").Result().UserName);
            Assert.Equal(SynchronizationState.Synchronized, synchronizer.State);
        }

        [Fact]
        public void TheStorerSavesTheProfilesAndLoadsThemBack()
        {
            // A fresh storage name per run keeps earlier runs' saved profiles out of the test.
            var storage = new DataPersistence("storer-" + Guid.NewGuid().ToString("N"));
            var first = new SyncProfileManager(null, new ProfileManager(6), new ProfileServiceStub(new Profile[0], 0), new ProfileSynchronizerManager(new ProfileSynchronizerFactoryStub()));
            // The storer is initialized before the profile is created and chosen, so it must save
            // those later changes.
            new ProfileManagerStorer("Profiles", first, first, storage).Initialize();
            first.SynchronizedCreate("Ana").Result();
            first.Current = first.First();

            var second = new SyncProfileManager(null, new ProfileManager(6), new ProfileServiceStub(new Profile[0], 0), new ProfileSynchronizerManager(new ProfileSynchronizerFactoryStub()));
            // A fresh manager with a new storer on the same storage must load the saved profile
            // and the current choice.
            new ProfileManagerStorer("Profiles", second, second, storage).Initialize();
            Assert.Equal("Ana", Assert.Single(second).Nickname);
            Assert.Equal(first.Current.Id, second.Current.Id);
            Assert.True(storage.HasKey(ProfileManagerStorer.storageKey));
        }
    }
}
