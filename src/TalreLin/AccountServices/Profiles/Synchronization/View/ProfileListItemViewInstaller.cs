/*
 * Subcontainer installer for one list item. It binds the injected profile instance and a single
 * ProfileViewRefresher, together with its interfaces.
 */
using TalreLin.AccountServices.Profiles.Controller;
using TalreLin.AccountServices.Profiles.Views;
using Ralvania.Profiles;
using Zenject;

namespace TalreLin.AccountServices.Profiles.Synchronization.View {
public class ProfileListItemViewInstaller : Installer<ProfileListItemViewInstaller> {
	[Inject] private Ralvania.Profiles.Profile profile;

	public override void InstallBindings() {
		Container.BindInstance(profile);
		Container.BindInterfacesAndSelfTo<ProfileViewRefresher>().AsSingle();
	}
}
}
