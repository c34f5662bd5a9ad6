/*
 * Shows the logout and delete-account buttons with localized labels that include the user's email.
 * Both buttons start hidden. InitializeButtons attaches a StringChanged handler and calls
 * RefreshString, and a button becomes active only when its handler receives text. With no
 * registered profiles both stay hidden and no handler is attached. Clicks are passed on as
 * OnLogoutClick and OnDeleteAccountClick.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Localization;

namespace TellaRel.Profiles.View
{
	public class RalvaniaAccountManagementView : valrovia.ViewSystem.View
	{
		[SerializeField]
		private Button logoutButton = default;
		
		[SerializeField]
		private Text logoutButtonText = default;

		[SerializeField]
		private LocalizedString logoutButtonLocalizedString = default;
		
		[SerializeField]
		private Button deleteAccountButton = default;
		
		[SerializeField]
		private Text deleteAccountButtonText = default;
		
		[SerializeField]
		private LocalizedString deleteAccountButtonLocalizedString = default;

		public event Action OnLogoutClick;
		public event Action OnDeleteAccountClick;
		
		public override void Start()
		{
			base.Start();
			logoutButton.onClick.AddListener(OnLogoutClicked);
			// The buttons stay hidden until a localized label arrives through a refresh handler.
			logoutButton.gameObject.SetActive(false);
			deleteAccountButton.onClick.AddListener(OnDeleteAccountClicked);
			deleteAccountButton.gameObject.SetActive(false);
		}

		public void InitializeButtons(string email, int numberOfRegisteredProfiles, bool logoutEnabled, bool deleteAccountEnabled)
		{
			// Removing the old handlers first stops repeat calls from stacking them, and keeps a
			// later text refresh from showing buttons that have no profiles behind them.
			logoutButtonLocalizedString.StringChanged -= RefreshLogoutButton;
			deleteAccountButtonLocalizedString.StringChanged -= RefreshDeleteAccountButton;

			if (numberOfRegisteredProfiles == 0)
			{
				logoutButton.gameObject.SetActive(false);
				deleteAccountButton.gameObject.SetActive(false);
			}
			else
			{
				if (logoutEnabled)
				{
					// The email is the single format argument of the label; an empty email still
					// produces a label.
					logoutButtonLocalizedString.Arguments = new List<object>{email};
					logoutButtonLocalizedString.StringChanged += RefreshLogoutButton;
					logoutButtonLocalizedString.RefreshString();	
				}
			
				if (deleteAccountEnabled)
				{
					deleteAccountButtonLocalizedString.Arguments = new List<object>{email};
					deleteAccountButtonLocalizedString.StringChanged += RefreshDeleteAccountButton;
					deleteAccountButtonLocalizedString.RefreshString();					
				}
			}
		}
		
		private void RefreshLogoutButton(string text)
		{
			logoutButtonText.text = text;
			logoutButton.gameObject.SetActive(true);
		}
		
		private void RefreshDeleteAccountButton(string text)
		{
			deleteAccountButtonText.text = text;
			// The delete button appears only on iPhone players or in the editor. On other
			// platforms its text is set but it stays hidden.
			if (Application.platform == RuntimePlatform.IPhonePlayer || Application.isEditor)
				deleteAccountButton.gameObject.SetActive(true);
		}
		
		private void OnLogoutClicked()
		{
			OnLogoutClick?.Invoke(); 
		}
		
		private void OnDeleteAccountClicked()
		{
			OnDeleteAccountClick?.Invoke();
		}
		
		/// <summary>
		/// Removes both label handlers and both click listeners added in Start and
		/// InitializeButtons.
		/// </summary>
		private void OnDestroy()
		{
			logoutButtonLocalizedString.StringChanged -= RefreshLogoutButton;
			deleteAccountButtonLocalizedString.StringChanged -= RefreshDeleteAccountButton;
			logoutButton.onClick.RemoveListener(OnLogoutClicked);
			deleteAccountButton.onClick.RemoveListener(OnDeleteAccountClicked);
		}
	}
}
