/*
 * Keeps one manager that survives scene loads, binds at most one DemoGame at a time, and links it
 * to TellaRelManager. Add gives the game the current profile id, subscribes to its state and wires
 * its request events to TellaRelManager menus and dialogs. Remove undoes each of these and cancels
 * the sync-status loop. State changes go out through onProfileStateChanged together with the
 * profile that is current at that moment, which is how DemoProfileStateManager hears of them. Two
 * debug actions write a modified state straight to cloud storage or delete every profile, showing
 * the spinner while they run.
 */
using System;
using System.Linq;
using Cysharp.Threading.Tasks;
using Cysharp.Threading.Tasks.Linq;
using Ralvania.CloudStorage;
using Ralvania.CloudStorage.Models;
using TellaRel.RateApp;
using Ralvania.Profiles;
using Ralvania.Profiles.Session;
using Ralvania.Profiles.Synchronization;
using Ralvania.Synchronization;
using UniRx;
using UnityEngine;

namespace TellaRel.Demo
{
    public class DemoGameManager : MonoBehaviour
    {
        private static DemoGameManager instance;

        public event Action<IProfile, DemoGame.State> onProfileStateChanged;
        
        /// <summary>
        /// Created on first access as a new GameObject named after the type and kept across scene
        /// loads. Unity's bool check is also false for a destroyed component, so a destroyed
        /// instance gets replaced instead of returned.
        /// </summary>
        public static DemoGameManager Instance
        {
            get
            {
                if (instance)
                {
                    return instance;
                }

                instance = new GameObject().AddComponent<DemoGameManager>();
                instance.name = instance.GetType().Name;
                DontDestroyOnLoad(instance.gameObject);

                return instance;
            }
        }

        private DemoGame game;
        private System.Threading.CancellationTokenSource cancellationTokenSource;
        private IDisposable subscription;
        private TellaRelManager ralvania;
    
        private void Awake()
        {
            // Finds the TellaRelManager in loaded scenes once. Add and every handler below go
            // through it.
            ralvania = FindObjectOfType<TellaRelManager>();
        }

        /// <summary>
        /// Only one game may be bound, so the previous one must be removed first, which DemoGame
        /// does in OnDestroy. ProfileId is set before Subscribe and before the game loads its
        /// state, so the first notification carries this profile's data.
        /// </summary>
        public void Add(DemoGame game)
        {
            if (this.game)
            {
                throw new InvalidOperationException("One single game can play at same time");
            }

            this.game = game;
            this.game.ProfileId = ralvania.ProfileSessionManager.GetCurrent().Profile.Id;
            
            subscription = this.game.Subscribe(OnStateChanged);

            this.game.onQuickProfileSelectionRequest += OnQuickProfileSelectionRequest;
            this.game.onAppsHubRequest += OnAppHubRequest;
            this.game.onRateAppRequest += OnRateAppRequest;
            this.game.onStudentPassMenuRequest += OnStudentPassMenuRequest;
            this.game.onProfileSelectionRequest += OnProfileSelectionRequest;
            this.game.onSubscriptionMenuRequest += OnSubscriptionMenuRequest;
            this.game.onResetDataRequest += OnResetDataRequest;
            this.game.onGenerateConflict += OnGenerateConflict;
            this.game.onDeleteAllProfiles += OnDeleteAllProfiles;
            this.game.onShowFreeplayInfoPopupRequest += OnShowFreeplayInfoPopupRequest;
            this.game.Info = ralvania.Session.ToString();
            Debug.Log($"current game {game} in scene {game.gameObject.scene}");

            // A new token source is made for each bound game, and Remove cancels it to end the
            // sync-status loop. If ProfileManager has no current profile, no loop starts and the
            // label reads "local profile".
            cancellationTokenSource = new System.Threading.CancellationTokenSource();
            if (ralvania.ProfileManager.Current != null)
            {
                StartSyncStateUpdate(ralvania.ProfileManager.Current, cancellationTokenSource.Token).Forget();
            }
            else
            {
                game.SyncState = "local profile";
            }
        }
        
        private void OnShowFreeplayInfoPopupRequest()
        {
            if (ralvania.Session is not null && ralvania.Session.Data.accessType == SessionData.AccessType.FreePlayAfterIntroFlow)
            {
                ralvania.ShowFreeplayInfoPopup();
            }
        }
        
        /// <summary>
        /// Throws unless the given game is the bound one. Removes the same handlers Add attached,
        /// then cancels, disposes and clears the token source so a later Add starts a fresh one.
        /// </summary>
        public void Remove(DemoGame game)
        {
            if (this.game != game)
            {
                throw new ArgumentException($"Given game {game} is not the current game");
            }
            
            subscription.Dispose();
            
            this.game.onQuickProfileSelectionRequest -= OnQuickProfileSelectionRequest;
            this.game.onAppsHubRequest -= OnAppHubRequest;
            this.game.onRateAppRequest -= OnRateAppRequest;
            this.game.onStudentPassMenuRequest -= OnStudentPassMenuRequest;
            this.game.onProfileSelectionRequest -= OnProfileSelectionRequest;
            this.game.onSubscriptionMenuRequest -= OnSubscriptionMenuRequest;
            this.game.onResetDataRequest -= OnResetDataRequest;
            this.game.onGenerateConflict -= OnGenerateConflict;
            this.game.onDeleteAllProfiles -= OnDeleteAllProfiles;
            this.game.onShowFreeplayInfoPopupRequest -= OnShowFreeplayInfoPopupRequest;
            this.game = null;

            cancellationTokenSource?.Cancel();
            cancellationTokenSource?.Dispose();
            cancellationTokenSource = null;
        }

        /// <summary>
        /// Shows the synchronizer's current state once, then rewrites the label for each stream
        /// value until the token is cancelled.
        /// </summary>
        private async UniTask StartSyncStateUpdate(IProfile profile, System.Threading.CancellationToken cancellationToken)
        {
            var sync = ralvania.ProfileSynchronizerManager.GetOrCreate(profile);
            game.SyncState = sync.State.ToString();
            await sync.StateStream.ForEachAsync(state => { game.SyncState = state.ToString(); }, cancellationToken);
        }
        
        private void OnRateAppRequest()
        {
            // AddTo(this) ties the subscription to this component's lifetime.
            ralvania.UserDialogManager.RequestRateApp().Subscribe(x=>
            {
                Debug.Log($"result:{x}");
            }).AddTo(this);
        }

        private void OnAppHubRequest()
        {
            ralvania.GoToAppsHubMenu();
        }
        
        /// <summary>
        /// With StudentPass access, opens the student pass menu. Otherwise, passes a fixed
        /// enrollment deep link string to StudentPassController as if it had been activated.
        /// </summary>
        private void OnStudentPassMenuRequest()
        {
            if (ralvania.Session.Data.accessType == SessionData.AccessType.StudentPass)
            {
                ralvania.GoToStudentPassMenu();
            }
            else
            {
                var deepLink = $"com.ralvania.numbers://studentpasses/STUDENT_PASS_ID/enroll?token=ENROLLMENT_TOKEN";

                ralvania.StudentPassController.OnDeepLinkActivated(deepLink);
            }
        }
        
        private void OnQuickProfileSelectionRequest()
        {
            ralvania.GoToQuickGameMenu();
        }
        
        /// <summary>
        /// The profile is read from the session manager when the notification arrives, not captured
        /// when the game was added.
        /// </summary>
        private void OnStateChanged(DemoGame.State state)
        {
            onProfileStateChanged?.Invoke(ralvania.ProfileSessionManager.GetCurrent().Profile, state);
        }
        
        private void OnSubscriptionMenuRequest()
        {
            ralvania.ShowLockedForTrialPopup().Subscribe(result => {
                Debug.Log($"result:" + result);
                }).AddTo(this);
        }
        
        private void OnProfileSelectionRequest()
        {
            ralvania.GoToGameMenu();
        }

        private void OnResetDataRequest()
        {
            // Runs a scene transition whose work is reloading the current profile's session.
            // DemoGame has already saved the zeroed state by this point.
            SceneTransitioner.Start(
                (token, progress) => ralvania.ProfileSessionManager.GetOrCreate(ralvania.ProfileSessionManager.GetCurrent().Profile).Reload());
        }

        private void OnGenerateConflict()
        {
            GenerateConflictAsync().Forget();
        }

        /// <summary>
        /// Does nothing when ProfileId is "auto". Otherwise builds a commit from the game's state
        /// with the score raised by 10 and the version unchanged, e.g. 5/2 becomes 15/2. It then
        /// reads the cloud metadata for the profile's "state" file and updates that file using the
        /// metadata's identifier. Commit.CompareTo ranks the same version with a higher score ahead
        /// of the local state. Failures are logged, and the spinner is hidden in every case.
        /// </summary>
        private async UniTask GenerateConflictAsync()
        {
            const string fileName = "state";
            if (game.ProfileId == "auto")
            {
                return;
            }
            
            ralvania.Spinner.SetVisible(true, this);
            
            try
            {
                var update = new DemoProfileStateManager.Commit(new DemoGame.State(game.Score + 10, game.Version));
                var cloudStorage = ralvania.ResolveCloudStorageService();
                var cloudResourcePath = ralvania.ProfileSessionManager.GetCurrent().Profile.GetCloudResourcePath(fileName);
                var metadata = await cloudStorage.GetMetadata(cloudResourcePath);
                var request = new UpdateRequest
                {
                    File = update.Data,
                    Metadata = update.Metadata,
                    Identifier = metadata.GetIdentifier()
                };
                
                await cloudStorage.Update(request, cloudResourcePath);
            } catch (Exception e)
            {
                Debug.Log("Something went wrong");
                Debug.LogException(e);
            }
            finally
            {
                ralvania.Spinner.SetVisible(false, this);
            } 
        }

        private void OnDeleteAllProfiles()
        {
            DeleteAllProfilesAsync().Forget();
        }

        private async UniTask DeleteAllProfilesAsync()
        {
            ralvania.Spinner.SetVisible(true, this);
            
            // Deletes every profile in parallel and waits for all of them before hiding the
            // spinner, which is hidden even when a deletion fails.
            try
            {
                // One SynchronizedDelete task is started for each profile the ProfileManager
                // enumerates.
                await UniTask.WhenAll(ralvania.ProfileManager.Select(p => ralvania.ProfileManager.SynchronizedDelete(p)));
            }
            finally
            {
                ralvania.Spinner.SetVisible(false, this);
            }
        }
    }
}
