/*
 * Subcontainer installer for a list item that has a synchronizer. It binds the synchronizer's
 * profile, the synchronizer itself and a single ProfileViewRefresher, then runs the status
 * installer.
 */
using TalreLin.AccountServices.Profiles.Controller;
using TalreLin.AccountServices.Profiles.Views;
using Ralvania.Profiles;
using Ralvania.Synchronization;
using Zenject;

namespace TalreLin.AccountServices.Profiles.Synchronization.View {
public class ProfileListItemViewWithSynchronizationInstaller : Installer<ProfileListItemViewWithSynchronizationInstaller>
	{
		[Inject]
		private ISynchronizer<IProfile> profileSynchronizer;

		public override void InstallBindings() {
			Container.BindInstance(profileSynchronizer.Entity);
			Container.BindInstance(profileSynchronizer);

			Container.BindInterfacesAndSelfTo<ProfileViewRefresher>().AsSingle();
			// Runs after the bindings above, so the status installer's optional synchronizer field
			// can be injected from them.
			Installer<ProfileListItemSynchonizationStatusInstaller>.Install(Container);
		}
	}
}
