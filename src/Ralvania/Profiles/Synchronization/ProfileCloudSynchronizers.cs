/*
 * Two cloud synchronizers for a profile, built on CloudStorageSynchronizer; each defines how to
 * read its local side as a commit and how to apply one. The metadata synchronizer serializes the
 * nickname and groups to UTF-8 JSON, and stamps the commit with the profile's updated ticks under
 * Commit.TimestampKey. The state synchronizer passes commits to and from an IProfileStateManager,
 * and disposes that manager when it is disposed itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Cysharp.Threading.Tasks;
using Ralvania.CloudStorage;
using Ralvania.Synchronization;
using UnityEngine;
using VALROVIA.Backend.UserBackend;
using Commit = TellaRel.Synchronization.Commit;

namespace Ralvania.Profiles.Synchronization.Metadata
{
    /// <summary>
    /// Keeps the profile's nickname and groups in its cloud storage; the later change wins.
    /// </summary>
    public abstract class ProfileMetadataCloudSynchronizer : CloudStorageSynchronizer<IProfile>
    {
        [Serializable]
        private class Data
        {
            public string nickname;
            public List<GroupInfo> groups;
        }

        protected ProfileMetadataCloudSynchronizer(IProfile entity, ICloudStorageServiceWithRefreshableToken cloudStorageService,
            IEnumerable<ISynchronizationTrigger> triggers, CloudStorageSynchronizer.Settings settings) : base(entity, cloudStorageService, triggers, settings)
        {
        }

        public override UniTask<ICommit> GetLocal(CancellationToken cancellationToken = default)
        {
            var profile = Entity as Profile;
            // An entity that is not a Profile still yields its nickname, with no groups and a
            // timestamp of 0.
            var data = new Data { nickname = Entity.Nickname, groups = profile?.groups ?? new List<GroupInfo>() };
            // The ticks are formatted with the invariant culture so that SetLocal can parse them
            // back under any device locale.
            return UniTask.FromResult<ICommit>(CreateCommit(JsonUtility.ToJson(data).GetBytesUtf8(), new Dictionary<string, string>
            {
                { Commit.TimestampKey, (profile?.updated ?? 0).ToString(CultureInfo.InvariantCulture) }
            }));
        }

        public override UniTask SetLocal(ICommit commit, CancellationToken cancellationToken = default)
        {
            // The fields are set directly, not through Nickname or SetGroups, so applying a remote
            // commit raises no onInternalUpdate and does not restamp updated.
            var data = JsonUtility.FromJson<Data>(System.Text.Encoding.UTF8.GetString(commit.Data));
            if (Entity is Profile profile)
            {
                profile.nickname = data.nickname;
                profile.groups = data.groups ?? new List<GroupInfo>();
                // The commit's timestamp is adopted so the next GetLocal reports that same time. A
                // commit without one leaves the profile's timestamp as it was.
                profile.updated = commit.Metadata.TryGetValue(Commit.TimestampKey, out var ticks) ? long.Parse(ticks, CultureInfo.InvariantCulture) : profile.updated;
            }
            return UniTask.CompletedTask;
        }

        protected override ICommit CreateCommit(byte[] data, IDictionary<string, string> metadata) => new Commit(data, metadata);
    }

    internal static class Utf8
    {
        public static byte[] GetBytesUtf8(this string text) => System.Text.Encoding.UTF8.GetBytes(text);
    }
}

namespace Ralvania.Profiles.Synchronization.State
{
    /// <summary>
    /// A profile's game state as commits; observers hear each new local commit.
    /// </summary>
    public interface IProfileStateManager : IObservable<ICommit>, IDisposable
    {
        ICommit GetState();
        /// <summary>Restores the commit as the profile's state; null clears it.</summary>
        void SetState(ICommit state);
        void Initialize();
        void UpdateState(ICommit commit);
    }

    public class ProfileStateSynchronizationException : Exception
    {
        public ProfileStateSynchronizationException(IProfile profile, string message) : base(profile + ": " + message)
        {
            Profile = profile;
        }

        public IProfile Profile { get; }
    }

    /// <summary>
    /// Keeps the profile's game state, through its state manager, in its cloud storage.
    /// </summary>
    public abstract class ProfileStateCloudSynchronizer : CloudStorageSynchronizer<IProfile>
    {
        protected ProfileStateCloudSynchronizer(IProfile entity, IProfileStateManager stateManager, ICloudStorageServiceWithRefreshableToken cloudStorageService,
            IEnumerable<ISynchronizationTrigger> triggers, CloudStorageSynchronizer.Settings settings) : base(entity, cloudStorageService, triggers, settings)
        {
            StateManager = stateManager;
        }

        public IProfileStateManager StateManager { get; }

        public override UniTask<ICommit> GetLocal(CancellationToken cancellationToken = default) => UniTask.FromResult(StateManager.GetState());

        public override UniTask SetLocal(ICommit commit, CancellationToken cancellationToken = default)
        {
            // Per the state manager's contract, a null commit clears the state.
            StateManager.SetState(commit);
            return UniTask.CompletedTask;
        }

        protected override ICommit CreateCommit(byte[] data, IDictionary<string, string> metadata) => new Commit(data, metadata);

        public override void Dispose()
        {
            // The state manager is disposed together with the synchronizer, so it cannot be shared
            // with another owner.
            StateManager.Dispose();
            base.Dispose();
        }
    }
}
