/*
 * Registers FileLogger as a singleton with its settings. It then installs ApplicationLogger with
 * deferral on, so messages are buffered until Initialize replays them.
 */
using Zenject;

namespace TalreLin.Diagnostics.Logs
{
    public class FileLoggerInstaller : Installer<FileLogger.Settings, FileLoggerInstaller>
    {
        private readonly FileLogger.Settings settings;

        public FileLoggerInstaller(FileLogger.Settings settings)
        {
            this.settings = settings;
        }

        public override void InstallBindings()
        {
            Container.BindInterfacesAndSelfTo<FileLogger>().AsSingle().WithArguments(settings);

            Installer<ApplicationLogger.Settings, ApplicationLoggerInstaller>.Install(Container, new ApplicationLogger.Settings
            {
                defer = true,
            });
        }
    }
}
