/*
 * Drives the profile selection screen. Refresh synchronizes the manager unless offline, then fills
 * the list view with up to six profiles and shows either the list or the creator. Clicking a
 * listed profile makes it Current and raises OnProfileLaunched. Creating one calls
 * SynchronizedCreate behind a spinner, then either launches the new profile or shows the list
 * again. The list view's handlers are re-bound on each load, while the creator's handlers are
 * attached only while it is shown, and the profile count is handed on to the account management
 * controller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using TellaRel;
using TellaRel.UserDialogSystem;
using Ralvania.Profiles;
using Ralvania.Profiles.Storage;
using Ralvania.Profiles.Synchronization;
using UniRx;
using UnityEngine;

namespace TellaRel.Profiles.View
{
	[Serializable]
	public class ProfileViewData
	{
		public string id;
		public string nickname;
	}

	public class GameProfileManagementViewController : MonoBehaviour
	{
		/// <summary>
		/// At most this many profiles go into the list when a load finishes.
		/// </summary>
		private const int profileViewCapacity = 6;

		[SerializeField]
		private GameProfileListView gameProfileListView = default;

		[SerializeField]
		private GameProfileCreatorView gameProfileCreatorView = default;

		[SerializeField]
		private UserDialogManager userDialog = default;
		
		[SerializeField]
		private UnityEngine.UI.Text titleFirstUser = default;
		
		[SerializeField]
		private UnityEngine.UI.Text titleReturningUser = default;
		
		[SerializeField] 
		private bool refreshOnStart = false;
		
		[SerializeField]
		private valrovia.ViewSystem.View spinner = default;

		[SerializeField]
		private valrovia.ViewSystem.View spinnerSmall = default;
		
		[SerializeField] 
		private bool offlineMode = false;

		[SerializeField]
		private RalvaniaAccountManagementViewController accountManagement = default;

		/// <summary>
		/// Nothing in this class sets it to false, so a newly created profile is made Current and
		/// launched at once instead of returning to the list.
		/// </summary>
		private bool autoSelectNewlyCreatedProfile = true;
		
		/// <summary>
		/// Chooses the spinner SetSpinner shows: the full one until the first load finishes, the
		/// small one afterwards. Refresh clears it again.
		/// </summary>
		private bool initialized;
		private RectTransform rectTransform;
		private IDisposable onStateChangedSubscription;

		public ISyncProfileManager Manager { get; set; }

		public event ProfileHandler OnProfileLaunched;
		public event Action OnProfileCreated;
		
		void Start()
		{
			rectTransform = GetComponent<RectTransform>();

			if (refreshOnStart)
			{
				Refresh().Forget();
			}
			if(userDialog == null)
			{
				userDialog = FindObjectOfType<UserDialogManager>();
			}
		}

		public void Close()
		{
			gameProfileCreatorView.SetVisible(false);
			gameProfileListView.SetVisible(false);
			SetSpinner(false);
		}

		/// <summary>
		/// A failed synchronization is logged and the local profiles are shown anyway, so the
		/// screen does not stay on the spinner. The linked token also ends the wait if this object
		/// is destroyed.
		/// </summary>
		public async UniTask Refresh(CancellationToken cancellationToken = default)
		{
			Debug.Log("GameProfileManagementViewController.Refresh");
			initialized = false;
			spinner.SetVisible(true);
			if (!offlineMode)
			{
				try
				{
					using var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, this.GetCancellationTokenOnDestroy());
					await Manager.Synchronize(cancellationTokenSource.Token);
					OnGameProfilesInitialized(Manager);
				}
				catch (Exception e)
				{
					Debug.LogException(e);
					OnGameProfilesInitialized(Manager);
				}
			}
			else
			{
				OnGameProfilesInitialized(Manager);
			}
		}

		private void OnDestroy()
		{
			// Each load replaces its handlers, so one removal takes them off.
			gameProfileListView.OnGameProfileCreationRequest -= OnGameProfileCreationRequest;
			gameProfileListView.OnGameProfileClicked -= OnGameProfileClicked;
		}

		/// <summary>
		/// Called after each load with Manager itself as the profile sequence, so the count below
		/// is the manager's full count, not the capped list.
		/// </summary>
		private void OnGameProfilesInitialized(IEnumerable<IProfile> profiles)
		{
			initialized = true;
			SetSpinner(false);

			var accountManager = FindObjectOfType<TellaRelManager>();
			if (accountManager != null)
			{
				// Creation is allowed only when online and, if a TellaRelManager is found, only
				// for sessions whose access type is not StudentPass.
				gameProfileListView.CreationEnabled = !offlineMode && accountManager.Session.Data.accessType != TellaRel.SessionData.AccessType.StudentPass;
			}
			else
			{
				gameProfileListView.CreationEnabled = !offlineMode;
			}

			gameProfileListView.Profiles = profiles.Take(profileViewCapacity).Select(GetViewData).ToList();
			// Removed first, so a second load does not launch a profile twice.
			gameProfileListView.OnGameProfileCreationRequest -= OnGameProfileCreationRequest;
			gameProfileListView.OnGameProfileClicked -= OnGameProfileClicked;
			gameProfileListView.OnGameProfileCreationRequest += OnGameProfileCreationRequest;
			gameProfileListView.OnGameProfileClicked += OnGameProfileClicked;
			// AddTo ties the subscription to this component, so it is disposed when the object is
			// destroyed.
			Manager.Subscribe(OnGameProfileStateChanged).AddTo(this);
			
			var initialProfileCount = profiles.Count();
			// With no profiles the creator opens at once under the first-user title. For example,
			// a count of 3 shows the list under the returning-user title instead.
			if (initialProfileCount == 0)
			{
				OnGameProfileCreationRequest();
				
				gameProfileListView.SetVisible(false);
				gameProfileCreatorView.SetVisible(true);
				
				titleFirstUser.gameObject.SetActive(true);
				titleReturningUser.gameObject.SetActive(false);
			}
			else
			{
				gameProfileListView.SetVisible(true);
				gameProfileCreatorView.SetVisible(false);
				
				titleFirstUser.gameObject.SetActive(false);
				titleReturningUser.gameObject.SetActive(true);
			}
			
			// The account buttons get the same count, so with zero profiles they stay hidden.
			accountManagement.Initialize(initialProfileCount);
		}

		private void OnGameProfileStateChanged(ProfileManagerState state)
		{
			// Rebuilds the whole list from the manager on every state change; the state argument
			// itself is not read.
			gameProfileListView.Profiles = Manager.Select(GetViewData).ToList();
		}

		private void OnGameProfileClicked(ProfileViewData profile)
		{
			// The profile is looked up again by the id stored in the view data, and that manager
			// object is what becomes Current and is launched.
			var selected = Manager.Get(profile.id);
			Manager.Current = selected;
			OnProfileLaunched?.Invoke(selected);
		}

		private void OnGameProfileCreationRequest()
		{
			SetProfileCreatorActive(true);
		}

		private void OnGameProfileCreationRequestCancelled()
		{
			// With no profiles the creator stays open, so cancelling can't leave the screen with
			// nothing to pick.
			if (Manager.Any())
			{
				SetProfileCreatorActive(false);
			}
		}

		private void OnGameProfileCreationRequestValidated(ProfileViewData profile)
		{
			CreateProfileAsync(profile).Forget();
		}

		private async UniTask CreateProfileAsync(ProfileViewData profile)
		{
			// Closing the creator first removes its handlers, so a second validation can't start
			// another create while this one is pending.
			SetProfileCreatorActive(false);
			SetSpinner(true);
			
			try
			{
				var newProfile = await Manager.SynchronizedCreate(profile.nickname, this.GetCancellationTokenOnDestroy());
				OnGameProfileCreationSuccess(newProfile);
			}
			catch (Exception e)
			{
				OnGameProfileCreationFailed(e);
			}
		}

		private void OnGameProfileCreationFailed(Exception exception)
		{
			SetSpinner(false);
			userDialog.RequestChoice("Something went wrong", "Please, try again", "Ok")
				.Subscribe(_ =>
				{
					// If some profile already exists, the dialog only closes; otherwise the
					// creator comes back, with its handlers, so one can be made.
					if (Manager.Any())
					{
						return;
					}
					gameProfileListView.SetVisible(false);
					SetProfileCreatorActive(true);
				})
				.AddTo(this);
		}

		private void OnGameProfileCreationSuccess(IProfile profile)
		{
			OnProfileCreated?.Invoke();
			SetSpinner(false);
			// With autoSelect on, the new profile always becomes Current. With it off, it does so
			// only when nothing is current yet.
			if (autoSelectNewlyCreatedProfile || Manager.Current == null)
			{
				Manager.Current = profile;
			}

			if (autoSelectNewlyCreatedProfile)
			{
				OnProfileLaunched?.Invoke(profile);
			}
			else
			{
				gameProfileListView.SetVisible(true);
			}
		}

		/// <summary>
		/// Showing returns early if the creator is already visible, which keeps the handlers from
		/// being added twice. Hiding always removes them.
		/// </summary>
		private void SetProfileCreatorActive(bool active)
		{
			if (active)
			{
				if (gameProfileCreatorView.Visible)
				{
					return;
				}
				gameProfileCreatorView.SetVisible(true);
				gameProfileCreatorView.OnGameProfileValidated += OnGameProfileCreationRequestValidated;
				gameProfileCreatorView.OnGameProfileCancelled += OnGameProfileCreationRequestCancelled;
			}
			else
			{
				gameProfileCreatorView.SetVisible(false);
				gameProfileCreatorView.OnGameProfileValidated -= OnGameProfileCreationRequestValidated;
				gameProfileCreatorView.OnGameProfileCancelled -= OnGameProfileCreationRequestCancelled;
			}
		}

		private void SetSpinner(bool visible)
		{
			// Showing uses one spinner, but hiding turns both off and deactivates their
			// GameObjects, so whichever one was shown gets cleared.
			var spinnerView = initialized ? spinnerSmall : spinner;
			if (visible)
			{
				spinnerView.SetVisible(true);
			}
			else
			{
				spinner.SetVisible(false);
				spinner.gameObject.SetActive(false);
				spinnerSmall.SetVisible(false);
				spinnerSmall.gameObject.SetActive(false);
			}
		}

		private static ProfileViewData GetViewData(IProfile profile)
		{
			return new ProfileViewData { id = profile.Id, nickname = profile.Nickname };
		}
	}
}
