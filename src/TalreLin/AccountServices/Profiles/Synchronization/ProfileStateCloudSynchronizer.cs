/*
 * State cloud synchronizer for one profile, storing state under the provider's "state" path. The
 * constructor gets or creates the profile's session, builds a state manager for it and a storage
 * service for the profile, and passes both to the base.
 */
using System.Collections.Generic;
using Ralvania.Profiles;
using Ralvania.Profiles.Session;
using Ralvania.Profiles.Synchronization.State;
using Ralvania.Synchronization;
using Zenject;

namespace TalreLin.AccountServices.Profiles.Synchronization {
public class ProfileStateCloudSynchronizer : Ralvania.Profiles.Synchronization.State.ProfileStateCloudSynchronizer {
	public ProfileStateCloudSynchronizer(
		IProfileCloudResourcePathProvider profileCloudResourcePathProvider,
		IProfile entity,
		IProfileSessionManager profileSessionManager,
		IFactory<IProfileSession, IProfileStateManager> stateManager,
		IFactory<IProfile, ICloudStorageServiceWithRefreshableToken> cloudStorageService,
		IEnumerable<ISynchronizationTrigger> triggers, CloudStorageSynchronizer.Settings settings) : base(entity,
		stateManager.Create(profileSessionManager.GetOrCreate(entity)), cloudStorageService.Create(entity), triggers,
		settings) {
		RemoteResourcePath = profileCloudResourcePathProvider.GetRemoteResourcePath(entity, "state");
	}

	public override string RemoteResourcePath { get; }

	/// <summary>
	/// Resets the state manager's state to null before the base cleanup runs.
	/// </summary>
	public override void Dispose() {
		StateManager.SetState(null);
		base.Dispose();
	}
}
}
