/*
 * Launch data for the parent gate, carrying only whether its close button is shown.
 */
namespace TellaRel
{
    public class ParentGateScreenLaunchData : ScreenLaunchData
    {
        private bool showCloseButton;
        public bool ShowCloseButton { get { return showCloseButton; } }

        public ParentGateScreenLaunchData(bool showCloseButton)
        {
            this.showCloseButton = showCloseButton;
        }
    }
}
