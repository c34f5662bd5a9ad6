/*
 * Synchronizes one entity's data with a single file in cloud storage, through commits that the
 * derived class reads, writes and builds. Each run remembers the cloud identifier and the commit
 * last known to match it. These two values decide whether a run pushes, does nothing, or downloads
 * and compares. Writes carry the identifier they replace, so the cloud can refuse one made over a
 * stale version; that refusal becomes a Conflict failure.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using Ralvania.CloudStorage;
using Ralvania.CloudStorage.Models;

namespace Ralvania.Synchronization
{
    public static class CloudStorageSynchronizer
    {
        [Serializable]
        public class Settings
        {
            /// <summary>Seconds one synchronization may take before it is given up.</summary>
            public float timeout = 30f;
        }
    }

    /// <summary>
    /// Keeps a local commit and a cloud file in step: a local change is written over the version
    /// last synchronized, and a cloud refusal of that stale version is reported as Conflict;
    /// otherwise the newer of the two commits wins.
    /// </summary>
    public abstract class CloudStorageSynchronizer<T> : SynchronizerBase<T>
    {
        private readonly CloudStorageSynchronizer.Settings settings;
        /// <summary>
        /// Cloud identifier of the file version last read or written; null until a run has read or
        /// written the file.
        /// </summary>
        private string identifier;
        /// <summary>
        /// The commit known to match the cloud file at identifier; a local commit different from it
        /// counts as a local change.
        /// </summary>
        private ICommit lastSynchronized;

        protected CloudStorageSynchronizer(T entity, ICloudStorageService cloudStorage, IEnumerable<ISynchronizationTrigger> triggers, CloudStorageSynchronizer.Settings settings) : base(entity, triggers)
        {
            CloudStorage = cloudStorage;
            // A null settings gives the default 30-second timeout.
            this.settings = settings ?? new CloudStorageSynchronizer.Settings();
        }

        protected ICloudStorageService CloudStorage { get; }

        /// <summary>The file's path in the entity's cloud storage; set by the derived class.</summary>
        public abstract string RemoteResourcePath { get; }

        public abstract UniTask<ICommit> GetLocal(CancellationToken cancellationToken = default);

        public abstract UniTask SetLocal(ICommit commit, CancellationToken cancellationToken = default);

        protected abstract ICommit CreateCommit(byte[] data, IDictionary<string, string> metadata);

        protected override async UniTask<SynchronizationState> SynchronizeState(SynchronizationState state, int requestId, CancellationToken cancellationToken)
        {
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                // The linked source cancels after settings.timeout seconds or when the caller
                // cancels, whichever comes first, and every call below sees that one token.
                timeout.CancelAfter(TimeSpan.FromSeconds(settings.timeout));
                var token = timeout.Token;
                var local = await GetLocal(token);
                // If the previous run ended Synchronized and the local commit has changed since,
                // the local commit is written over the last known version without reading the
                // cloud first.
                if (state == SynchronizationState.Synchronized && identifier != null && local != null && !local.Equals(lastSynchronized))
                {
                    await Push(local, identifier, token);
                    return SynchronizationState.Synchronized;
                }

                var metadata = await CloudStorage.GetMetadata(RemoteResourcePath, token);
                if (metadata == null)
                {
                    // When there is no cloud file yet, the local commit is uploaded with no
                    // identifier to replace; with no local data either, the run reports
                    // Synchronized and does nothing.
                    if (local != null) await Push(local, null, token);
                    return SynchronizationState.Synchronized;
                }
                // Cloud and local are both unchanged since the last run, so nothing is downloaded.
                if (metadata.GetIdentifier() == identifier && local != null && local.Equals(lastSynchronized))
                {
                    return SynchronizationState.Synchronized;
                }

                var file = await CloudStorage.Get(RemoteResourcePath, token);
                var remote = CreateCommit(file.Data, file.Metadata.metadata);
                // A missing local commit counts as older, so the remote one is taken. For example,
                // a newer local commit gives a negative order and is pushed over the downloaded
                // version, while equal commits only record the identifier.
                var order = local == null ? 1 : local.CompareTo(remote);
                if (order > 0)
                {
                    await SetLocal(remote, token);
                    identifier = file.Metadata.GetIdentifier();
                    lastSynchronized = remote;
                }
                else if (order < 0)
                {
                    await Push(local, file.Metadata.GetIdentifier(), token);
                }
                else
                {
                    identifier = file.Metadata.GetIdentifier();
                    lastSynchronized = local;
                }
                return SynchronizationState.Synchronized;
            }
        }

        private async UniTask Push(ICommit local, string overIdentifier, CancellationToken cancellationToken)
        {
            try
            {
                var written = await CloudStorage.Update(new UpdateRequest { File = local.Data, Metadata = local.Metadata, Identifier = overIdentifier }, RemoteResourcePath, cancellationToken);
                // The identifier and commit are recorded only after the write succeeds.
                identifier = written.GetIdentifier();
                lastSynchronized = local;
            }
            catch (CloudStorageException e) when (e.IsConflict)
            {
                throw new SynchronizationException(SynchronizationState.Conflict, e);
            }
        }
    }
}
