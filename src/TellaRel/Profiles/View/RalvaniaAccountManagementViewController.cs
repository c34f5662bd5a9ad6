/*
 * Connects the account buttons to the session. Initialize decides which buttons may show. Logout
 * ends the login and resets the local session, and delete-account opens a browser dialog, then
 * asks for the email to see whether the login still works. Start finds the TellaRelManager that
 * every other method reads, so it must run before Initialize. After the browser closes, a failed
 * email request leads to the same logout path.
 */
using System;
using UnityEngine;
using TellaRel;
using TellaRel.BrowserDialog;
using TellaRel.UserDialogSystem;
using VALROVIA.RalvaniaSharedLogin;
using TellaRel.Profiles.View;
using Ralvania.Profiles;
using Ralvania.Profiles.Synchronization;
using UniRx;

namespace TellaRel.Profiles.View
{
	public class RalvaniaAccountManagementViewController : MonoBehaviour
	{
		[SerializeField]
		private RalvaniaAccountManagementView view = default;
		
		[SerializeField]
		private UserDialogManager userDialog = default;
		
		private TellaRelManager tellaRelManager;
		
		public event Action OnLogout;
		
		private void Start()
		{
			tellaRelManager = FindObjectOfType<TellaRelManager>();
			if(userDialog == null)
			{
				userDialog = FindObjectOfType<UserDialogManager>();
			}
			
			view.OnLogoutClick += OnLogoutClick;
			view.OnDeleteAccountClick += OnDeleteAccountClick;
		}
		
		/// <summary>
		/// Stub users get no buttons. With no profiles the buttons are hidden anyway, so no email
		/// is requested. Otherwise the labels wait until the email arrives.
		/// </summary>
		public void Initialize(int numberOfRegisteredProfiles)
		{
			if (tellaRelManager.Session.Data.IsStubUser)
			{
				view.InitializeButtons("", numberOfRegisteredProfiles, false, false);
			}
			else if (numberOfRegisteredProfiles == 0)
			{
				view.InitializeButtons("",numberOfRegisteredProfiles, tellaRelManager.Settings.LogoutEnabled, tellaRelManager.Settings.DeleteAccountEnabled);
			}
			else
			{
				tellaRelManager.Service.GetEmail().Subscribe(email => view.InitializeButtons(email, numberOfRegisteredProfiles, tellaRelManager.Settings.LogoutEnabled, tellaRelManager.Settings.DeleteAccountEnabled)).AddTo(this);
			}
		}
		
		private void OnLogoutClick()
		{
			Logout();
		}

		private void Logout()
		{
			// Success and error both end in OnLogoutComplete, so local data is cleared even when
			// the logout request fails.
			tellaRelManager.LoginAccessController.Logout()
				.Subscribe(x =>
				{
					OnLogoutComplete();
				}, e =>
				{
					OnLogoutComplete();
				})
				.AddTo(this);
		}
		
		private void OnLogoutComplete()
		{
			// The session is deleted and saved first, then the clear-data command runs, a new
			// default user id is generated, and only after that do the logout command and OnLogout
			// run.
			tellaRelManager.Session.Delete();
			tellaRelManager.Session.Save();

			tellaRelManager.Settings.ClearDataCommand?.Execute();
			tellaRelManager.Session.Data.GenerateDefaultUserId();
			tellaRelManager.Settings.LogoutCommand?.Execute();

			OnLogout?.Invoke();
		}
		
		private void OnDeleteAccountClick()
		{
			// With shared login on, the current user is removed from the shared keystore before
			// the browser opens.
			if (tellaRelManager.Settings.SharedLogInEnabled)
			{
				tellaRelManager.LoginAccessController.RemoveUserFromSharedKeystore(tellaRelManager.LoginAccessController.CurrentUserID);
			}

			tellaRelManager.UserDialogManager.RequestBrowserDialog("https://create.account-portal.example/v2/delete-account?isFromMobileApp=true")
				.Subscribe(x => OnBrowserClosed())
				.AddTo(this);
		}
		
		private void OnBrowserClosed()
		{
			// The email request runs only after the browser dialog reports it has closed.
			tellaRelManager.Service.GetEmail().Subscribe(OnAuthenticationSuccess, OnAuthenticationFailed).AddTo(this);
		}
		
		private void OnAuthenticationSuccess(string email)
		{

		}

		private void OnAuthenticationFailed(Exception e)
		{
			// A 401 is logged as the account having been deleted, and any other error is logged as
			// unexpected. Both then log out.
			if (e is UniRx.WebRequestErrorException && (int)((UniRx.WebRequestErrorException)e).StatusCode == 401)
			{
				Debug.Log("RalvaniaAccountManagementViewController account was deleted");
			}
			else
			{
				Debug.Log("RalvaniaAccountManagementViewController unexpected error");
			}
			
			Logout();
		}
		
		private void OnDestroy()
		{
			view.OnLogoutClick -= OnLogoutClick;
			view.OnDeleteAccountClick -= OnDeleteAccountClick;
		}
	}
}
