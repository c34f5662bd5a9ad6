/*
 * Combines every registered per-profile synchronizer into one composite for a profile. The query
 * is lazy, so the factories are only invoked with the profile when the base enumerates it.
 */
using System.Collections.Generic;
using System.Linq;
using Ralvania.Profiles;
using Ralvania.Synchronization;
using Zenject;

namespace TalreLin.AccountServices.Profiles.Synchronization {
public class ProfileSynchronizer : CompositeSynchronizer<IProfile> {
	public ProfileSynchronizer(IProfile entity,
		IEnumerable<IFactory<IProfile, ISynchronizer<IProfile>>> synchronizers,
		IEnumerable<ISynchronizationTrigger> triggers) : base(entity,
		from factory in synchronizers select factory.Create(entity), triggers) { }
}
}
