/*
 * Creates and registers one synchronizer per profile. Online profiles get one from the injected
 * factory, and all others get one from a stub factory.
 */
using Ralvania.Profiles;
using Ralvania.Profiles.Synchronization;
using Ralvania.Synchronization;
using Zenject;

namespace TalreLin.AccountServices.Profiles.Synchronization {
public class ProfileSynchronizerManager : SynchronizerManager<IProfile> {
	private readonly IFactory<IProfile, ISynchronizer<IProfile>> factory;
	private readonly ProfileSynchronizerFactoryStub factoryStub = new ProfileSynchronizerFactoryStub();

	public ProfileSynchronizerManager(IFactory<IProfile, ISynchronizer<IProfile>> factory) {
		this.factory = factory;
	}

	public override ISynchronizer<IProfile> Create(IProfile entity) {
		// A profile can own only one synchronizer, so a second Create for the same profile throws.
		if (this.Contains(entity)) {
			throw new ProfileException(entity, "{0} synchronizer already created");
		}

		var synchronizer =
			map[entity] = entity.IsOnline() ? factory.Create(entity) : factoryStub.Create(entity);
		// A synchronizer that implements the synchronization library's IInitializable is
		// initialized right after it is stored in the map.
		if (synchronizer is Ralvania.Synchronization.IInitializable initializable) {
			initializable.Initialize();
		}

		return synchronizer;
	}
}
}
