/*
 * Keeps one profile's demo score and version, saves them as JSON in PlayerPrefs under a
 * per-profile key, and pushes each change to subscribed observers. In Awake the component
 * registers with DemoGameManager first. That call sets ProfileId and subscribes the manager before
 * the stored state loads, so the load uses the right key and its notification reaches the manager.
 * Most button clicks become events for the manager to handle. Score increments and resets change
 * the state here first. Every change then follows the same steps: update the label, save, notify.
 */
using System;
using System.Collections.Generic;
using Ralvania.CloudStorage.Utilities;
using Ralvania.Profiles;
using UniRx;
using UnityEngine;
using UnityEngine.UI;

namespace TellaRel.Demo
{
    public class DemoGame : MonoBehaviour, VALROVIA.Core.IStateable<DemoGame.State>, IObservable<DemoGame.State>
    {
        [Serializable]
        public class State
        {
            public int version;
            public int score;

            public State(int score, int version)
            {
                this.score = score;
                this.version = version;
            }

            /// <summary>
            /// Serializes to JSON text and turns it into bytes with the GetBytes string helper.
            /// FromBytes reverses this with GetString, so both directions must use the same helper
            /// pair.
            /// </summary>
            public byte[] GetBytes() => JsonUtility.ToJson(this).GetBytes();

            public static State FromBytes(byte[] bytes) => JsonUtility.FromJson<State>(bytes.GetString());
        }

        private readonly List<IObserver<State>> observers = new List<IObserver<State>>();

        [SerializeField] private State state;
        [SerializeField] private Button resetDataButton;
        [SerializeField] private Button incrementScore;
        [SerializeField] private Button changeProfileButton;
        [SerializeField] private Button quickChangeProfileButton;
        [SerializeField] private Button appsHubButton;
        [SerializeField] private Button studentPassButton;
        [SerializeField] private Button rateAppButton;
        [SerializeField] private Button subscriptionMenuButton;
        [SerializeField] private Button generateConflictButton;
        [SerializeField] private Button deleteAllProfilesButton;
        [SerializeField] private Text infoText;

        [SerializeField] private Text syncText;
        [SerializeField] private Text scoreText;

        public event Action onQuickProfileSelectionRequest;
        public event Action onProfileSelectionRequest;
        public event Action onAppsHubRequest;
        public event Action onStudentPassMenuRequest;
        public event Action onRateAppRequest;
        public event Action onSubscriptionMenuRequest;
        public event Action onResetDataRequest;
        public event Action onGenerateConflict;
        public event Action onDeleteAllProfiles;
        public event Action onShowFreeplayInfoPopupRequest;

        public string ProfileId { get; set; }
        
        /// <summary>
        /// Reading creates and keeps a State(0, 0) when the field is null, so the getter never
        /// returns null. Assigning null is tolerated because the label step reads back through the
        /// getter and recreates a zero state before saving.
        /// </summary>
        private State MyState { 
            get => state = state ?? new State(0, 0); 
            set
            {
                state = value;

                RefreshStateText();
                
                SaveState();
                NotifyObservers();
            }
        }

        private void RefreshStateText()
        {
            scoreText.text = "score " + Score + ", version " + Version;
        }

        public string SyncState
        {
            get => syncText.text;
            set => syncText.text = value;
        }
        
        /// <summary>
        /// Changes the current State object in place instead of replacing it, then updates the
        /// label, saves and notifies. Observers therefore get the same instance as before. Version
        /// follows the same steps.
        /// </summary>
        public int Score
        {
            get => MyState.score;
            set
            {
                MyState.score = value;
                
                RefreshStateText();
                
                
                SaveState();
                NotifyObservers();
            }
        }

        public int Version
        {
            get => MyState.version;
            set
            {
                MyState.version = value;
                RefreshStateText();
                SaveState();
                NotifyObservers();
            }
        }

        public string Info
        {
            get => infoText.text;
            set => infoText.text = value;
        }

        private DemoGameManager GameManager => DemoGameManager.Instance;

        /// <summary>
        /// Add must run first so that ProfileId is set and the manager is already observing.
        /// LoadState goes through the MyState setter, which saves and notifies, so the manager
        /// receives the loaded state at start. Add throws if another DemoGame is still registered.
        /// </summary>
        private void Awake()
        {
            GameManager.Add(this);

            LoadState();
            RefreshStateText();
            
            resetDataButton.onClick.AddListener(OnResetDataButtonHandler);
            incrementScore.onClick.AddListener(OnIncrementScoreButtonHandler);
            changeProfileButton.onClick.AddListener(OnChangeProfileButtonHandler);
            quickChangeProfileButton.onClick.AddListener(OnQuickChangeProfileButtonHandler);
            appsHubButton.onClick.AddListener(OnAppsHubButtonHandler);
            studentPassButton.onClick.AddListener(OnStudentPassButtonHandler);
            rateAppButton.onClick.AddListener(OnRateAppButtonHandler);
            subscriptionMenuButton.onClick.AddListener(OnSubscriptionMenuButtonHandler);
            generateConflictButton.onClick.AddListener(OnGenerateConflictHandler);
            deleteAllProfilesButton.onClick.AddListener(OnDeleteAllProfilesHandler);

            Resources.UnloadUnusedAssets();
        }

        private string GetStorageKey() => GetStorageKey(ProfileId);

        /// <summary>
        /// DemoProfileStateManager uses this too, so both read and write one PlayerPrefs entry. For
        /// profile id "p1" the key is "demo/p1".
        /// </summary>
        public static string GetStorageKey(string profileId) => "demo/" + profileId;

        /// <summary>
        /// With no stored entry, the field is reassigned to itself. If it is null, the setter's
        /// label step creates State(0, 0), which is then saved, so a first launch writes a zero
        /// state. Both branches go through the setter.
        /// </summary>
        private void LoadState()
        {
            MyState =
                PlayerPrefs.HasKey(GetStorageKey()) ? 
                    JsonUtility.FromJson<State>(PlayerPrefs.GetString(GetStorageKey())) : state;
        }

        private void SaveState()
        {
            PlayerPrefs.SetString(GetStorageKey(ProfileId), JsonUtility.ToJson(GetState()));
        }

        /// <summary>
        /// Zeroes the score but raises the version, e.g. score 37 version 2 becomes score 0 version
        /// 3. Commit.CompareTo ranks a higher version first regardless of score, so this reset
        /// outranks older commits with larger scores.
        /// </summary>
        private void ClearState()
        {
            state.score = 0;
            state.version++;
            
            RefreshStateText();
            
            SaveState();
            NotifyObservers();
        }

        private void OnQuickChangeProfileButtonHandler()
        { 
            onQuickProfileSelectionRequest?.Invoke();
        }
        
        private void OnAppsHubButtonHandler()
        { 
            onAppsHubRequest?.Invoke();
        }
        
        private void OnStudentPassButtonHandler()
        {
            onStudentPassMenuRequest?.Invoke();
        }
     
        private void OnRateAppButtonHandler()
        {
            onRateAppRequest?.Invoke();
        }
        
        private void OnChangeProfileButtonHandler()
        { 
            onProfileSelectionRequest?.Invoke();
        }
        
        private void OnSubscriptionMenuButtonHandler()
        {
            onSubscriptionMenuRequest?.Invoke();
        }

        private void OnGenerateConflictHandler()
        {
            onGenerateConflict?.Invoke();
        }
        
        private void OnDeleteAllProfilesHandler()
        {
            onDeleteAllProfiles?.Invoke();
        }
        
        /// <summary>
        /// The zeroed state is already saved to PlayerPrefs when the manager handles
        /// onResetDataRequest.
        /// </summary>
        private void OnResetDataButtonHandler()
        {
            ClearState();
            onResetDataRequest?.Invoke();
        }

        private void OnIncrementScoreButtonHandler()
        {
            Score++;

            var parentRectTransform = incrementScore.transform.parent as RectTransform;
            // Moves the button to a random spot inside its parent, measured from the parent's
            // bottom-left corner in the parent's own space.
            var parentRect = parentRectTransform.rect;
            // Example: a parent rect 400 wide with a centred pivot has xMin -200, so x falls
            // between -200 and 200. y works the same way with yMin and height.
            var point = new Vector3 (parentRect.xMin + UnityEngine.Random.Range(0f, parentRect.width), parentRect.yMin + UnityEngine.Random.Range(0f, parentRect.height), 0);
            incrementScore.transform.localPosition = point;
        }

        /// <summary>
        /// Unregistering first lets another DemoGame be added later. Remove throws if this instance
        /// is not the registered one.
        /// </summary>
        private void OnDestroy()
        {
            GameManager?.Remove(this);

            resetDataButton.onClick.RemoveListener(OnResetDataButtonHandler);
            incrementScore.onClick.RemoveListener(OnIncrementScoreButtonHandler);
            changeProfileButton.onClick.RemoveListener(OnChangeProfileButtonHandler);
            quickChangeProfileButton.onClick.RemoveListener(OnQuickChangeProfileButtonHandler);
            appsHubButton.onClick.RemoveListener(OnAppsHubButtonHandler);
            studentPassButton.onClick.RemoveListener(OnStudentPassButtonHandler);
            rateAppButton.onClick.RemoveListener(OnRateAppButtonHandler);
            subscriptionMenuButton.onClick.RemoveListener(OnSubscriptionMenuButtonHandler);
            generateConflictButton.onClick.RemoveListener(OnGenerateConflictHandler);
            deleteAllProfilesButton.onClick.RemoveListener(OnDeleteAllProfilesHandler);
        }

        public void SetState(State state)
        {
            this.state = state;
        }

        public State GetState() => MyState;

        /// <summary>
        /// Adding the same observer twice keeps one entry. The returned Unsubscriber is built over
        /// this list and observer.
        /// </summary>
        public IDisposable Subscribe(IObserver<State> observer)
        {
            if (!observers.Contains(observer)) {
                observers.Add(observer);
            }
            return new Unsubscriber<State>(observers, observer);
        }

        /// <summary>
        /// Observers get the live State object from GetState, not a copy. References they keep
        /// therefore reflect later in-place changes to score or version.
        /// </summary>
        private void NotifyObservers()
        {
            State newState = GetState();

            foreach (var observer in observers) {
                observer.OnNext(newState);
            }
        }
    }
}
