/*
 * Zenject installer that binds the shared profile settings and then hands the profile manager and
 * session manager bindings to subclasses. InstallBindings is sealed, so subclasses cannot change
 * the order: avatar bundle, import settings, settings patcher, controller settings, then the two
 * abstract installs.
 */
using TalreLin.AccountServices.Installers;
using TalreLin.AccountServices.Profiles.Controller;
using TalreLin.AccountServices.Profiles.Views;
using Ralvania.Profiles.Synchronization;
using UnityEngine;
using Zenject;

namespace TalreLin.AccountServices.Profiles.Synchronization {
public abstract class ProfileManagerScriptableInstaller : StandaloneScriptableInstaller<ISyncProfileManager> {
    [SerializeField] [InjectOptional] private ProfileAvatarBundle profileAvatarBundle;
    [SerializeField] private ProfileImportSettings profileImportSettings;
    [SerializeField] private ProfileManagementController.Settings profileManagementControllerSettings;

    protected abstract void InstallProfileManager();
    protected abstract void InstallProfileSessionManager();

    public sealed override void InstallBindings() {
        // The serialized avatar bundle is bound only when the container has no binding for it yet.
        // An avatar bundle bound earlier therefore wins over this one.
        if (!Container.HasBinding<ProfileAvatarBundle>()) {
            Container.BindInstance(profileAvatarBundle);
        }

        Container.BindInstance(profileImportSettings);
        Container.BindInterfacesAndSelfTo<ProfileSettingsPatcher>().AsSingle();
        Container.BindInstance(profileManagementControllerSettings);

        InstallProfileManager();
        InstallProfileSessionManager();
    }
}
}
