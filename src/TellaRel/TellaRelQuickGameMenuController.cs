/*
 * Launches the game profile screen inside the quick game menu scene. When the screen reports back,
 * an unchanged current profile just unloads the menu scene, while a changed profile reloads the
 * game through the manager.
 */
using TellaRel.Service;
using Ralvania.Profiles;
using Newtonsoft.Json;
using UniRx;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace TellaRel
{

    public class TellaRelQuickGameMenuController : MonoBehaviour
    {
        [SerializeField]
        private ScreenController gameProfileScreen;

        [SerializeField]
        private Button goBackButton;

        private TellaRelManager manager;
        private IProfile current;
        void Start()
        {
            manager = FindObjectOfType<TellaRelManager>();
            // This is captured before the screen opens, so the result can tell by reference
            // comparison whether the profile was switched.
            current = manager.ProfileManager.Current;
            goBackButton.onClick.AddListener(GoBackToGame);
            GoToGameProfile();
        }

        void GoToGameProfile()
        {
            gameProfileScreen.Launch(manager)
                .Subscribe(__ =>
                {
                    if (current == manager.ProfileManager.Current)
                    {
                        GoBackToGame();
                        return;
                    }
                    manager.GoToGame();
                })
                .AddTo(this);
        }
        
        void GoBackToGame()
        {
            SceneManager.UnloadSceneAsync(TellaRelSceneNames.QuickGameMenu);
        }
    }
}
