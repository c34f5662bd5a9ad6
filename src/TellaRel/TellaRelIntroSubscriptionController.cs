/*
 * An intro-controller variant that opens the subscription flow right away, or waits behind the
 * no-connection popup when the internet is unreachable. After login it fetches backend user data,
 * hides the loading screen and spinner, and then lets the base class handle the data. Here
 * OnNoAccessToGame leads to the subscription menu and GoToGameOrAppsHub leads to the game.
 */
using System;
using TellaRel.Service;
using UniRx;
using UnityEngine;

namespace TellaRel
{
    public class TellaRelIntroSubscriptionController : TellaRelIntroController
    {
        protected override void Start()
        {            
            manager = FindObjectOfType<TellaRelManager>();
            if (Application.isEditor && manager == null)
            {
                Debug.LogError("you are probably trying to run the TellaRelGameMenu scene directly, which won't work. Run the TellaRelIntro scene and get to the game to test this scene");
            }


            if (manager.IsInternetReachable)
            {
                GoToSubscription();
            }
            else
            {
                // The popup is given GoToSubscription to run later, and its subscription is tied
                // to this component's lifetime.
                manager.InternetGate
                    .ShowNoConnectionPopup(GoToSubscription)
                    .AddTo(this);
            }            
        }

        protected override void OnLoginComplete()
        {
            Debug.Log($"TellaRelIntroSubscriptionController.OnLoginComplete");
            manager.Service
                .GetUserData(manager.LoginAccessController.CurrentUserID)
                .Subscribe(OnBackendUserDataReturned, OnBackendUserDataRequestFail)
                .AddTo(this);
        }

        protected override void OnBackendUserDataReturned(UserData userData)
        {
            Debug.Log($"TellaRelIntroSubscriptionController OnBackendUserDataReturned");            
            // The loading UI is hidden before the base handler runs.
            loadingScreen.Complete();
            manager.Spinner.gameObject.SetActive(false);
            base.OnBackendUserDataReturned(userData);
        }

        protected override void GoToGameOrAppsHub()
        {
            manager.GoToGame();
        }

        protected override void OnNoAccessToGame()
        {
            manager.GoToSubscriptionMenu();
        }
    }
}
