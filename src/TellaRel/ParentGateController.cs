/*
 * Drives the parent gate screen. On launch it rewires the view's events and sets the close button
 * from the launch data; passing the gate completes the screen with a null result, while closing
 * returns to the game.
 */
namespace TellaRel
{
    public class ParentGateController : ScreenController<ParentGateView>
    {
        protected override void Launch(ScreenLaunchData screenLaunchData)
        {
            // Removing before adding keeps handlers from stacking when the same screen is launched
            // again.
            RemoveEventListeners();
            AddEventListeners();
            // The cast throws if launch data of another type is passed.
            ParentGateScreenLaunchData parentGateScreenData = (ParentGateScreenLaunchData) screenLaunchData;
            Screen.ToggleCloseButton(parentGateScreenData.ShowCloseButton);
        }

        void OnClose()
        {
            Manager.GoToGame();
        }

        void OnInstructionAchieved()
        {
            RemoveEventListeners();
            Complete(null);
        }

        void AddEventListeners()
        {
            Screen.OnInstructionAchieved += OnInstructionAchieved;
            Screen.OnClose -= OnClose;
            Screen.OnClose += OnClose;
        }

        void RemoveEventListeners()
        {
            Screen.OnInstructionAchieved -= OnInstructionAchieved;
            Screen.OnClose -= OnClose;
        }

        void OnDestroy()
        {
            RemoveEventListeners();
        }
    }
}
