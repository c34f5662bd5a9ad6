/*
 * Metadata cloud synchronizer that stores a profile's metadata under the provider's "metadata"
 * path. After each local write, it tells the profile manager the profile changed. The constructor
 * creates the storage service for this profile from the injected factory and fixes the remote path
 * once.
 */
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using Ralvania.Profiles;
using Ralvania.Profiles.Synchronization.Metadata;
using Ralvania.Synchronization;
using Zenject;

namespace TalreLin.AccountServices.Profiles.Synchronization {
public class ProfileMetadataCloudSynchronizer : Ralvania.Profiles.Synchronization.Metadata.ProfileMetadataCloudSynchronizer {
    private readonly IProfileManager profileManager;
    private readonly IProfileCloudResourcePathProvider profileCloudResourcePathProvider;

    public ProfileMetadataCloudSynchronizer(
        IProfileManager profileManager,
        IProfileCloudResourcePathProvider profileCloudResourcePathProvider,
        IProfile entity, IFactory<IProfile, ICloudStorageServiceWithRefreshableToken> cloudStorageService,
        IEnumerable<ISynchronizationTrigger> triggers, CloudStorageSynchronizer.Settings settings) : base(entity,
        cloudStorageService.Create(entity), triggers, settings) {
        this.profileManager = profileManager;
        RemoteResourcePath = profileCloudResourcePathProvider.GetRemoteResourcePath(entity, "metadata");
    }

    public override string RemoteResourcePath { get; }

    public override UniTask SetLocal(ICommit commit, CancellationToken cancellationToken = new CancellationToken()) {
        var task = base.SetLocal(commit, cancellationToken);

        // The update is not awaited, so SetLocal returns the base task without waiting for the
        // manager update. That update only runs after UpdateProfileAsync yields once.
        UpdateProfileAsync().Forget();

        return task;
    }

    private async UniTask UpdateProfileAsync() {
        await UniTask.Yield();

        // Profiles the manager no longer contains are skipped rather than updated.
        if (profileManager.Contains(Entity)) {
            profileManager.Update(Entity);
        }
    }
}
}
