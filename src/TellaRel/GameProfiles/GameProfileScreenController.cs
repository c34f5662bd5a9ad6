/*
 * Connects the profile management view to the scene's profile manager when the screen launches,
 * starts a refresh that is cancelled when this object is destroyed, and completes the screen when
 * a profile is launched or the account logs out. Listener wiring is kept balanced across repeated
 * launches and destruction.
 */
using UnityEngine;
using Cysharp.Threading.Tasks;
using TellaRel.Profiles.View;
using Ralvania.Profiles;

namespace TellaRel.GameProfiles
{
    [RequireComponent(typeof(GameProfileManagementViewController))]
    public class GameProfileScreenController : ScreenController<valrovia.ViewSystem.View>
    {
        
        [SerializeField] private GameProfileManagementViewController controller;
        [SerializeField] private RalvaniaAccountManagementViewController accountManagement;

        protected override void Launch(ScreenLaunchData screenLaunchData)
        {
            controller.Manager = FindObjectOfType<TellaRelManager>().ProfileManager;
            controller.Refresh(this.GetCancellationTokenOnDestroy()).Forget();
            // Removing before adding means a second Launch does not attach each handler twice;
            // removing a delegate that was never attached has no effect.
            RemoveEventListeners();
            AddEventListeners();
        }

        private void OnProfileLaunched(IProfile profile)
        {
            controller.Close();
            // The view is closed before Complete so it is not left open once the screen finishes.
            Complete(null);
        }

        private void OnLogout()
        {
            Complete(null);
        }

        private void AddEventListeners()
        {
            controller.OnProfileLaunched += OnProfileLaunched;
            accountManagement.OnLogout += OnLogout;
        }

        private void RemoveEventListeners()
        {
            controller.OnProfileLaunched -= OnProfileLaunched;
            accountManagement.OnLogout -= OnLogout;
        }

        private void OnDestroy()
        {
            RemoveEventListeners();
        }
    }
}
