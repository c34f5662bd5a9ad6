/*
 * Binds the settings for ApplicationLogger only, registers it as a non-lazy singleton under its
 * interfaces, and resolves it immediately.
 */
using Zenject;

namespace TalreLin.Diagnostics.Logs
{
    public class ApplicationLoggerInstaller : Installer<ApplicationLogger.Settings, ApplicationLoggerInstaller>
    {
        private readonly ApplicationLogger.Settings settings;

        public ApplicationLoggerInstaller(ApplicationLogger.Settings settings)
        {
            this.settings = settings;
        }

        public override void InstallBindings()
        {
            Container.BindInstance(settings).WhenInjectedInto<ApplicationLogger>();
		
            Container.BindInterfacesAndSelfTo<ApplicationLogger>().AsSingle().NonLazy();
		
            // Resolving at install time creates the instance now, so it subscribes to log messages
            // straight away.
            Container.Resolve<IApplicationLogger>();
        }
    }
}
