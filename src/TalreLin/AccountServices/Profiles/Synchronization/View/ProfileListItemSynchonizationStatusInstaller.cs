/*
 * Binds a profile's synchronizer and a status view controller when a synchronizer was injected.
 * Otherwise it hides the status view.
 */
using Ralvania.Profiles;
using Ralvania.Synchronization;
using Zenject;

namespace TalreLin.AccountServices.Profiles.Synchronization.View {
public class ProfileListItemSynchonizationStatusInstaller : Installer<ProfileListItemSynchonizationStatusInstaller> {
    [InjectOptional] private ISynchronizationStatusView statusView;
    [InjectOptional] private ISynchronizer<IProfile> synchronizer;

    public override void InstallBindings() {
        if (synchronizer is not null) {
            // Rebound as the non-generic ISynchronizer, which is the type the status view
            // controller's constructor takes.
            Container.Bind<ISynchronizer>().FromInstance(synchronizer);
            Container.BindInterfacesTo<SynchronizationStatusViewController>().AsSingle();
        }
        else {
            statusView.SetVisible(false);
        }
    }
}
}
