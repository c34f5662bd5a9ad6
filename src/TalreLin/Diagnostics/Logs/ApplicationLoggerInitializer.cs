/*
 * Calls Initialize on the injected logger during installation, which starts replaying buffered
 * messages.
 */
using Zenject;

namespace TalreLin.Diagnostics.Logs
{
    public class ApplicationLoggerInitializer : Installer<ApplicationLoggerInitializer>
    {
        [Inject]
        private IApplicationLogger applicationLogger;
        public override void InstallBindings()
        {
            applicationLogger.Initialize();
        }
    }
}
