/*
 * Each time the application resumes from pause, this opens the quick game menu if three conditions
 * hold. The feature must be enabled in settings, no loaded scene may be on the exempt list, and
 * the profile manager must hold at least two profiles. The exempt list joins a fixed set of scene
 * names with names from a serialized asset and from the manager's settings, gathered once in
 * Start.
 */
using System.Collections.Generic;
using System.Linq;
using Ralvania.Profiles;
using UniRx;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TellaRel
{
    [RequireComponent(typeof(TellaRelManager))]
    public class QuickGameProfileMenuLauncher : MonoBehaviour
    {
        [SerializeField]
        QuickMenuLauncherUnaffectedScenes tellaRelUnaffectedScenes;

        TellaRelManager tellaRelManager;

        List<string> allUnaffectedScenes = new List<string>();
        /// <summary>
        /// The built-in exempt scenes are yielded fresh on every enumeration rather than stored in
        /// allUnaffectedScenes.
        /// </summary>
        IEnumerable<string> allUnaffectedTellaRelScenes
        {
            get
            {
                yield return TellaRelSceneNames.Intro;
                yield return TellaRelSceneNames.GameMenu;
                yield return TellaRelSceneNames.QuickGameMenu;
                yield return TellaRelSceneNames.AppsHub;
                yield return TellaRelSceneNames.SubscriptionMenu;
                yield return TellaRelSceneNames.LoginMenu;
            }
        }

        void Start()
        {
            tellaRelManager = GetComponent<TellaRelManager>();

            allUnaffectedScenes.AddRange(tellaRelUnaffectedScenes.scenes);
            allUnaffectedScenes.AddRange(tellaRelManager.Settings.QuickMenuLauncherUnaffectedScenes);

            Observable.EveryApplicationPause()
                .Subscribe(OnApplicationPaused)
                .AddTo(this);
        }

        void OnApplicationPaused(bool applicationPaused)
        {
            if (tellaRelManager == null || tellaRelManager.Settings.QuickGameProfileOnFocusEnabled == false)
            {
                return;
            }

            // Pause events also fire when the application pauses; only a resume (false) continues.
            if (applicationPaused)
            {
                return;
            }

            if (IsCurrentSceneUnaffected())
            {
                return;
            }

            IProfileManager profileManager = tellaRelManager.ProfileManager;
            // Zero or one profile skips the menu.
            if (profileManager.Count < 2)
            {
                return;
            }

            tellaRelManager.GoToQuickGameMenu();
        }

        bool IsCurrentSceneUnaffected()
        {
            // Every loaded scene is checked, not just the active one, so an exempt scene loaded
            // alongside others blocks the menu.
            return SceneManager.GetAllScenes().Any(currentScene =>
                allUnaffectedScenes.Any(unaffectedScene => unaffectedScene == currentScene.name)
                || allUnaffectedTellaRelScenes.Any(unaffectedSceneName => unaffectedSceneName == currentScene.name)
                );
        }
    }
}
