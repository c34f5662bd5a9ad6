/*
 * Binds the profile list item factory. Each Create call instantiates a new copy of the prefab with
 * its own subcontainer, which ProfileListItemViewInstaller fills using the profile passed to
 * Create.
 */
using TalreLin.AccountServices.Profiles.Views;
using UnityEngine;
using Zenject;

namespace TalreLin.AccountServices.Profiles.Synchronization.View {
    public class ProfileListItemViewFactoryInstaller : MonoInstaller {
        [SerializeField] private ProfileListItemView profileListItemViewPrefab;

        public override void InstallBindings() {
            Container.BindFactory<Ralvania.Profiles.IProfile, ProfileListItemView, ProfileListItemView.Factory>()
                .FromSubContainerResolve()
                .ByNewPrefabInstaller<ProfileListItemViewInstaller>(profileListItemViewPrefab);
        }
    }
}
