/*
 * Screen controller for the loading view whose Launch ignores its launch data.
 */
using TellaRel.Login;
using valrovia.ViewSystem;

namespace TellaRel.Login
{
    public class LoadingScreenViewController: ScreenController<LoadingScreenView>
    {
        protected override void Launch(ScreenLaunchData screenLaunchData)
        {
        }
    }
}
