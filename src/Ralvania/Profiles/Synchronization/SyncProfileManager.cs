/*
 * Keeps the device's profile list in step with the profile service and gives each profile a
 * synchronizer from the SynchronizerManager. A full synchronization fetches the service's profiles
 * and adds or updates the local copies. It then drops online profiles the service no longer lists
 * and runs each remaining profile's synchronizer one after another. Plain list operations pass
 * straight to the wrapped IProfileManager, and Remove also disposes the profile's synchronizer.
 * Observers receive a ProfileManagerState snapshot each time the wrapped manager raises onChanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using Ralvania.Profiles.Service;
using Ralvania.Profiles.Storage;
using Ralvania.Synchronization;
using TellaRel;
using Zenject;

namespace Ralvania.Profiles.Synchronization
{
    /// <summary>
    /// The device's profiles kept in step with the profile service, each with its synchronizer;
    /// observers get the state after each change.
    /// </summary>
    public interface ISyncProfileManager : IProfileManager, IObservable<ProfileManagerState>
    {
        UniTask Synchronize(CancellationToken cancellationToken = default);
        /// <summary>As Synchronize; a profile's failure for which ignoreError returns true does not stop it.</summary>
        UniTask Synchronize(CancellationToken cancellationToken, Func<IProfile, Exception, bool> ignoreError);
        UniTask Synchronize(IProfile profile, CancellationToken cancellationToken = default);
        UniTask<IProfile> SynchronizedCreate(string nickname, CancellationToken cancellationToken = default);
        UniTask SynchronizedDelete(IProfile profile, CancellationToken cancellationToken = default);
    }

    public class ProfileSynchronizationException : SynchronizationException
    {
        /// <summary>
        /// Takes the state of the wrapped exception but uses that exception's inner exception as
        /// the cause when it has one, so the cause is not buried under two wrappers; only a wrapper
        /// without an inner exception becomes the cause itself.
        /// </summary>
        public ProfileSynchronizationException(IProfile profile, SynchronizationException exception) : base(exception.State, exception.InnerException ?? exception)
        {
            Profile = profile;
        }

        public IProfile Profile { get; }
    }

    public class SyncProfileManager : ISyncProfileManager
    {
        private readonly IProfileManager profiles;
        private readonly IProfileService service;
        private readonly SynchronizerManager<IProfile> synchronizers;
        private readonly List<IObserver<ProfileManagerState>> observers = new List<IObserver<ProfileManagerState>>();

        /// <summary>userIdProvider may be null; when another user signs in, the previous user's profiles are dropped.</summary>
        public SyncProfileManager(IUserIdProvider userIdProvider, IProfileManager profiles, IProfileService service, SynchronizerManager<IProfile> synchronizers)
        {
            this.profiles = profiles;
            this.service = service;
            this.synchronizers = synchronizers;
            // Only a concrete ProfileManager exposes onChanged; with any other IProfileManager,
            // observers are never notified.
            if (profiles is ProfileManager manager) manager.onChanged += Notify;
            // An empty keep list drops every online profile, so a user change leaves only the
            // profiles kept on the device.
            if (userIdProvider != null) userIdProvider.OnUserIdModified += _ => DropOnlineProfiles(Enumerable.Empty<string>());
        }

        public IProfile Current
        {
            get => profiles.Current;
            set => profiles.Current = value;
        }

        public int Count => profiles.Count;

        public event ProfileHandler onSelected
        {
            add => profiles.onSelected += value;
            remove => profiles.onSelected -= value;
        }

        public bool Contains(IProfile profile) => profiles.Contains(profile);

        public IProfile Get(string id) => profiles.Get(id);

        public void Add(IProfile profile) => profiles.Add(profile);

        public void Update(IProfile profile) => profiles.Update(profile);

        public void Remove(IProfile profile)
        {
            // Disposal errors are logged, not thrown, so the profile is still removed from the
            // list.
            if (synchronizers.Contains(profile))
            {
                try
                {
                    synchronizers.Remove(profile);
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogException(e);
                }
            }
            profiles.Remove(profile);
        }

        public IEnumerator<IProfile> GetEnumerator() => profiles.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public IDisposable Subscribe(IObserver<ProfileManagerState> observer)
        {
            observers.Add(observer);
            return new Unsubscriber<ProfileManagerState>(observers, observer);
        }

        private void Notify()
        {
            // The snapshot holds only Profile instances, so other IProfile types are left out;
            // current is null when nothing is selected.
            var state = new ProfileManagerState { profiles = profiles.OfType<Profile>().ToList(), current = profiles.Current?.Id };
            // Iterates a copy so an observer may unsubscribe from inside OnNext.
            foreach (var observer in observers.ToList()) observer.OnNext(state);
        }

        public UniTask Synchronize(CancellationToken cancellationToken = default) => Synchronize(cancellationToken, null);

        public async UniTask Synchronize(CancellationToken cancellationToken, Func<IProfile, Exception, bool> ignoreError)
        {
            var remote = await service.GetProfiles(cancellationToken);
            foreach (var profile in remote)
            {
                // Every profile the service returns counts as online; an existing local copy is
                // updated only when its nickname differs or it was not yet marked online.
                profile.online = true;
                var local = profiles.Get(profile.Id) as Profile;
                if (local == null)
                {
                    profiles.Add(profile);
                }
                else if (local.nickname != profile.nickname || !local.online)
                {
                    local.nickname = profile.nickname;
                    local.online = true;
                    profiles.Update(local);
                }
            }
            // Runs after the merge, so profiles held only on the device survive, while online ones
            // the service no longer lists are removed along with their synchronizers.
            DropOnlineProfiles(remote.Select(p => p.Id));
            // Works on a copy of the list and synchronizes one profile at a time. Any
            // cancellation, or the first failure that ignoreError does not accept, ends the loop
            // and leaves later profiles unsynchronized.
            foreach (var profile in profiles.ToList())
            {
                try
                {
                    await Synchronize(profile, cancellationToken);
                }
                catch (Exception e) when (!(e is OperationCanceledException) && ignoreError != null && ignoreError(profile, e))
                {
                }
            }
        }

        private void DropOnlineProfiles(IEnumerable<string> keep)
        {
            // keep is searched once per online profile; the ToList lets Remove change the list
            // during the loop.
            foreach (var stale in profiles.Where(p => p.IsOnline() && !keep.Contains(p.Id)).ToList()) Remove(stale);
        }

        public UniTask Synchronize(IProfile profile, CancellationToken cancellationToken = default)
            => synchronizers.GetOrCreate(profile).Synchronize(cancellationToken);

        public async UniTask<IProfile> SynchronizedCreate(string nickname, CancellationToken cancellationToken = default)
        {
            // The service is called first, so a failure there adds nothing locally; a new GUID
            // string is the proposed id, and the profile the service returns is the one stored.
            var created = await service.CreateProfile(new Profile(Guid.NewGuid().ToString(), nickname), cancellationToken);
            created.online = true;
            profiles.Add(created);
            // If this synchronization throws, the created profile stays in the list.
            await Synchronize(created, cancellationToken);
            return created;
        }

        public async UniTask SynchronizedDelete(IProfile profile, CancellationToken cancellationToken = default)
        {
            // Deleting on the service first means a failed request leaves the local profile and
            // its synchronizer in place.
            await service.DeleteProfile(profile.Id, cancellationToken);
            Remove(profile);
        }
    }

    /// <summary>
    /// Synchronizers that have nothing to synchronize with, for profiles kept on the device only.
    /// </summary>
    public class ProfileSynchronizerFactoryStub : IFactory<IProfile, ISynchronizer<IProfile>>
    {
        /// <summary>
        /// Each call makes a new synchronizer with no triggers, whose synchronization reports
        /// Synchronized at once without any work.
        /// </summary>
        public ISynchronizer<IProfile> Create(IProfile profile) => new LocalSynchronizer(profile);

        private sealed class LocalSynchronizer : SynchronizerBase<IProfile>
        {
            public LocalSynchronizer(IProfile profile) : base(profile, null)
            {
            }

            protected override UniTask<SynchronizationState> SynchronizeState(SynchronizationState state, int requestId, CancellationToken cancellationToken)
                => UniTask.FromResult(SynchronizationState.Synchronized);
        }
    }
}
